/*
 * Holds a dark-on-white source image and provides the shared steps that the adapters use to turn
 * it into 28×28 input. The adapters shown build their 28×28 image starting from
 * FindRegionOfInterest, and To28X28Floats flattens whatever To28X28 returns. A pixel of 255 counts
 * as background throughout, so any darker value is treated as ink.
 */
using System.Collections.Generic;
using OpenCvSharp;

namespace NistUtilities.OpenCvSharp
{
    public abstract class NistAdapter
    {
        /// <summary>
        /// The source image, which the methods below read as one byte per pixel.
        /// </summary>
        protected Mat Bitmap;

        protected NistAdapter(Mat sourceBitmap)
        {
            Bitmap = sourceBitmap;
        }

        public abstract Mat To28X28();

        public float[] To28X28Floats()
        {
            using (Mat scaledBitmap = To28X28())
            {
                List<float> values = new List<float>();
                using (Mat<byte> pixelContainer = new Mat<byte>(scaledBitmap))
                {
                    MatIndexer<byte> indexer = pixelContainer.GetIndexer();
                    // Columns form the outer loop, so values are stored column by column.
                    for (int x = 0; x < scaledBitmap.Width; x++)
                    {
                        for (int y = 0; y < scaledBitmap.Height; y++)
                        {
                            byte pixel = indexer[y, x];
                            // Inverting makes ink high and background zero. A black 0 becomes 255
                            // and a white 255 becomes 0. Values are not scaled to 0–1.
                            values.Add(255 - pixel);
                        }
                    }
                }
                return values.ToArray();
            }
        }

        protected Mat FindRegionOfInterest()
        {
            int width = Bitmap.Width;
            int height = Bitmap.Height;

            // The bounds start inverted, so the first ink pixels found pull them inward.
            int right = 0;
            int bottom = 0;
            int left = width - 1;
            int top = height - 1;

            using (Mat<byte> pixelContainer = new Mat<byte>(Bitmap))
            {
                MatIndexer<byte> indexer = pixelContainer.GetIndexer();
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        if (indexer[y, x] != 255)
                        {
                            if (y < top)
                            {
                                top = y;
                            }
                            if (x < left)
                            {
                                left = x;
                                // Later pixels in this row cannot lower left or top further, so
                                // the rest of the row is skipped.
                                break;
                            }
                        }
                    }
                }

                // The second pass scans backwards down to the top and left found in the first pass,
                // so bottom and right never fall before them.
                for (int y = height - 1; y >= top; y--)
                {
                    for (int x = width - 1; x >= left; x--)
                    {
                        if (indexer[y, x] != 255)
                        {
                            if (y + 1 > bottom)
                            {
                                bottom = y;
                            }
                            if (x + 1 > right)
                            {
                                right = x;
                                // Scanning from the right, the first ink pixel in a row has that
                                // row's largest x, so the rest of the row is skipped.
                                break;
                            }
                        }
                    }
                }
            }

            // Right and bottom stay at 0 when no ink is found. This test then falls back to the
            // full image.
            if (bottom < top || right < left)
            {
                return Bitmap;
            }

            Rect regionOfInterest = Rect.FromLTRB(left, top, right, bottom);
            return Bitmap.SubMat(regionOfInterest);
        }

        protected static Point2f FindCenterOfMass(Mat bitmap)
        {
            float xSum = 0;
            float ySum = 0;
            int num = 0;
            Mat.Indexer<byte> indexer = bitmap.GetGenericIndexer<byte>();
            for (int x = 0; x < bitmap.Width; x++)
            {
                for (int y = 0; y < bitmap.Height; y++)
                {
                    byte pixel = indexer[y, x];
                    // Every non-white pixel counts the same, however dark it is.
                    if (255 - pixel > 0)
                    {
                        xSum += x;
                        ySum += y;
                        num++;
                    }
                }
            }

            // With no ink, num stays 0 and both means are 0/0, which gives NaN; callers test for
            // NaN. For example, ink at (1,2) and (3,4) gives (2,3).
            float meanX = xSum / num;
            float meanY = ySum / num;
            return new Point2f(meanX, meanY);
        }
    }
}
