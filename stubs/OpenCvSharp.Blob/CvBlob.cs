// Replacement for the cvBlob labelling (namespace OpenCvSharp.Blob) that OpenCvSharp4 4.13 no
// longer ships, built on Cv2.ConnectedComponentsWithStats and Cv2.FindContours. It holds only the
// members the interpreter library calls.
using System.Collections.Generic;

namespace OpenCvSharp.Blob
{
    /// <summary>
    /// Blobs by label.
    /// </summary>
    public class CvBlobs : Dictionary<int, CvBlob>
    {
    }

    public static class CvBlobLib
    {
        /// <summary>
        /// Adds one blob per 8-connected component of the non-zero pixels of an 8-bit
        /// single-channel image, labelled from 1, and returns the number of blobs.
        /// </summary>
        public static int Label(Mat image, CvBlobs blobs)
        {
            using var labels = new Mat();
            using var stats = new Mat();
            using var centroids = new Mat();
            var count = Cv2.ConnectedComponentsWithStats(image, labels, stats, centroids, PixelConnectivity.Connectivity8);
            for (var label = 1; label < count; label++)
            {
                var rect = new Rect(stats.At<int>(label, (int)ConnectedComponentsTypes.Left),
                    stats.At<int>(label, (int)ConnectedComponentsTypes.Top),
                    stats.At<int>(label, (int)ConnectedComponentsTypes.Width),
                    stats.At<int>(label, (int)ConnectedComponentsTypes.Height));
                using var mask = new Mat();
                Cv2.InRange(labels.SubMat(rect), new Scalar(label), new Scalar(label), mask);
                Cv2.FindContours(mask, out var contours, out _, RetrievalModes.External,
                    ContourApproximationModes.ApproxNone, rect.TopLeft);
                var outer = contours[0];
                foreach (var contour in contours)
                {
                    if (contour.Length > outer.Length)
                    {
                        outer = contour;
                    }
                }
                blobs.Add(label, new CvBlob
                {
                    Label = label,
                    Rect = rect,
                    Centroid = new Point2d(centroids.At<double>(label, 0), centroids.At<double>(label, 1)),
                    Contour = new CvContourChainCode(outer)
                });
            }
            return count - 1;
        }
    }

    public class CvBlob
    {
        public CvBlob()
        {
        }

        public CvBlob(CvBlob source)
        {
            Label = source.Label;
            Rect = source.Rect;
            Centroid = source.Centroid;
            Contour = source.Contour;
        }

        public int Label { get; set; }

        /// <summary>
        /// The bounding box.
        /// </summary>
        public Rect Rect { get; internal set; }

        public int MinX => Rect.X;

        public Point2d Centroid { get; internal set; }

        public CvContourChainCode Contour { get; internal set; }
    }

    /// <summary>
    /// The outer contour of one blob.
    /// </summary>
    public class CvContourChainCode
    {
        private readonly Point[] _points;

        internal CvContourChainCode(Point[] points)
        {
            _points = points;
        }

        /// <summary>
        /// The contour's points in image coordinates.
        /// </summary>
        public CvContourPolygon ConvertToPolygon()
        {
            return new CvContourPolygon(_points);
        }
    }

    public class CvContourPolygon : List<Point>
    {
        public CvContourPolygon(IEnumerable<Point> points) : base(points)
        {
        }
    }
}
