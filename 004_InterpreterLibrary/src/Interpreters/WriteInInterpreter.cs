using CrossCutting;
using CrossCutting.Generic;
using MoreLinq.Extensions;
using NistUtilities.OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InterpreterLibrary.Models;
using InterpreterLibrary.Processing;
using NistUtilities;
using OpenCvSharp;
using OpenCvSharp.Blob;
using Rectangle = OpenCvSharp.Rect;

namespace InterpreterLibrary.Interpreters
{
	public class WriteInInterpreter : IWriteInInterpreter<Mat, Rectangle, Point>
	{
		#region Constructor and Properties
		private readonly ICharacterClassifier _letterClassifier;

		public WriteInInterpreter(ICharacterClassifier classifier)
		{
			_letterClassifier = classifier;
		}

		public bool DebugMode { get; set; }

		public string DebugImageDirectory { get; set; }
		#endregion

		#region Fields
		private List<TextElement> _elements;
		private List<CharacterClassificationResult> _interpretations;
		private string _rawText = string.Empty;
		private Mat _mat;
		private double _minTextHeightPixels;
		#endregion

		#region Public Methods

		public InterpretationResult<Mat, Rectangle, Point> InterpretFull(Mat image, int dpi)
		{
			#region Prepare image
			// Assembled characters shorter than a quarter of the input height are dropped later.
			// Example: a 120 pixel tall image discards characters under 30 pixels.
			_minTextHeightPixels = image.Height * 0.25;
			_rawText = "";   // The full interpreted text
			var imageY = 0;  // The distance between the cropped image and the input image.
			_mat = image.Clone();

			var invertedMat = new Mat();
			Cv2.BitwiseNot(_mat, invertedMat);

			// Ink is dark on a light ground, so the image is inverted for labelling.
			var allBlobs = new CvBlobs();
			CvBlobLib.Label(invertedMat, allBlobs);

			// An image with no ink returns empty text before segmentation.
			if (!allBlobs.Any())
			{
				return new InterpretationResult<Mat, Rectangle, Point>("", new List<Rectangle>(), new IInterpretations[] { });
			}
			#endregion

			#region Interpret
			FindElementsInCvBlobs(allBlobs);
			InterpretElementsFull();
			#endregion

			var interpretations = new List<IInterpretations>();
			var locations = new List<Rectangle>();
			var masker = new MatMasker(_mat, Scalar.White);


			foreach (var element in _elements)
			{
				if (element is null)
				{
					continue;
				}

				switch (element)
				{
					case InkElement inkElement:
						var interp = new ImageElementInterpretations<Point, Mat>();
						// Multi-blob characters are masked by the convex hull of all their blobs
						// and cropped to its bounds.
						if (inkElement.Blobs.Count > 1)
						{
							var polygon = inkElement.GetConvexHull().ToArray();
							var left = polygon.Min(p => p.X);
							var top = polygon.Min(p => p.Y);
							var right = polygon.Max(p => p.X);
							var bottom = polygon.Max(p => p.Y);
							// A hull with no width or height gives no crop, and the character is
							// left out of the output.
							if (right <= left || bottom <= top)
							{
								// Something went wrong and there's no delineated character.
								continue;
							}

							interp.Image = masker.ApplyPolygonMask(polygon).SubMat(top, bottom, left, right);
							interp.ContourPolygon = polygon;
						}
						else
						{
							interp.Image = masker.MaskBlob(inkElement.Blobs.First());
							interp.ContourPolygon = inkElement.Blobs.First().Contour.ConvertToPolygon();
						}
						interp.Interpretations = inkElement.Interpretations;
						interpretations.Add(interp);

						locations.Add(
							Rectangle.FromLTRB(
								interp.ContourPolygon.Min(pg => pg.X),
								interp.ContourPolygon.Min(pg => pg.Y) + imageY,
								interp.ContourPolygon.Max(pg => pg.X),
								interp.ContourPolygon.Max(pg => pg.Y) + imageY));

						break;
					case SpaceElement _:
						interpretations.Add(new Space());
						break;
				}
			}

			return new InterpretationResult<Mat, Rectangle, Point>(_rawText, locations, interpretations);
		}
		#endregion

		#region Private Methods
		

