/*
 * Groups the blobs that make up one handwritten element. It exposes their joint bounding box,
 * their convex hull, and the classification with the highest confidence.
 */
using System.Collections.Generic;
using System.Linq;
using CrossCutting;
using InterpreterLibrary.Models;
using MoreLinq;
using OpenCvSharp;
using OpenCvSharp.Blob;

namespace InterpreterLibrary.Interpreters
{
    /// <summary>
    ///     A blob that represents an ink element that represents a bit of handwriting
    /// </summary>
    internal class InkElement: TextElement
    {
        private readonly List<CvBlob> _blobs = new List<CvBlob>();

        public IReadOnlyCollection<CvBlob> Blobs => _blobs.AsReadOnly();

        /// <summary>
        /// Null when Interpretations is unset. Among equal confidences, the first one listed is
        /// returned.
        /// </summary>
        public CharacterClassificationResult Interpretation => Interpretations?.MaxBy(ip => ip.Confidence).FirstOrDefault();

        public IEnumerable<CharacterClassificationResult> Interpretations { get; set; }

        public Rect Bounds
        {
            get
            {
                // With no blobs the bounds are the default, all-zero rectangle.
                if (_blobs.Count == 0)
                    return default;

                if (_blobs.Count == 1)
                    return _blobs.First().Rect;

                var left = _blobs.Select(blob => blob.Rect.X).Min();
                var top = _blobs.Select(blob => blob.Rect.Y).Min();
                // Right and bottom are the last pixel covered. A blob at X 10 with width 5 gives
                // right 14.
                var right = _blobs.Select(blob => blob.Rect.X + blob.Rect.Width - 1).Max();
                var bottom = _blobs.Select(blob => blob.Rect.Y + blob.Rect.Height - 1).Max();

                return Rect.FromLTRB(left, top, right, bottom);
            }
        }

        public void AddBlob(CvBlob blob)
        {
            _blobs.Add(blob);
        }

        public IEnumerable<Point> GetConvexHull()
        {
            // The hull covers the contour points of every blob together, so gaps between separate
            // strokes fall inside it.
            return Cv2.ConvexHull(_blobs.SelectMany(blob => blob.Contour.ConvertToPolygon()).ToList());
        }
    }
}
