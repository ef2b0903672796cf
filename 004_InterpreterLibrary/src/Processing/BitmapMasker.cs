using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using InterpreterLibrary.Models;
using Rectangle = System.Drawing.Rectangle;

namespace InterpreterLibrary.Processing
{
    /// <summary>
    /// Keeps only the pixels inside given polygons and fills everything else with the background
    /// colour. All work is done on a 32-bit ARGB copy, so the caller's bitmap is never locked or
    /// changed. Disposing the masker releases the copy.
    /// </summary>
    public class BitmapMasker : IDisposable
    {
        private readonly Bitmap _bitmap;
        private readonly Color _backgroundColor;

        public BitmapMasker(Bitmap bitmap, Color backgroundColor) : this(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height), backgroundColor) { }

        public BitmapMasker(Bitmap bitmap, Rectangle rectangle, Color backgroundColor)
        {
            // Cloning to Format32bppArgb makes each pixel one int, which the index math x + y *
            // stride / 4 relies on. The rectangle must lie inside the source bitmap.
            _bitmap = bitmap.Clone(rectangle, PixelFormat.Format32bppArgb);
            _backgroundColor = backgroundColor;
        }

        /// <summary>
        /// Returns a new bitmap that the caller owns and must dispose. An empty polygon list or an
        /// empty polygon makes Min/Max throw. All points must lie inside the image, because the
        /// copy loop indexes the pixel arrays without bounds checks.
        /// </summary>
        public Bitmap ApplyMultiPolygonMask(IEnumerable<Point[]> polygons)
        {
            int width = _bitmap.Width;
            int height = _bitmap.Height;

            // combine all the polygons into one bounding box
            Point[][] polygonsToApply = polygons as Point[][] ?? polygons.ToArray();
            int boundLeft = polygonsToApply.Min(points => points.Min(p => p.X));
            int boundRight = polygonsToApply.Max(points => points.Max(p => p.X));
            int boundTop = polygonsToApply.Min(points => points.Min(p => p.Y));
            int boundBottom = polygonsToApply.Max(points => points.Max(p => p.Y));

            // create the output image filled with background
            Bitmap filteredImage = new Bitmap(width, height, _bitmap.PixelFormat);
            using (Graphics graphics = Graphics.FromImage(filteredImage))
            using (SolidBrush brush = new SolidBrush(_backgroundColor))
            {
                graphics.FillRectangle(brush, 0, 0, width, height);
            }

            // A new Bitmap is 32bpp ARGB and fully transparent. The blue fill therefore spreads
            // over every transparent pixel it can reach until it meets a red outline, so each
            // outline has to be closed.
            Bitmap maskBitmap = new Bitmap(width, height);
            Color internalColor = Color.Red;
            Color bgMarkerColor = Color.Blue;
            List<Point> bgMarkers = new List<Point>();

            // draw red outlines of the polygons (in polygons) and collect a point on their interior (in bgMarkers)
            using (Graphics graphics = Graphics.FromImage(maskBitmap))
            {
                using Pen pen = new Pen(internalColor, 2.0f);

                foreach (Point[] points in polygonsToApply)
                {
                    // A polygon with no interior point is neither drawn nor filled, so its pixels
                    // stay background.
                    Point? interiorPoint = FindSomeInteriorPoint(points);
                    if (interiorPoint == null)
                    {
                        // this polygon doesn't have an interior
                        continue;
                    }

                    graphics.DrawPolygon(pen, points);
                    bgMarkers.Add(interiorPoint.Value);
                }
            }

            // fill the interior of each polygon with blue. This "flood fill" is doing the actual mask function, marking
            // all pixels in the image that are inside the polygons
            foreach (Point bgMarker in bgMarkers)
            {
                // A seed that is already blue, such as one inside an earlier overlapping polygon,
                // repaints only itself.
                FloodFill(maskBitmap, bgMarker, bgMarkerColor);
            }

            // extract the part of the image we want from the original, and the mask
            Rectangle rectanglePart = new Rectangle(0, 0, width, height);
            BitmapData sourceBitmapData = _bitmap.LockBits(rectanglePart, ImageLockMode.ReadOnly, _bitmap.PixelFormat);
            // Stride is in bytes and may include row padding, so each row holds Stride / 4 ints.
            int[] sourceBits = new int[sourceBitmapData.Stride / 4 * sourceBitmapData.Height];
            Marshal.Copy(sourceBitmapData.Scan0, sourceBits, 0, sourceBits.Length);
            BitmapData maskBitmapData = maskBitmap.LockBits(rectanglePart, ImageLockMode.ReadOnly, maskBitmap.PixelFormat);
            int[] maskBits = new int[maskBitmapData.Stride / 4 * maskBitmapData.Height];
            Marshal.Copy(maskBitmapData.Scan0, maskBits, 0, maskBits.Length);

            // lock the output bitmap's data for reading and writing
            BitmapData outputBitmapData = filteredImage.LockBits(rectanglePart, ImageLockMode.ReadWrite, filteredImage.PixelFormat);
            int[] rawOutputBits = new int[outputBitmapData.Stride / 4 * outputBitmapData.Height];
            // Reads back the background fill, so pixels not copied below keep it.
            Marshal.Copy(outputBitmapData.Scan0, rawOutputBits, 0, rawOutputBits.Length);

            // copy pixels from original to output where the mask makes them different from background
            // "bounding box" for all the polygons is used to optimize this process by only copying pixels that
            // might possibly be inside of a polygon.
            for (int y = boundTop; y <= boundBottom; y++)
            {
                for (int x = boundLeft; x <= boundRight; x++)
                {
                    // first check the mask
                    int maskArgb = GetArgbPixel(x, y, maskBits, maskBitmapData.Stride);

                    // if the target color matches the mask, we'll copy it
                    if (maskArgb == bgMarkerColor.ToArgb())
                    {
                        // copy the pixel from original to output
                        int sourceArgb = GetArgbPixel(x, y, sourceBits, sourceBitmapData.Stride);
                        SetArgbPixel(x, y, sourceArgb, rawOutputBits, outputBitmapData.Stride);
                    }
                }
            }

            // copy the result to the output bitmap
            Marshal.Copy(rawOutputBits, 0, outputBitmapData.Scan0, rawOutputBits.Length);

            // unlock the output bitmap's data from writing
            filteredImage.UnlockBits(outputBitmapData);
            maskBitmap.UnlockBits(maskBitmapData);
            _bitmap.UnlockBits(sourceBitmapData);           

            maskBitmap.Dispose();

            return filteredImage;
        }