		private void InterpretElementsFull()
		{
			_interpretations = new List<CharacterClassificationResult>();

			foreach (var element in _elements)
			{
				if (element is SpaceElement)
				{
					_interpretations.Add(new CharacterClassificationResult { Character = ' ', Confidence = 1f });
				}
				else
				{
					var inkEl = (InkElement)element;
					// Characters already classified during segmentation keep their result; only
					// unclassified ones are classified here with the ranked results.
					if (inkEl.Interpretation is null)
					{
						var isolated = GetBlobsMat(inkEl.Blobs, _mat);

						var converterOutput = new EmnistAdapter(isolated).To28X28Floats();
						var interpretations = _letterClassifier.ClassifyEx(converterOutput).ToArray();

						if (DebugMode)
						{
							var interp = interpretations.First();
							Directory.CreateDirectory(Path.Combine(DebugImageDirectory, "CharacterImages"));
							var filename = $"{interp.Character}-{Guid.NewGuid()}.bmp";
							try
							{
								isolated.SaveImage(Path.Combine(DebugImageDirectory, "CharacterImages", filename));
							}
							catch (Exception ex)
							{
								Console.WriteLine(ex);
							}
						}

						inkEl.Interpretations = new List<CharacterClassificationResult>(interpretations);
					}
					if (DebugMode)
					{
						var isolated = _mat.SubMat(inkEl.Bounds);
						Directory.CreateDirectory(Path.Combine(DebugImageDirectory, "CharacterImages"));
						var filename = $"{inkEl.Interpretation?.Character}-{Guid.NewGuid()}.bmp";
						try
						{
							isolated.SaveImage(Path.Combine(DebugImageDirectory, "CharacterImages", filename));
						}
						catch (Exception ex)
						{
							Console.WriteLine(ex);
						}
					}

					// Ink elements with no interpretation add nothing to the raw text.
					if (!(inkEl.Interpretation is null))
					{
						_interpretations.Add(inkEl.Interpretation);
					}
				}
			}
			_rawText = new string(_interpretations.Select(i => i.Character).ToArray());
		}


