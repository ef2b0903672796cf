/*
 * Extension helpers on OpenCV images for ballot reading: deskewing through Tesseract's Leptonica
 * wrapper, quarter-turn rotation, and measuring ink. Fill percentages treat zero pixels as ink and
 * nonzero as background, so they expect a binarized image with black marks on white.
 * GetMaxFillPercentage splits a region into a grid and reports its most filled cell.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using Tesseract;
using Rect = OpenCvSharp.Rect;

namespace InterpreterLibrary.Processing
{
    internal static class MatExtensions
    {
        public static Mat Deskew(this Mat image)
        {
            // Round-trips the image through TIFF bytes into a Leptonica Pix, deskews and binarizes
            // it, then decodes the PNG result as a single-channel grayscale Mat.
            using (var pix = Pix.LoadTiffFromMemory(image.ToBytes("*.tiff")))
            using (var pixDeskewed = pix.Deskew())
            using (var pixBinarized = pixDeskewed.BinarizeSauvola(10, 0f, true))
                return Mat.FromImageData(pixBinarized.SaveToMemory(ImageFormat.Png), ImreadModes.Grayscale);
        }

        public static Mat Rotate(this Mat image, int numberOfQuarterTurns)
        {
            // Negative counts turn counter-clockwise, so -1 equals 3.
            switch ((numberOfQuarterTurns % 4 + 4) % 4)
            {
                case 0:
                    // Returns the same instance, not a copy, so the caller must not dispose input
                    // and result separately.
                    return image;

                case 1:
                    return RotateClockwise(image);

                case 2:
                    // The intermediate quarter turn is disposed; only the half-turned image is
                    // returned.
                    using (var quarterTurned = RotateClockwise(image))
                        return RotateClockwise(quarterTurned);

                default:
                    return RotateCounterClockwise(image);
            }
        }

        private static Mat RotateClockwise(this Mat image)
        {
            // Rows and columns are swapped (rows = width), matching the rotated shape.
            var result = new Mat(image.Width, image.Height, image.Type());
            Cv2.Transpose(image, result);
            // Transpose followed by a flip around the vertical axis yields a clockwise quarter
            // turn.
            Cv2.Flip(result, result, FlipMode.Y);
            return result;
        }

        private static Mat RotateCounterClockwise(this Mat image)
        {
            var result = new Mat(image.Width, image.Height, image.Type());
            Cv2.Transpose(image, result);
            // Flipping the transpose around the horizontal axis turns counter-clockwise instead.
            Cv2.Flip(result, result, FlipMode.X);
            return result;
        }

        public static double GetMaxFillPercentage(this Mat image, Rect rectangle, int columns, int rows)
        {
            // For example a 100x40 region with 4 columns and 2 rows is measured as eight 25x20
            // cells, and the highest cell fill is returned.
            var rectsWithFillPercentages = GetMaxFillPercentageWithinFrameWithRectangles(image, rectangle, CalculateRectangles(rectangle, columns, rows));
            return rectsWithFillPercentages.Max(p => p.Value);
        }

        private static Dictionary<Rect, double> GetMaxFillPercentageWithinFrameWithRectangles(this Mat image, Rect frame,
            IEnumerable<Rect> rectangles)
        {
            var result = new Dictionary<Rect, double>();
            foreach (var rectangle in rectangles)
            {
                // Cell rectangles are relative to the frame, so they are shifted into image
                // coordinates before measuring.
                var frameRelativeTo = new Rect(frame.X + rectangle.X, frame.Y + rectangle.Y, rectangle.Width,
                    rectangle.Height);
                lock (result)
                    result.Add(frameRelativeTo, GetPercentageOfNonWhitePixelsInImage(image, frameRelativeTo));
            }

            return result;
        }

        public static double GetFillPercentage(this Mat image)
            => GetPercentageOfNonWhitePixelsInImage(image, new Rect(0, 0, image.Width, image.Height));

        private static double GetPercentageOfNonWhitePixelsInImage(this Mat img, Rect rectangle)
        {
            var totalPixels = rectangle.Width * rectangle.Height;
            using var region = img.SubMat(rectangle);
            var nonZeroCount = Cv2.CountNonZero(region);
            // With 200 pixels of which 150 are nonzero, this gives 100 * (1 - 0.75) = 25 percent.
            return 100.0 * (1.0 - nonZeroCount / (double)totalPixels);
        }

        public static double GetNumberOfNonWhitePixelsInImage(this Mat img, Rect rectangle)
        {
            var totalPixels = rectangle.Width * rectangle.Height;
            using var region = img.SubMat(rectangle);
            var nonZeroCount = Cv2.CountNonZero(region);
            // Returns the count of zero-valued pixels, the same quantity the percentage method
            // scales.
            return totalPixels - nonZeroCount;
        }

        private static IEnumerable<Rect> CalculateRectangles(Rect rectangle, int columns, int rows)
        {
            var result = new List<Rect>();
            // Integer division drops remainder pixels, so a 103-wide region in 4 columns uses
            // 25-wide cells and ignores the last 3 pixels.
            var columnWidth = rectangle.Width / columns;
            var rowHeight = rectangle.Height / rows;
            for (var column = 0; column < columns; column++)
                for (var row = 0; row < rows; row++)
                    result.Add(new Rect(column * columnWidth, row * rowHeight, columnWidth, rowHeight));
            return result;
        }

        public static float GetHorizontalMaxDensity(this Mat bitmap)
        {
            var indexer = bitmap.GetGenericIndexer<byte>();
            var targetColor = (byte)0;
            var totalPixels = bitmap.Width;
            float maxDensity = 0;
            // Samples only three rows, at two thirds, one half and one third of the height, rather
            // than scanning the whole image.
            foreach (var rowIndex in new[] {bitmap.Height * 2 / 3, bitmap.Height / 2, bitmap.Height / 3})
            {
                var matchingPixels = 0;
                for (var pixelX = 0; pixelX < bitmap.Width; pixelX++)
                    if (indexer[rowIndex, pixelX] == targetColor)
                        matchingPixels++;
                // A 200-wide row with 50 black pixels gives 25, and the highest of the three rows
                // is returned.
                var density = 100f * matchingPixels / totalPixels;
                maxDensity = Math.Max(maxDensity, density);
            }

            return maxDensity;
        }
    }
}
