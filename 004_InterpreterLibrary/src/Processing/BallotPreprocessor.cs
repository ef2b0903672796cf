/*
 * Turns two scanned page images into aligned, cropped front and back images and picks the template
 * they match, all inside the constructor. Both byte arrays are decoded as grayscale and deskewed
 * unless the options say they already are. Each template candidate is then tried against the
 * pair's permutations through AdjustmentMarkInterpreter. A match also needs an OCR-read type code
 * equal to the template's TypeId with enough confidence, unless the optional fallback pass, which
 * skips that check, is enabled. On a match the pages are warped by the found marks and cropped to
 * the template's physical size. Otherwise the deskewed images are exposed unchanged. Results go
 * into Output, whose dirt-line check runs only when it is read.
 */
using BallotTemplates;
using System;
using System.Collections.Generic;
using System.Linq;
using CrossCutting;
using InterpreterLibrary.Interpreters;
using InterpreterLibrary.Models;
using InterpreterLibrary.Models.Transform;
using OpenCvSharp;
using Tesseract;
using AffineTransformer = InterpreterLibrary.Models.Transform.AffineTransformer;
using Cv2 = OpenCvSharp.Cv2;
using Point2f = OpenCvSharp.Point2f;
using PointF = CrossCutting.PointF;
using Rect = OpenCvSharp.Rect;
using Size = OpenCvSharp.Size;

namespace InterpreterLibrary.Processing
{
    public class BallotPreprocessor : IDisposable
    {
        private readonly byte[] _firstImageBytes;
        private readonly TesseractEngine _ocrEngine;

        private readonly byte[] _secondImageBytes;

        private readonly bool _shouldDeskew;
        private readonly BallotTemplate[] _templateCandidates;
        private readonly BallotPreprocessorOptions _ballotPreprocessorOptions;
        /// <summary>
        /// Grayscale decodes of the inputs, kept for the dirt-line check and released in Dispose.
        /// </summary>
        private readonly (Mat, Mat) _rawImages;
        /// <summary>
        /// Set in TryMatchTemplate; when deskewing is off these are the very same Mats as
        /// _rawImages.
        /// </summary>
        private (Mat, Mat) _deskewedImages;

        public BallotPreprocessor(byte[] firstImageBytes, byte[] secondImageBytes,
            TesseractEngine ocrEngine, BallotPreprocessorOptions ballotPreprocessorOptions,
            params BallotTemplate[] templateCandidates)
        {
            _ballotPreprocessorOptions = ballotPreprocessorOptions;
            _firstImageBytes = firstImageBytes;
            _secondImageBytes = secondImageBytes;
            _templateCandidates = templateCandidates;
            _ocrEngine = ocrEngine;
            _shouldDeskew = !ballotPreprocessorOptions.AreDeskewed;
            _rawImages = GetRawImages();
            // Must follow GetRawImages, because template matching reads _rawImages.
            TryMatchTemplate();
            // The lambda runs only when HasDirtLines is read; it checks the raw, not the deskewed,
            // front page, which is the second input when the match found the pages in reverse
            // order.
            Output.SetDirtLineChecker(() => HasBallotDirtLines(Output.IsReverseOrder ? _rawImages.Item2 : _rawImages.Item1));
        }

        /// <summary>
        /// Halves the image, runs Canny (thresholds 0 and 100), then a probabilistic Hough search
        /// with 1 px and 1 degree steps, 200 votes, a minimum length of 275 and a maximum gap of 25
        /// on the half-size image. A line counts only if both ends lie between 13% and 97% of the
        /// height, and it is either slanted (dx and dy both at least 1) or spans more than half the
        /// width. On a 1000x1400 half image the margins are 182 and 1358, and a flat line from
        /// x=100 to x=700 counts (600 &gt; 500). A perfectly vertical line never counts.
        /// </summary>
        private static bool HasBallotDirtLines(Mat frontImage)
        {
            using var resizedImage = frontImage.Resize(new Size(frontImage.Width / 2, frontImage.Height / 2),
                interpolation: InterpolationFlags.Linear);
            using var edgeDetectedImage = new Mat();
            Cv2.Canny(resizedImage, edgeDetectedImage, 0, 100);
            var lines = Cv2.HoughLinesP(edgeDetectedImage, 1,
                1 * Math.PI / 180, 200,
                275, 25);
            var topMargin = resizedImage.Height * 0.13;
            var bottomMargin = resizedImage.Height * 0.97;
            return lines
                .Where(p => p.P1.Y > topMargin && p.P1.Y < bottomMargin && p.P2.Y > topMargin && p.P2.Y < bottomMargin)
                .Where(p => Math.Abs(p.P1.Y - p.P2.Y) >= 1 && Math.Abs(p.P1.X - p.P2.X) >= 1 ||
                            Math.Abs(p.P1.X - p.P2.X) > resizedImage.Width * 0.5)
                .Any();
        }
        