		/// <summary>
		/// Find the characters in the image, and split the array of blobs by a best-guess rule
		/// </summary>
		/// <param name="allBlobs">All found blobs, unordered</param>
		private void FindElementsInCvBlobs(CvBlobs allBlobs)
		{
			#region Variables
			_elements = new List<TextElement>();
			// Blobs shorter than half the median of the taller half and narrower than half the
			// mean width are treated as noise. Example: taller-half median 40 and mean width 20
			// keep a blob only if it is at least 20 tall or 10 wide.
			var minHeight = allBlobs.Values.MedianOfLargerHalf(b => b.Rect.Height) / 2d;
			var minWidth = allBlobs.Values.Average(b => b.Rect.Width) / 2d;
			// Popped in ascending MinX order, so the stack yields the leftmost blob first; pushed
			// sub-blobs are handled before any later original blob.
			var blobs = new Stack<CvBlob>(allBlobs.Values
				.Where(blob => blob.Rect.Height >= minHeight || blob.Rect.Width >= minWidth)
				.OrderByDescending(blob => blob.MinX));

			switch (blobs.Count)
			{
				// If there are no blobs, there are no chars in the image
				case 0:
					// No blob survived the size filter, so there are no elements.
					return;
				// If there's only one blob, there's only one character. We're done here!
				case 1:
					var elementBlob = new InkElement();
					elementBlob.AddBlob(blobs.Pop());
					_elements.Add(elementBlob);
					return;
			}

			var letters = new List<InkElement>();
			var addedIds = new HashSet<int>();
			var notANeighbour = new HashSet<int>();
			// Example: a median width of 20 for the wider half means blobs over 30 pixels wide are
			// tried for a split.
			var minSegregationWidth = blobs.MedianOfLargerHalf(b => b.Rect.Width) * 1.5d;
			#endregion

			// For each blob (starting at the blob furthest left)
			while (blobs.Any())
			{
				var blob = blobs.Pop();
				if (addedIds.Contains(blob.Label))
				{
					continue;
				}
				addedIds.Add(blob.Label);

				#region Split wide blob
				if (blob.Rect.Width > minSegregationWidth)  // If this blob is wide, it's probably a character and a portion of another character
				{
					var subBlobs = SplitBlob(blob);
					if (subBlobs.Length > 1)   // If we were able to split the blob, then we'll look at it in it's parts
					{
						var current = ClassifyBlob(blob);

						var scores = new List<float>();

						foreach (var sub in subBlobs)   // Get the average score for all the sub blobs
						{
							var result = ClassifyBlob(sub);
							scores.Add(result.Confidence);
						}

						// If the split yields a better result, then go with the split. Otherwise, continue on.
						if (scores.Average() > current.Confidence)
						{
							blob = subBlobs.First();
							// New labels are one above the highest label added or still on the
							// stack, so the split pieces are not skipped by the addedIds check.
							blob.Label = addedIds.Concat(blobs.Select(b => b.Label)).Max() + 1;   // Become your own character
							addedIds.Add(blob.Label);

							// Await further splits after isolating the first half of the potential characters.
							foreach (var sub in subBlobs.Skip(1).Reverse())
							{
								sub.Label = addedIds.Concat(blobs.Select(b => b.Label)).Max() + 1;
								// Pieces pushed back from a split are kept out of the neighbour
								// merge below, so they are not re-joined to the first piece.
								notANeighbour.Add(sub.Label);
								blobs.Push(sub);
							}
						}
					}
				}
				#endregion

				#region Find neighbours
				// Neighbours are searched among blobs still on the stack. Vertically stacked
				// parts, such as a dot over a stem, are merged into one character.
				var neighboursAbove = FindNeighboursAbove(blob, blobs.ToList().Except(new[] { blob }).ToList());   // Find the blob's neighbours
				var letterBlob = new InkElement();                                                                // Our new neighbour aggregation will make up a character.
				letterBlob.AddBlob(blob);                                                                         // Therefore, we need to add our original letter to that character.

				// Add each adjacent neighbour above/below
				foreach (var neighbour in neighboursAbove.Where(n => !addedIds.Contains(n.Label) && !notANeighbour.Contains(n.Label)))
				{
					letterBlob.AddBlob(neighbour);
					addedIds.Add(neighbour.Label);
				}
				#endregion

				#region Classify characters and finish
				// A character that stays too short after merging is skipped here and never reaches
				// the output.
				if (letterBlob.Bounds.Height < _minTextHeightPixels)
				{
					continue;
				}
				using (var isolated = GetBlobsMat(letterBlob.Blobs.ToArray(), _mat))
				{
					letterBlob.Interpretations = new[] { _letterClassifier.Classify(new EmnistAdapter(isolated).To28X28Floats()) };
				}
				letters.Add(letterBlob);
				#endregion
			}

			#region Min second step: look for split characters again
			/*
			 * Based on findings in development environment, the following segregators decreased accuracy.
			 * Still, the right answer was not always at the top of the results
			 * Also, if a border was detected, the case where we split the letter into more than 2 letters would probably be by design.
			 *		At this point, there may be questions about the logic that it satisfies.
			 * The other minor issue is that more than 2 characters may touch, breaking it down into more along the width of the
			 *		original character.
			 * If the first segregation works, moving the segregation into the first split step would make this final cleanup pass unneccessary.
			 */
			// If second smaller pass
			if (letters.Count >= 2)
			{
				var height = letters.Average(elt => elt.Bounds.Height);
				double maxGap = 0.25;
				double maxWidthRatio = 1.4;
				bool isNotDone = true;

				// Each pass adds letter1 only; the last letter is added after the loop unless a
				// merge consumed it.
				for (var i = 0; i < letters.Count - 1; i++)    // For each character, check if its a space and that the character isn't more than 2 characters joined together
				{
					var letter1 = letters[i];
					var letter2 = letters[i + 1];
					var gapDist = (letter2.Bounds.Left - letter1.Bounds.Right) / height;                    // The gap between the letters
					var l12WidthDist = (letter2.Bounds.Right - letter1.Bounds.Left) / height;               // The distance between the left and right bounds of the two chars
					// Example: with an average height of 40, centres 60 pixels apart give 1.5, the
					// lowest centre distance that counts as a space.
					var lWidthDist = (letter2.Bounds.Left + (letter2.Bounds.Width / 2) - (letter1.Bounds.Left + (letter1.Bounds.Width / 2))) / height;   // Distance between the centers of the letters

					// A space needs a gap of at least one average letter height and centres at
					// least 1.5 heights apart.
					if (IsSpace2(gapDist, lWidthDist))   // Between 'WALK' and 'TO', indices 3 and 4
					{
						_elements.Add(letter1);
						_elements.Add(new SpaceElement());
						continue;
					}

					// Example: with height 40, a gap under 10 pixels and a combined span under 56
					// pixels qualifies for a merge test.
					if (gapDist < maxGap      // Detect two very close letters. If they're too close, the second chararacter will be detected as an extension of the first, which prevents it from being added at all.
						&& l12WidthDist < maxWidthRatio)
					{
						var combo = new List<CvBlob>(letter1.Blobs).Concat(letter2.Blobs);
						using (var isolated = GetBlobsMat(combo.ToArray(), _mat))
						{
							var originalResult1 = letter1.Interpretation;
							var originalResult2 = letter2.Interpretation;
							var result = _letterClassifier.Classify(new EmnistAdapter(isolated).To28X28Floats());
							// If either original interpretation is null, the sum is null and the
							// comparison is false, so no merge happens.
							if (result.Confidence > (originalResult1?.Confidence + originalResult2?.Confidence) / 2)
							{
								// If score is greater, interpret as single letter
								// Consume next letter
								foreach (var neighbor in letter2.Blobs)
								{
									letter1.AddBlob(neighbor);
								}

								letter1.Interpretations = new[] { result };
								// Skips letter2, which is now part of letter1.
								i++;

								// When the merge consumed the last letter, it must not be added
								// again after the loop.
								isNotDone = i < letters.Count - 1;
							}
							_elements.Add(letter1);
						}
					}
					else
					{
						using (var isolated = _mat.SubMat(letter1.Bounds))
						{
							// Re-classification uses the bounding box crop, so nearby ink inside
							// the box is included, unlike the masked blob used before.
							letter1.Interpretations = _letterClassifier.ClassifyEx(new EmnistAdapter(isolated).To28X28Floats());
							_elements.Add(letter1);
						}
					}
				}
				if (isNotDone)
				{
					_elements.Add(letters.Last());
				}
				return;
			}
			#endregion

			_elements.AddRange(letters);
		}

