using System;
using System.Collections.Generic;
using System.Linq;
using CrossCutting;
using InterpreterLibrary.Models;
using OpenCvSharp;
using OpenCvSharp.Blob;

namespace InterpreterLibrary.Processing
{
    /// <summary>
    /// All operations work on a SubMat view of the given region, so coordinates are relative to
    /// that region.
    /// </summary>
    internal class MatMasker
    {
        private readonly Mat _mat;
        private readonly Scalar _backgroundColor;

        public MatMasker(Mat mat, Scalar backgroundColor)
            : this(mat, new Rect(0, 0, mat.Width, mat.Height), backgroundColor)
        {
        }

        public MatMasker(Mat mat, Rect rectangle, Scalar backgroundColor)
        {
            _mat = mat.SubMat(rectangle);
            _backgroundColor = backgroundColor;
        }

        public MatMasker(Mat mat) : this(mat, mat.BoundingRect(), Scalar.Black)
        {
        }

        /// <summary>
        /// Returns a new Mat and leaves _mat unchanged. Pixels inside the blob contour keep their
        /// values and everything outside becomes white.
        /// </summary>
        public Mat MaskBlobInPlace(CvBlob blob)
        {
            using var polygonMask = new Mat(_mat.Size(), _mat.Type(), Scalar.Black);
            Cv2.FillPoly(polygonMask, new[]{blob.Contour.ConvertToPolygon()}, Scalar.White);
            // make everything except the masking polygon white, but  use the original constituents of the polygon
            using var maskedAndWhited = new Mat();
            using var whited = new Mat();
            Cv2.BitwiseNot(_mat, whited);
            // When CopyTo with a mask allocates the destination, OpenCV fills it with zeros first.
            // After the second inversion, those unmasked zeros become white.
            whited.CopyTo(maskedAndWhited, polygonMask);
            var result = new Mat();
            Cv2.BitwiseNot(maskedAndWhited, result); // make all of the white black again
            return result;
        }

        /// <summary>
        /// The blob rectangle must be in the coordinates of the masked region.
        /// </summary>
        public Mat MaskBlob(CvBlob blob) => MaskBlobInPlace(blob).SubMat(blob.Rect);

        public Mat ApplyPolygonMask(Point[] points) => ApplyMultiPolygonMask(new List<Point[]>{points});

        /// <summary>
        /// src: https://dsp.stackexchange.com/a/91361/30908
        /// </summary>
        public Mat ApplyMultiPolygonMask(IEnumerable<Point[]> polygons)
        {
            var (width, height) = (_mat.Width, _mat.Height);
            // The polygons are materialized once because they are enumerated twice.
            var polygonsArr = polygons as Point[][] ?? polygons.ToArray();

            var img = new Mat(new Size(width, height), _mat.Type(), _backgroundColor);
            var white = Scalar.White;
            var lightGray = Scalar.LightGray;
            var scrArray = new Mat(new Size(width, height), _mat.Type(), Scalar.Black);
            Cv2.DrawContours(scrArray, polygonsArr, -1, lightGray); // The outline (contour) of polygon is GrayColor
            foreach (var polygon in polygonsArr)
            {
                var somePointInterior = FindSomeInteriorPoint(polygon);
                if (somePointInterior.HasValue)
                    Cv2.FloodFill(scrArray, somePointInterior.Value,
                            white); // The inner Polygon is white the rest (like backround) is black
            }

            // Selects only the flood-filled interiors, not the gray outlines or the black
            // background.
            var mask = scrArray.InRange(white, white);
            _mat.CopyTo(img, mask);
            return img;
        }

        private static Point? FindSomeInteriorPoint(IReadOnlyList<Point> polygonPoints)
        {
            // Inputs with fewer than four points get no interior point, so that polygon stays
            // masked out.
            if (polygonPoints.Count < 4)
                // at least there must be a triangle
                return null;

            var minX = polygonPoints.Min(p => p.X);
            var minY = polygonPoints.Min(p => p.Y);
            var maxX = polygonPoints.Max(p => p.X);
            var maxY = polygonPoints.Max(p => p.Y);

            // This is the centre of the bounding box. With measureDist false, PointPolygonTest
            // returns a positive value only strictly inside, so a point on the edge is rejected.
            var point = new Point((maxX + minX) / 2f, (maxY + minY) / 2f);
            var inPolygon = Cv2.PointPolygonTest(polygonPoints, point, false);
            if (inPolygon > 0.0)
                return point;

            // The mid point is not in the polygon, probably the blob is very large or concave.
            // Draw a horizontal line in (probably most probable the one with) the mid vertical point
            // and take the horizontal mid of two neighbouring intersections.
            var p1 = new PointF(minX - 1, (minY + maxY) / 2f);
            var p2 = new PointF(maxX + 1, p1.Y);
            var horizontalMidLine = Line.FromPoints(p1, p2);
            var intersections = new List<PointF>();
            for (var i = 0; i < (polygonPoints.Count - 1); i++)
            {
                var begin = polygonPoints[i];
                var end = polygonPoints[i + 1];
                // Zero-length edges cannot produce an intersection.
                if (begin == end)
                    continue;

                var polygonLine = new LineSegment(new PointF(begin.X, begin.Y), new PointF(end.X, end.Y));
                var intersection = horizontalMidLine.GetIntersectionWith(polygonLine);
                if (!intersection.HasValue)
                    continue;

                intersections.Add(intersection.Value);
            }

            // The first midpoint of two neighbouring crossings along the line that lies inside is
            // used. For example, crossings at x=10 and x=50 give x=30. If none is inside, null is
            // returned.
            var crossings = intersections.Select(p => p.X).Distinct().OrderBy(x => x).ToArray();
            for (var i = 0; i < crossings.Length - 1; i++)
            {
                point = new Point((crossings[i] + crossings[i + 1]) / 2, p1.Y);
                inPolygon = Cv2.PointPolygonTest(polygonPoints, point, false);
                if (inPolygon > 0.0)
                    return point;
            }

            return null;
        }
    }
}