        /// <summary>
        /// Even-odd crossing test. Each edge that crosses the vertical line through p, with p
        /// strictly above it (smaller Y), flips the result. Fewer than 3 points gives false.
        /// Example: for the square (0,0),(10,0),(10,10),(0,10) and p (5,5), only the bottom edge
        /// counts, so the result is true.
        /// </summary>
        public static bool IsInPolygon(Point[] poly, Point p)
        {
            bool result = false;
            if (poly.Length < 3)
            {
                return result;
            }

            // Starting from the last vertex includes the closing edge back to the first.
            Point p2 = new Point(poly[poly.Length - 1].X, poly[poly.Length - 1].Y);
            foreach (Point t in poly)
            {
                Point p1 = new Point(t.X, t.Y);

                Point pt1;
                Point pt2;
                // Ordering the ends by X keeps pt2.X - pt1.X positive for a crossing edge, so the
                // cross-multiplied comparison never needs a division or a sign flip.
                if (p1.X > p2.X) 
                {
                    pt1 = p2;
                    pt2 = p1;
                }
                else
                {
                    pt1 = p1;
                    pt2 = p2;
                }

                // Algorithm has to start with a point to the left of the segment
                if ((p1.X < p.X) == (p.X <= p2.X) && ((long)p.Y - (long)pt1.Y) * (pt2.X - pt1.X) < ((long)pt2.Y - (long)pt1.Y) * (p.X - pt1.X))
                {
                    // The X test is half-open, so a vertex shared by two edges counts once and
                    // vertical edges never count. The products are taken as long so large
                    // coordinates cannot overflow int.
                    result = !result; 
                }

                p2 = p1;
            }

            return result;
        }

        /// <summary>
        /// Breadth-first, 4-connected fill: every pixel joined to the seed that has the seed's
        /// original colour is set to color. A pixel is painted when it is queued, so it is queued
        /// at most once. The seed must lie inside the bitmap.
        /// </summary>
        private static void FloodFill(Bitmap bitmap, Point point, Color color)
        {
            // extract pixel (x, y)
            int x = point.X;
            int y = point.Y;
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            int[] bits = new int[data.Stride / 4 * data.Height];
            Marshal.Copy(data.Scan0, bits, 0, bits.Length);
            LinkedList<Point> check = new LinkedList<Point>();
            int targetColor = color.ToArgb();
            // Read before the seed is overwritten. If it already has the target colour, nothing
            // beyond the seed changes.
            int floodTo = bits[x + y * data.Stride / 4];
            bits[x + y * data.Stride / 4] = targetColor;
            if (floodTo != targetColor)
            {
                check.AddLast(new Point(x, y));
                while (check.Count > 0)
                {
                    Point cur = check.First.Value;
                    check.RemoveFirst();
                    foreach (Size offset in new Size[] {
                        new Size(0, -1),
                        new Size(0, 1),
                        new Size(-1, 0),
                        new Size(1, 0)})
                    {
                        Point pixel = cur + offset;
                        if ((pixel.X >= 0) &&
                            (pixel.Y >= 0) &&
                            (pixel.X < data.Width) &&
                            (pixel.Y < data.Height))
                        {
                            if (GetArgbPixel(pixel.X, pixel.Y, bits, data.Stride) == floodTo)
                            {
                                check.AddLast(pixel);
                                SetArgbPixel(pixel.X, pixel.Y, targetColor, bits, data.Stride);
                            }
                        }
                    }
                }
            }

            // copy the result back to the bitmap and unlock it
            Marshal.Copy(bits, 0, data.Scan0, bits.Length);
            bitmap.UnlockBits(data);
        }