		/// <summary>
		/// Classify and score a given blob or sub-blob.
		/// </summary>
		/// <param name="blob"></param>
		private CharacterClassificationResult ClassifyBlob(CvBlob blob)
		{
			var masker = new MatMasker(_mat);
			using (var masked = masker.MaskBlob(blob))
			{
				var inputArray = new EmnistAdapter(masked).To28X28Floats();
				return _letterClassifier.Classify(inputArray);
			}
		}

		private CvBlob[] SplitBlob(CvBlob blob)
		{
			// The central portion of each blob represents the characters, so the search is limited
			// to the central 5/12ths of the blob's width.
			var middle = blob.MinX + (blob.Rect.Width / 2);
			// Example: a 120 pixel wide blob is searched over its middle 50 columns, centred at
			// MinX plus 60.
			var middle2Third = 5 * blob.Rect.Width / 12;
			var xStart = middle - (middle2Third / 2);

			var middleSegment = Rectangle.FromLTRB(
				xStart,
				blob.Rect.Top,
				xStart + middle2Third,
				blob.Rect.Bottom);

			// find the blank vetical space closest to the middle.
			using var blobMat = _mat.SubMat(middleSegment);
			var pie = HandwritingSegregator.FindVerticalDensities(blobMat);
			var densities = pie.Select((d, i) => new { Density = (int)Math.Round(d, 0), X = xStart + i }).ToArray();

			var min = densities.Min(e => e.Density);
			// Takes the column of lowest ink density nearest the centre; ties go to the first
			// closest one.
			var toSplit = densities.Where(e => e.Density == min).MinBy(e => Math.Abs(middle - e.X)).FirstOrDefault();

			var masker = new MatMasker(_mat);
			using var otherlock = masker.MaskBlobInPlace(blob);

			using var white = new Mat();
			Cv2.BitwiseNot(otherlock, white);
			// Everything right of the split column is blacked out, leaving only the left part to
			// label.
			Cv2.Rectangle(white, new Point(toSplit.X + 1, 0), new Point(white.Width, white.Height), Scalar.Black, -1);
			using var black = new Mat();
			Cv2.BitwiseNot(otherlock, black);
			// The left side up to and including the split column is blacked out, so the two halves
			// share no column.
			Cv2.Rectangle(black, new Point(0, 0), new Point(toSplit.X, black.Height), Scalar.Black, -1);

			var leftBlobs = new CvBlobs();
			CvBlobLib.Label(white, leftBlobs);
			var rightBlobs = new CvBlobs();
			CvBlobLib.Label(black, rightBlobs);

			var blobs = new List<CvBlob>();
			blobs.AddRange(leftBlobs.Select(e => e.Value));
			blobs.AddRange(rightBlobs.Select(e => e.Value));
			// Returns every labelled piece from both halves, so an unsplittable blob can still
			// return one element, and the caller keeps the whole blob.
			return blobs.ToArray();
		}