        private void TryMatchTemplate()
        {
            // Deskews once, stores the pair for Dispose and unpacks it in the same statement.
            var (firstImage, secondImage) = _deskewedImages = GetDeskewedImages(_rawImages.Item1, _rawImages.Item2);

            IEnumerable<BallotTemplate> templateCandidates;
            // For portrait scans, templates with a positive width are tried in ascending
            // height/width ratio, so a ratio of 200/100 comes before 300/100; those without a
            // usable width follow. Union also drops duplicates, and landscape scans keep the given
            // order.
            if (firstImage.Height > firstImage.Width)
            {
                    templateCandidates = _templateCandidates.Where(c => c.PhysicalWidthMm > 0).OrderBy(c => c.PhysicalHeightMm / c.PhysicalWidthMm)
                        .Union(_templateCandidates.Where(c => c.PhysicalWidthMm <= 0)).ToArray();
                
            }
            else
            {
                templateCandidates = _templateCandidates.ToArray();
            }

            var templateFound = false;
            // Built once and shared by every classification attempt in both passes.
            var pairPermutations = new ImagePairPermutations(firstImage, secondImage);
            
            foreach (var template in templateCandidates)
            {
                if (TryClassify(template, pairPermutations))
                {
                    templateFound = true;
                    break;
                }
            }

            if (templateFound)
            {
                return;
            }

            // The second pass accepts the first template whose marks are found, without reading
            // the type code.
            if (_ballotPreprocessorOptions.FallbackToFirstTemplateIfPossible)
            {
                foreach (var template in templateCandidates)
                {
                    if (TryClassify(template, pairPermutations, true))
                    {
                        templateFound = true;
                        break;
                    }
                }

                if (templateFound)
                {
                    return; 
                }
            }

            
            // No match: Template is still null, because TryClassify clears it on every failure
            // after setting it, so Output.Type reads Ukjent and rotations and transforms stay
            // unset.
            Output.FrontImage = firstImage;
            Output.BackImage = secondImage;
        }
        
        public BallotPreprocessorOutput Output { get; } = new BallotPreprocessorOutput();

        private (Mat, Mat) GetRawImages()
        {
            var firstRawImage = Mat.FromImageData(_firstImageBytes, ImreadModes.Grayscale);
            var secondRawImage = Mat.FromImageData(_secondImageBytes, ImreadModes.Grayscale);
            return (firstRawImage, secondRawImage);
        }

        private (Mat, Mat) GetDeskewedImages(Mat firstRawImage, Mat secondRawImage)
        {
            if (_shouldDeskew)
            {
                return (firstRawImage.Deskew(), secondRawImage.Deskew());
            }

            return (firstRawImage, secondRawImage);
        }

        /// <summary>
        /// FindMarks decides which image is the front, the page order and each page's rotation. The
        /// transform built from the first page's marks maps template coordinates to image positions
        /// so that the recognition field can be read.
        /// </summary>
        private bool TryClassify(BallotTemplate template, ImagePairPermutations pairPermutations, bool ignoreTypeCode = false)
        {
            var correlator = new AdjustmentMarkInterpreter(template, 3, 7);
            var (success, matchedFirstPage, matchedSecondPage, frontImage, backImage, isReverseOrder, frontRotation, backRotation) = correlator.FindMarks(pairPermutations);
            if (!success)
            {
                return false;
            }

            var transform = CreateTransform(matchedFirstPage);

            if (!ignoreTypeCode)
            {
                var typeCodeResult = ReadTypeCode(frontImage, template.Inside, transform);
                // A missing result (no recognition field, or an empty area), different text or a
                // confidence below MinimumTypeIdConfidence rejects this template.
                if (typeCodeResult == null || !String.Equals(typeCodeResult.InterpretedText, template.TypeId) ||
                    typeCodeResult.Confidence < _ballotPreprocessorOptions.MinimumTypeIdConfidence)
                {
                    return false;
                }
                // In the fallback pass this is skipped, so TypeConfidence stays at its default of
                // 0.
                Output.TypeConfidence = typeCodeResult.Confidence;
            }

            // Must be set before cropping, since CropToPhysicalSize reads Output.Template; it is
            // cleared again if warping throws, so the next candidate starts clean.
            Output.Template = template;
            
            try
            {
                Output.FrontImage = CropToPhysicalSize(TransformImage(frontImage, matchedFirstPage));
                Output.BackImage = CropToPhysicalSize(TransformImage(backImage, matchedSecondPage));
            }
            catch (OpenCVException)
            {
                Output.Template = null;
                return false;
            }

            // Output carries NullTransformer instances rather than the mark-based transform built
            // above.
            Output.FrontTransform = new NullTransformer();
            Output.BackTransform = new NullTransformer();
            
                
            Output.IsReverseOrder = isReverseOrder;

            // Turns the quarter-turn count into degrees the other way round: 1 gives 270, 3 gives
            // 90, and 0 gives (4 - 0) % 4 = 0.
            Output.FrontRotationDegrees = 90 * ((4 - frontRotation) % 4);
            Output.BackRotationDegrees = 90 * ((4 - backRotation) % 4);
            

            return true;
        }

