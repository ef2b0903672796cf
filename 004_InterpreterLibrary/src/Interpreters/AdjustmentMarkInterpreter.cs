/*
 * Finds adjustment marks on both sides of a scanned ballot and picks the orientation of the image
 * pair in which they appear. FindMarks tries the pair permutations in an order chosen from the
 * original front image's shape. For each side it calls FindMarksInImage, which walks the
 * template's adjustment fields in a fixed order and uses FindMark to search a widened area around
 * each field. FindCorrelatedAdjustmentMark labels blobs in the inverted crop, filters them by size
 * and by the side's AdjustmentMarkChecker, and keeps the blob whose diagonal best fits the field.
 * Template coordinates are scaled to scan pixels through the template's expected pixel size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BallotTemplates;
using InterpreterLibrary.Models;
using InterpreterLibrary.Processing;
using MoreLinq;
using OpenCvSharp;
using OpenCvSharp.Blob;
using Rectangle = InterpreterLibrary.Models.Rectangle;

namespace InterpreterLibrary.Interpreters
{
    public class AdjustmentMarkInterpreter
    {
        private readonly AdjustmentMarkChecker _adjustmentMarkCheckerBack;

        private readonly AdjustmentMarkChecker _adjustmentMarkCheckerFront;
        private readonly float _approxTemplateXSize;
        private readonly float _approxTemplateYSize;

        private readonly BallotTemplate _template;
        /// <summary>
        /// _requiredNumberOfMarks limits which fields may serve as the first mark and sets the
        /// minimum count for isRightsideUp. _maxNumberOfMarks stops collection once reached.
        /// </summary>
        private readonly int _requiredNumberOfMarks;
        private readonly int _maxNumberOfMarks;


        public AdjustmentMarkInterpreter(BallotTemplate template, int requiredNumberOfMarks, int maxNumberOfMarks)
        {
            _maxNumberOfMarks = maxNumberOfMarks;
            _requiredNumberOfMarks = requiredNumberOfMarks;
            _template = template;
            // The template's Inside side is searched as the front and its Outside side as the
            // back, each with a checker for its own mark type.
            _adjustmentMarkCheckerFront = new AdjustmentMarkChecker(template.Inside.AdjustmentFields.Type);
            _adjustmentMarkCheckerBack = new AdjustmentMarkChecker(template.Outside.AdjustmentFields.Type);
            // Expected template size in pixels is millimetres divided by 25.4, times DPI. For
            // example, 215.9 mm at 300 DPI gives 8.5 in × 300 = 2550 px.
            _approxTemplateXSize = _template.PhysicalWidthMm / 25.4f * _template.DPI;
            _approxTemplateYSize = _template.PhysicalHeightMm / 25.4f * _template.DPI;
        }

        /// <summary>
        /// resolutionX and resolutionY receive the permutation index at which front and back marks
        /// were found. Each stays 0 if its side is never found.
        /// </summary>
        public (bool isRightsideUp, ICollection<CorrelatedAdjustmentMark> adjustmentMarksFront,
            ICollection<CorrelatedAdjustmentMark> adjustmentMarksBack, Mat rightsideUpImageFront,
            Mat rightsideUpImageBack, bool rotated180, int resolutionX, int resolutionY) FindMarks(
                ImagePairPermutations pairPermutations)
        {
            var rotated180 = false;
            var marksFront = new List<CorrelatedAdjustmentMark>() as ICollection<CorrelatedAdjustmentMark>;
            Mat rightsideUpFront = null;

            var marksBack = new List<CorrelatedAdjustmentMark>() as ICollection<CorrelatedAdjustmentMark>;
            Mat rightsideUpBack = null;
            var resolutionX = 0;
            var resolutionY = 0;
            var fieldsFront = SortAdjustmentFields(_template.Inside.AdjustmentFields);
            var fieldsBack = SortAdjustmentFields(_template.Outside.AdjustmentFields);

            // When the original front image is wider than tall, permutations 0 and 2 are tried
            // before 1 and 3. Otherwise 1 and 3 go first.
            var pairPermutationsToCheck = pairPermutations.Original.Item1.Width > pairPermutations.Original.Item1.Height
                ? new[] {0, 2, 1, 3}
                : new[] {1, 3, 0, 2};

            foreach (var permutation in pairPermutationsToCheck)
            {
                var imagePair = pairPermutations.Get(permutation);
                var frontVariation = imagePair.Item1;
                var backVariation = imagePair.Item2;

                // look for marks for front of ballot
                if (rightsideUpFront == null)
                {
                    // With neither side found yet, the front variation is searched first. If it
                    // has no marks, the back variation is searched, and a hit there sets
                    // rotated180 to record that front and back images are swapped.
                    if (rightsideUpBack == null)
                    {
                        marksFront = FindMarksInImage(frontVariation, fieldsFront, _adjustmentMarkCheckerFront);
                        if (marksFront.Count > 0)
                        {
                            rightsideUpFront = frontVariation;
                            resolutionX = permutation;
                        }
                        else
                        {
                            marksFront = FindMarksInImage(backVariation, fieldsFront, _adjustmentMarkCheckerFront);
                            if (marksFront.Count > 0)
                            {
                                rightsideUpFront = backVariation;
                                resolutionX = permutation;
                                rotated180 = true;
                            }
                        }
                    }
                    else
                    {
                        // Once the back is placed, rotated180 decides which image of this pair
                        // plays the front, so only that image is searched.
                        var image = rotated180 ? backVariation : frontVariation;
                        marksFront = FindMarksInImage(image, fieldsFront, _adjustmentMarkCheckerFront);
                        if (marksFront.Count > 0)
                        {
                            rightsideUpFront = image;
                            resolutionX = permutation;
                        }
                    }
                }

                // look for marks for the back of the ballot
                if (rightsideUpBack == null)
                {
                    // This runs after the front block of the same iteration. If the front was just
                    // found, the else branch searches this same pair using the rotated180 just
                    // decided.
                    if (rightsideUpFront == null)
                    {
                        marksBack = FindMarksInImage(backVariation, fieldsBack, _adjustmentMarkCheckerBack);
                        if (marksBack.Count > 0)
                        {
                            rightsideUpBack = backVariation;
                            resolutionY = permutation;
                        }
                        else
                        {
                            marksBack = FindMarksInImage(frontVariation, fieldsBack, _adjustmentMarkCheckerBack);
                            if (marksBack.Count > 0)
                            {
                                rightsideUpBack = frontVariation;
                                resolutionY = permutation;
                                rotated180 = true;
                            }
                        }
                    }
                    else
                    {
                        // Mirrors the front case: a swapped pair means the back is looked for in
                        // the front variation.
                        var image = rotated180 ? frontVariation : backVariation;
                        marksBack = FindMarksInImage(image, fieldsBack, _adjustmentMarkCheckerBack);
                        if (marksBack.Count > 0)
                        {
                            rightsideUpBack = image;
                            resolutionY = permutation;
                        }
                    }
                }


                // Stopping here keeps later permutations from overwriting the images and marks
                // already found.
                if (rightsideUpBack != null && rightsideUpFront != null)
                    break;
            }

            // Images and marks are returned even when this is false, for example when a side was
            // found with fewer than the required number of marks.
            var isRightsideUp = rightsideUpFront != null && rightsideUpBack != null &&
                                marksFront.Count >= _requiredNumberOfMarks && marksBack.Count >= _requiredNumberOfMarks;
            return (
                isRightsideUp, marksFront, marksBack,
                rightsideUpFront, rightsideUpBack, rotated180, resolutionX, resolutionY
            );
        }

        /// <summary>
        /// Only indices up to Count − required can start the search, so enough later fields remain.
        /// With 4 fields and 2 required, fields 0, 1 and 2 are tried as the first mark. The first
        /// field that yields a mark ends the loop: all later fields are then searched, and the list
        /// is returned even if it stays below the required count. No first mark, or more required
        /// marks than fields allow, gives an empty list.
        /// </summary>
        private ICollection<CorrelatedAdjustmentMark> FindMarksInImage(Mat image,
            IReadOnlyList<AdjustmentField> adjustmentFields, AdjustmentMarkChecker adjustmentMarkChecker)
        {
            var foundAdjustmentMarks = new List<CorrelatedAdjustmentMark>();
            for (var index = 0; index < adjustmentFields.Count - _requiredNumberOfMarks + 1; index++)
            {
                var adjustmentField = adjustmentFields[index];

                var firstMark = FindMark(image, adjustmentMarkChecker, adjustmentField);
                if (firstMark != null)
                {
                    foundAdjustmentMarks.Add(firstMark);

                    foreach (var secondaryAdjustmentField in adjustmentFields.Skip(index + 1))
                    {
                        var secondaryMark = FindMark(image, adjustmentMarkChecker, secondaryAdjustmentField);
                        if (secondaryMark != null)
                        {
                            foundAdjustmentMarks.Add(secondaryMark);
                            // The cap is tested only after a secondary mark is added, so at least
                            // two marks are collected whenever a second one exists.
                            if (foundAdjustmentMarks.Count >= _maxNumberOfMarks)
                            {
                                break;
                            }
                        }
                    }


                    return foundAdjustmentMarks;
                }
            }

            return foundAdjustmentMarks;
        }

        private CorrelatedAdjustmentMark FindMark(Mat sourceImage, AdjustmentMarkChecker checker,
            AdjustmentField field)
        {
            // The margins are twice the field size on each side. A field 40 units wide gives an
            // area spanning 40 + 2×80 = 200 template units before scaling and clamping.
            var width = 2 * (field.BottomRight.X - field.TopLeft.X);
            var height = 2 * (field.BottomRight.Y - field.TopLeft.Y);
            // dx and dy are 10% of the field size. FindCorrelatedAdjustmentMark uses them to allow
            // blobs up to 20% smaller than the field.
            var dx = 0.1f * (field.BottomRight.X - field.TopLeft.X);
            var dy = 0.1f * (field.BottomRight.Y - field.TopLeft.Y);
            // Ratio of scan pixels to template pixels. A scan 1275 px wide against an expected
            // 2550 px gives 0.5.
            var templatePixelsToScannedBallotPixelsX = sourceImage.Width / _approxTemplateXSize;
            var templatePixelsToScannedBallotPixelsY = sourceImage.Height / _approxTemplateYSize;
            var searchAreaForAdjustmentMark = FindSearchAreaForAdjustmentMark(sourceImage, field, width, height,
                templatePixelsToScannedBallotPixelsX, templatePixelsToScannedBallotPixelsY);

            // The clamped area is empty when the field plus margins lies wholly outside the scan,
            // and then no mark is reported.
            if (searchAreaForAdjustmentMark.Width <= 0 || searchAreaForAdjustmentMark.Height <= 0)
                return null;

            return FindCorrelatedAdjustmentMark(checker, field, dx, dy, templatePixelsToScannedBallotPixelsX,
                templatePixelsToScannedBallotPixelsY, searchAreaForAdjustmentMark, sourceImage);
        }

        private static CorrelatedAdjustmentMark FindCorrelatedAdjustmentMark(AdjustmentMarkChecker checker,
            AdjustmentField field,
            float dx, float dy, float templatePixelsToScannedBallotPixelsX,
            float templatePixelsToScannedBallotPixelsY, Rectangle searchAreaForAdjustmentMark, Mat sourceImage)
        {
            var rect = new Rect(searchAreaForAdjustmentMark.X, searchAreaForAdjustmentMark.Y,
                searchAreaForAdjustmentMark.Width, searchAreaForAdjustmentMark.Height);
            using var adjustedSourcePix = sourceImage.SubMat(rect);

            // Minimum blob size is the field size less 2 × dx, scaled. A 40-unit field gives (40 −
            // 8) × 0.5 = 16 px.
            var minWidth = (int) ((field.BottomRight.X - field.TopLeft.X - 2 * dx) *
                                  templatePixelsToScannedBallotPixelsX);
            var minHeight = (int) ((field.BottomRight.Y - field.TopLeft.Y - 2 * dy) *
                                   templatePixelsToScannedBallotPixelsY);
            var idealSquaredDiagonal = GetSquaredDiagonal(
                templatePixelsToScannedBallotPixelsX * (field.BottomRight.X - field.TopLeft.X),
                templatePixelsToScannedBallotPixelsY * (field.BottomRight.Y - field.TopLeft.Y));

            using var inverted = new Mat();
            // Inverting turns dark ink into non-zero pixels, which CvBlobLib.Label treats as
            // foreground.
            Cv2.BitwiseNot(adjustedSourcePix, inverted);
            var blobs = new CvBlobs();
            CvBlobLib.Label(inverted, blobs);
            // Among matching blobs, the one whose diagonal is closest to the field's scaled
            // diagonal wins. Bounds are moved back to full-image coordinates, and Type stays
            // None.
            bool IsMatch(CvBlob blob)
            {
                // Blob rectangles are relative to the crop, so the cut is taken from the inverted
                // crop itself, and the checker compares it in inverted form.
                using var blobImage = inverted.SubMat(blob.Rect);
                return checker.IsMatch(blobImage);
            }

            // FirstOrDefault yields null when no blob passes both the size and shape tests.
            return blobs.Values.Where(blob => blob.Rect.Width >= minWidth && blob.Rect.Height >= minHeight
                                                                          && IsMatch(blob)
                )
                .Select(
                    blob =>
                        new CorrelatedAdjustmentMark
                        {
                            Mark = new AdjustmentMark
                            {
                                Type = AdjustmentMarkType.None,
                                Bounds = (System.Drawing.Rectangle) new Rectangle
                                    (blob.Rect.X + searchAreaForAdjustmentMark.X,
                                        blob.Rect.Y + searchAreaForAdjustmentMark.Y,
                                        blob.Rect.Width, blob.Rect.Height)
                            },
                            Field = field
                        }).OrderBy(cam => Math.Abs(
                                   GetSquaredDiagonal(cam.Mark.Bounds.Width, cam.Mark.Bounds.Height) -
                                   idealSquaredDiagonal))
                .FirstOrDefault();
        }

        /// <summary>
        /// Squared values avoid a square root. Candidates are ranked by the difference of squared
        /// diagonals, not of their lengths.
        /// </summary>
        private static double GetSquaredDiagonal(double x, double y)
        {
            return Math.Pow(x, 2) + Math.Pow(y, 2);
        }

        /// <summary>
        /// Margins are added in template units before scaling. Left and top are clamped at 0, right
        /// and bottom at the image size, so the result may have zero or negative size.
        /// </summary>
        private static Rectangle FindSearchAreaForAdjustmentMark(Mat sourcePix, AdjustmentField field, float xMargin,
            float yMargin,
            float templatePixelsToScannedBallotPixelsX, float templatePixelsToScannedBallotPixelsY)
        {
            return Rectangle.FromCoords(
                (int) Math.Max((field.TopLeft.X - xMargin) * templatePixelsToScannedBallotPixelsX, 0),
                (int) Math.Max((field.TopLeft.Y - yMargin) * templatePixelsToScannedBallotPixelsY, 0),
                (int) Math.Min(sourcePix.Width, (field.BottomRight.X + xMargin) * templatePixelsToScannedBallotPixelsX),
                (int) Math.Min(sourcePix.Height,
                    (field.BottomRight.Y + yMargin) * templatePixelsToScannedBallotPixelsY));
        }

        /// <summary>
        /// Starts from the field whose TopLeft lies nearest the origin, then repeatedly appends the
        /// remaining field farthest from the last one added. The earliest fields in this order get
        /// the first chance to be the first mark in FindMarksInImage. An empty field list is
        /// returned unchanged.
        /// </summary>
        internal static IReadOnlyList<AdjustmentField>
            SortAdjustmentFields(AdjustmentFields adjustmentFields)
        {
            if (adjustmentFields.Items.Count == 0)
                return adjustmentFields.Items;

            var results = new List<AdjustmentField>();
            var sortedFields =
                adjustmentFields.Items.MinBy(f =>
                    Math.Pow(f.TopLeft.X, 2) + Math.Pow(f.TopLeft.Y, 2)).FirstOrDefault();

            results.Add(sortedFields);
            while (results.Count < adjustmentFields.Items.Count)
            {
                var remainingFields = adjustmentFields.Items.Except(results);
                var cur = results.Last();
                // Except compares fields by their equality, so repeated fields drop out of the
                // remaining set together.
                var nextField = remainingFields.MaxBy(f => Math.Pow(f.TopLeft.X - cur.TopLeft.X, 2) + Math.Pow(f.TopLeft.Y - cur.TopLeft.Y, 2)).FirstOrDefault();
                results.Add(nextField);
            }

            return results.AsReadOnly();
        }
    }

    /// <summary>
    /// Pairs a template field with the blob found for it. The blob's Bounds are in full-image
    /// pixels.
    /// </summary>
    public class CorrelatedAdjustmentMark
    {
        public AdjustmentField Field;
        public AdjustmentMark Mark;
    }
}