        // We can't use LockBits because the mask bitmap will have already been locked
        private static void SetArgbPixel(int x, int y, int argb, IList<int> bits, int stride)
        {
            bits[x + y*stride/4] = argb;
        }
        private static int GetArgbPixel(int x, int y, int[] bits, int stride)
        {
            return bits[x + y * stride/4];
        }

        /// <summary>
        /// Expects a closed outline whose last point repeats the first, so fewer than 4 points
        /// means fewer than three corners and gives null. Also returns null when the fallback finds
        /// no midpoint between two neighbouring crossings inside the polygon.
        /// </summary>
        private static Point? FindSomeInteriorPoint(IReadOnlyList<Point> polygonPoints)
        {
            if (polygonPoints.Count < 4)
            {
                return null;
            }

            // 1. the absolute easy method
            int polygonLeft = polygonPoints.Min(p => p.X);
            int polygonTop = polygonPoints.Min(p => p.Y);
            int polygonRight = polygonPoints.Max(p => p.X);
            int polygonBottom = polygonPoints.Max(p => p.Y);

            // Integer midpoint of the bounding box, e.g. left 0 and right 9 give X 4.
            Point center = new Point((polygonLeft + polygonRight) / 2, (polygonTop + polygonBottom) / 2);
            if (IsInPolygon(polygonPoints.ToArray(), center))
            {
                return center;
            }

            // 2. the easy method

            // create a line which is going to have intersection points with the polygon's edges
            PointF pointFromWhereLineStarts = new PointF(polygonLeft - 1, (float)((polygonTop + polygonBottom) / 2));
            PointF pointWhereLineEnds = new PointF(polygonRight + 1, pointFromWhereLineStarts.Y);
            // The line extends one pixel past each side of the box. It has the same integer Y as
            // the centre, because the division happens before the cast.
            Line horizontalLine = Line.FromPoints(pointFromWhereLineStarts, pointWhereLineEnds);

            List<PointF> intersectionPointsList = new List<PointF>();
            // Only edges i to i+1 are tried, so the closing edge is covered only by the repeated
            // last point. Zero-length edges are skipped.
            for (int i = 0; i < polygonPoints.Count - 1; i++)
            {
                if (polygonPoints[i] == polygonPoints[i + 1])
                {
                    continue;
                }

                PointF currentPoint = polygonPoints[i];
                PointF neighborPoint = polygonPoints[i + 1];

                LineSegment lineSegment = new LineSegment(currentPoint, neighborPoint);

                try
                {
                    PointF? intersectionPoint = horizontalLine.GetIntersectionWith(lineSegment);

                    if (intersectionPoint != null)
                    {
                        intersectionPointsList.Add(intersectionPoint.Value);
                    }
                }
                catch (Exception)
                {
                    // if there is no intersection, just go on with the next iteration
                }
            }

            // now you can get the X-coordinate of center point as an average of two neighbouring intersection
            // points X-coords, the first pair along the line whose average lies inside. For example, crossings
            // at X 3.0 and 9.0 give X 6. Also, bear in mind that needed Y-coordinate already exists - we used
            // it in the beginning
            float[] crossings = intersectionPointsList.Select(p => p.X).Distinct().OrderBy(x => x).ToArray();
            for (int i = 0; i < crossings.Length - 1; i++)
            {
                Point midpoint = new Point((int)((crossings[i] + crossings[i + 1]) / 2), (int)pointFromWhereLineStarts.Y);
                if (IsInPolygon(polygonPoints.ToArray(), midpoint))
                {
                    return midpoint;
                }
            }

            return null;
        }

        public void Dispose()
        {
            _bitmap.Dispose();
        }
    }
}