        /// <summary>
        /// 3.937007874e-2 is inches per millimetre, so the crop is the template's physical size in
        /// pixels, capped by the image. E.g. 210 mm at 300 DPI gives about 2480.3, truncated to
        /// 2480. The crop keeps the top-left corner.
        /// </summary>
        private Mat CropToPhysicalSize(Mat transformedImage)
        {
            var width = (int) Math.Min(transformedImage.Width,
                Output.Template.PhysicalWidthMm * 3.937007874e-2 * Output.Template.DPI);
            var height = (int) Math.Min(transformedImage.Height,
                Output.Template.PhysicalHeightMm * 3.937007874e-2 * Output.Template.DPI);
            return transformedImage.SubMat(new Rect(0, 0, width, height));
        }

        /// <summary>
        /// Each pair maps a template field's top-left to the found mark's top-left, and Distinct
        /// drops repeated pairs. Three pairs give an affine transform. Four give an affine
        /// transform from the first three if CollinearPointsExist finds three nearly collinear
        /// marks, and a perspective transform otherwise. Any other count goes to the perspective
        /// branch with at most four pairs.
        /// </summary>
        private static IPointTransformer CreateTransform(ICollection<CorrelatedAdjustmentMark> marks)
        {
            var sourceDestTuples = marks.Select(mark => new Tuple<PointF, PointF>(
                    new PointF(mark.Field.TopLeft.X, mark.Field.TopLeft.Y),
                    new PointF(mark.Mark.Bounds.Location.X, mark.Mark.Bounds.Location.Y)))
                .Distinct().ToList();

            switch (sourceDestTuples.Count)
            {
                case 3:
                    return new AffineTransformer(sourceDestTuples.Take(3).ToList());
                case 4:
                    var collinearPointsExists = CollinearPointsExist(marks);
                    if (collinearPointsExists)
                    {
                        return new AffineTransformer(sourceDestTuples.Take(3).ToList());
                    }

                    return new PerspectiveTransformer(sourceDestTuples.Take(4).ToList());
                default:
                    return new PerspectiveTransformer(sourceDestTuples.Take(4).ToList());
            }
        }

        /// <summary>
        /// Uses the same choice of method as CreateTransform, but on the undeduplicated pairs, and
        /// warps the whole image rather than building a point transform.
        /// </summary>
        private static Mat TransformImage(Mat image, ICollection<CorrelatedAdjustmentMark> marks)
        {
            var sourceDestTuples = marks.Select(mark => new Tuple<PointF, PointF>(
                    new PointF(mark.Field.TopLeft.X, mark.Field.TopLeft.Y),
                    new PointF(mark.Mark.Bounds.Location.X, mark.Mark.Bounds.Location.Y)))
                .ToList();
                
            switch (sourceDestTuples.Count)
            {
                case 3:
                    return RigidTransformer.TransformMat(image, sourceDestTuples);
                case 4:                    
                    var collinearPointsExists = CollinearPointsExist(marks);
                    if (collinearPointsExists)
                    {
                        return RigidTransformer.TransformMat(image, sourceDestTuples);
                    }

                    return HomographicTransformer.TransformMat(image, sourceDestTuples);
                default:
                    return HomographicTransformer.TransformMat(image, sourceDestTuples);
            }
        }

