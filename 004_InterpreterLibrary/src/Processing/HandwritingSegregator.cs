using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace InterpreterLibrary.Processing
{
    internal static class HandwritingSegregator
    {
        /// <summary>
        /// Returns one full-width rectangle per run of consecutive rows whose density is above 0.5,
        /// top to bottom. A run still open at the last row ends at Height - 1. If no row qualifies,
        /// the list is empty.
        /// </summary>
        public static IEnumerable<Rect> FindLines(Mat image)
        {
            List<Rect> lineRects = new List<Rect>();

            // find horizontal spaces - these will separate lines of text into separate "words"
            IReadOnlyList<double> densities = FindLineDensities(image);
            int? currentStart = null;
            foreach(int i in Enumerable.Range(0, densities.Count()))
            {
                // With width 200, a single black pixel in an otherwise white row gives 100 * 255 /
                // 255 / 200 = 0.5, which does not pass.
                if (densities[i] > 0.5)
                {
                    if (currentStart == null)
                    {
                        currentStart = i;
                    }
                }
                else if (currentStart != null)
                {
                    Rect spaceRect = Rect.FromLTRB(0, currentStart.Value, image.Width - 1, i - 1);
                    lineRects.Add(spaceRect);
                    currentStart = null;
                }
            }
            if (currentStart != null)
            {
                Rect spaceRect = Rect.FromLTRB(0, currentStart.Value, image.Width - 1, image.Height - 1);
                lineRects.Add(spaceRect);
            }

            return lineRects;
        }

        /// <summary>
        /// Expects a single-channel 8-bit image where 255 is white. Each entry is the mean darkness
        /// of one row as a percentage, from 0 for all white to 100 for all black.
        /// </summary>
        private static IReadOnlyList<double> FindLineDensities(Mat image)
        {
            int width = image.Width;
            int height = image.Height;
            double[] densities = new double[height];

            // read all the pixels
            using (Mat<byte> bitmapIndexer = new Mat<byte>(image))
            {
                MatIndexer<byte> matrix = bitmapIndexer.GetIndexer();

                // for every row, calculate the density of markings on that line
                for (int row = 0; row < height; row++)
                {
                    double accumulator = 0.0;
                    for (int column = 0; column < width; column++)
                    {
                        // value from 0 (white) to 255 (black)
                        double pixel = matrix[row, column];

                        // invert the value, express as a percentage, and add it to the total
                        double density = 100.0 * (255 - pixel) / 255.0 / width;
                        accumulator += density;
                    }
                    densities[row] = accumulator;
                }
            }

            return densities;
        }
        /// <summary>
        /// The same measure per column, divided by height. Here row walks the columns and column
        /// walks the rows, so matrix[column, row] reads x = row, y = column.
        /// </summary>
        public static IReadOnlyList<double> FindVerticalDensities(Mat image)
        {
            int width = image.Width;
            int height = image.Height;
            double[] densities = new double[width];

            // read all the pixels
            using (Mat<byte> bitmapIndexer = new Mat<byte>(image))
            {
                MatIndexer<byte> matrix = bitmapIndexer.GetIndexer();

                // for every column, calculate the density of markings on that column
                for (int row = 0; row < width; row++)
                {
                    double accumulator = 0.0;
                    for (int column = 0; column < height; column++)
                    {
                        // value from 0 (white) to 255 (black)
                        double pixel = matrix[column, row];

                        // invert the value, express as a percentage, and add it to the total
                        double density = 100.0 * (255 - pixel) / 255.0 / height;
                        accumulator += density;
                    }
                    densities[row] = accumulator;
                }
            }

            return densities;
        }
    }

}