		private bool IsSpace2(double gapWidth, double centerDistanceBetweenNeighbours)
		{
			return gapWidth >= 1
				&& centerDistanceBetweenNeighbours >= 1.5d;
		}

		/// <summary>
		/// Finds and returns all neighbor blobs above given blob within a set range
		/// </summary>
		/// <param name="blob">Blob for which to find neighbors</param>
		/// <param name="blobs">All Blobs in the image</param>
		/// <returns> List of the given blob and its neighboring blobs</returns>
		private IEnumerable<CvBlob> FindNeighboursAbove(CvBlob blob, IReadOnlyCollection<CvBlob> blobs)
		{
			var ret = new List<CvBlob> { blob };
			var others = blobs.Select(b => new { b, cp = b.Centroid });

			var adjacent = others.Where(a =>
				a.b.Label != blob.Label &&
				(
					(a.cp.X >= blob.Rect.Left && a.cp.X <= blob.Rect.Right) ||
					(blob.Centroid.X >= a.b.Rect.Left && blob.Centroid.X <= a.b.Rect.Right)
				));

			ret.AddRange(adjacent.Select(a => a.b).Where(b => ret.All(b2 => b2.Label != b.Label)));

			// The result always includes the blob itself; neighbours overlap horizontally by
			// centroid in either direction.
			return ret.Distinct();
		}
		#endregion

		#region Static methods
		
		/// <summary>
		/// Finds the tallest line within the given image.
		/// </summary>
		/// <param name="image">The isolated image of a character and its neighbors</param>
		private static Rectangle FindTallestLine(Mat image)
		{
			var lines = HandwritingSegregator.FindLines(image).ToArray();
			if (!lines.Any()) return default;
			return lines.MaxBy(line => line.Height).FirstOrDefault();
		}

		/// <summary>
		/// Isolates the given set of blobs in a single image
		/// </summary>
		/// <param name="blobs">Blobs to isolate, generally a single character with noise</param>
		/// <param name="image">The original image</param>
		/// <returns>An isolated image of the blobs</returns>
		private Mat GetBlobsMat(IReadOnlyCollection<CvBlob> blobs, Mat image)
		{
			var bounds = Rectangle.FromLTRB(blobs.Min(b => b.Rect.Left), blobs.Min(b => b.Rect.Top), blobs.Max(b => b.Rect.Right), blobs.Max(b => b.Rect.Bottom));
			// The crop starts white. Only pixels inside each blob's convex hull are copied from
			// the source, so other ink in the box is hidden.
			var ret = new Mat(new Size(bounds.Width, bounds.Height), image.Type(), Scalar.White);
			var submask = new Mat(new Size(bounds.Width, bounds.Height), image.Type(), Scalar.Black);

			// Contour points are shifted into crop coordinates before the hull is taken.
			IEnumerable<Point> BlobContourConvert(CvBlob blob, Rectangle bounds) =>
				 Cv2.ConvexHull(blob.Contour.ConvertToPolygon().AsReadOnly().Select(p =>
					 new Point(p.X - bounds.X, p.Y - bounds.Y)).ToList()).Select(p => new Point(p.X, p.Y));

			foreach (var contour in blobs.Select(b => BlobContourConvert(b, bounds)))
			{
				submask.FillConvexPoly(contour, Scalar.White);
			}

			image.SubMat(bounds).CopyTo(ret, submask);
			return ret;
		}
		#endregion
	}
}