        /// <summary>
        /// For each set of three marks sorted by X then Y, builds the convex hull of the outer two
        /// rectangles' corners. The marks count as nearly collinear if any corner or the centre of
        /// the middle rectangle lies in or on that hull. PointPolygonTest without distance returns
        /// +1, 0 or -1, so &gt;= 0 means inside or on the edge. Marks at x=0, 500 and 1000 sharing
        /// a row give a band that contains the middle mark.
        /// </summary>
        private static bool CollinearPointsExist(IEnumerable<CorrelatedAdjustmentMark> marks)
        {
            var rectangles = marks.Select(mark => mark.Mark.Bounds).ToList();
            foreach (var combination in SelectN(3, rectangles))
            {
                var rectangleCombination = combination.OrderBy(c => c.X).ThenBy(c => c.Y).ToArray();
                var leftmostRectangle = rectangleCombination[0];
                var middleRectangle = rectangleCombination[1];
                var rightmostRectangle = rectangleCombination[2];


                Point2f[] leftmostPoints =
                {
                    new Point2f(leftmostRectangle.X, leftmostRectangle.Y),
                    new Point2f(leftmostRectangle.X + leftmostRectangle.Width, leftmostRectangle.Y),
                    new Point2f(leftmostRectangle.X + leftmostRectangle.Width,
                        leftmostRectangle.Y + leftmostRectangle.Height),
                    new Point2f(leftmostRectangle.X, leftmostRectangle.Y + leftmostRectangle.Height),
                    new Point2f(rightmostRectangle.X, rightmostRectangle.Y),
                    new Point2f(rightmostRectangle.X + rightmostRectangle.Width, rightmostRectangle.Y),
                    new Point2f(rightmostRectangle.X + rightmostRectangle.Width,
                        rightmostRectangle.Y + rightmostRectangle.Height),
                    new Point2f(rightmostRectangle.X, rightmostRectangle.Y + rightmostRectangle.Height)
                };

                var triangle = Cv2.ConvexHull(leftmostPoints, false);

                Point2f[] middleRectanglePoints =
                {
                    new Point2f(middleRectangle.X, middleRectangle.Y),
                    new Point2f(middleRectangle.X + middleRectangle.Width, middleRectangle.Y),
                    new Point2f(middleRectangle.X + middleRectangle.Width,
                        middleRectangle.Y + middleRectangle.Height),
                    new Point2f(middleRectangle.X, middleRectangle.Y + middleRectangle.Height),
                    new Point2f(middleRectangle.X + middleRectangle.Width / 2,
                        middleRectangle.Y + middleRectangle.Height / 2),
                };
                var inside = middleRectanglePoints
                    .Any(p => Cv2.PointPolygonTest(triangle, p, false) >= 0);

                if (inside)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns every n-element combination in source order: each element is prefixed to the
        /// combinations of n-1 taken from the elements after it. For A,B,C,D with n=3 this gives
        /// ABC, ABD, ACD and BCD. The bound Count - n leaves enough elements for each tail, and a
        /// source shorter than n yields nothing.
        /// </summary>
        private static IEnumerable<T[]> SelectN<T>(int n, IReadOnlyList<T> source)
        {
            var result = new List<T[]>();
            if (n == 1)
            {
                result.AddRange(source.Select(t => new[] {t}));
            }
            else
            {
                for (var i = 0; i <= source.Count - n; i++)
                {
                    var list = source.Skip(i + 1).ToList();
                    var t = source[i];
                    var combinations = SelectN(n - 1, list);
                    result.AddRange(combinations.Select(combo => new List<T> {t}.Concat(combo).ToArray()));
                }
            }

            return result;
        }

        private OcrResult ReadTypeCode(Mat frontImage, BallotTemplatePageInside templatePage, IPointTransformer transform)
        {
            // Only the first text field flagged IsRecognitionField is read.
            var recognitionField = templatePage.TextFields.FirstOrDefault(field => field.IsRecognitionField);
            if (recognitionField == null)
            {
                return null;
            }

            PointF transformedTopLeft = transform.TransformPoint(recognitionField.TopLeft);
            PointF transformedBottomRight = transform.TransformPoint(recognitionField.BottomRight);

            // Clamps the mapped box to the image: left and top are at least 0, and right and
            // bottom are at most the image size but never below left and top. E.g. corners (-5,10)
            // and (120,40) on a 100-wide image give x 0, y 10, width 100, height 30.
            int left = (int) Math.Max(0, transformedTopLeft.X);
            int top = (int) Math.Max(0, transformedTopLeft.Y);
            int right = (int) Math.Max(left, Math.Min(frontImage.Width, transformedBottomRight.X));
            int bottom = (int) Math.Max(top, Math.Min(frontImage.Height, transformedBottomRight.Y));

            var rect = new Rect(left, top, right - left, bottom - top);

            // A field lying entirely off the image collapses to zero width or height and returns
            // null, which rejects the template.
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return null;
            }

            return OcrExtensions.ProcessNumericText(_ocrEngine, frontImage, rect);
        }

        /// <summary>
        /// Without deskewing, the deskewed pair is the raw pair itself; disposing a Mat twice does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            Output?.Dispose();
            // When no template matched, Output's images are these same deskewed Mats, another case
            // of one Mat being disposed twice.
            _deskewedImages.Item1?.Dispose();
            _deskewedImages.Item2?.Dispose();
            _rawImages.Item1?.Dispose();
            _rawImages.Item2?.Dispose();
        }
    }
}
