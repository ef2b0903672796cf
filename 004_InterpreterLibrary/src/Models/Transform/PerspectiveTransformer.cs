/*
 * Fits a 3 by 3 perspective matrix to template-to-scan point pairs with OpenCV, copies it into a
 * managed array, then maps each point through it with the homogeneous divide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;
using PointF = CrossCutting.PointF;

namespace InterpreterLibrary.Models.Transform
{
    /// <summary>
    /// Perspective transform that maps each pair's Item1 (template point) onto its Item2 (scanned
    /// point), fitted through the first four pairs.
    /// </summary>
    public class PerspectiveTransformer : IPointTransformer
    {
        private readonly double[,] _matrix = new double[3, 3];

        public PerspectiveTransformer(IEnumerable<Tuple<PointF, PointF>> pointPairs)
        {
            // The OpenCV fit takes exactly four point pairs, so any pairs past the fourth are
            // dropped here.
            var pairs = pointPairs.Take(4).ToArray();
            using (var matrix = Cv2.GetPerspectiveTransform(
                pairs.Select(pair => new Point2f(pair.Item1.X, pair.Item1.Y)),
                pairs.Select(pair => new Point2f(pair.Item2.X, pair.Item2.Y))))
            {
                // Copying the values out lets the using block release the native Mat before the
                // constructor returns, while the transformer keeps working.
                for (var row = 0; row < 3; row++)
                    for (var col = 0; col < 3; col++)
                        _matrix[row, col] = matrix.At<double>(row, col);
            }
        }

        public PointF TransformPoint(PointF point)
        {
            // w is the homogeneous scale: a bottom row of 0, 0, 1 keeps w at 1, and a tilted scan
            // makes it vary across the page.
            var w = _matrix[2, 0] * point.X + _matrix[2, 1] * point.Y + _matrix[2, 2];
            return new PointF(
                (float)((_matrix[0, 0] * point.X + _matrix[0, 1] * point.Y + _matrix[0, 2]) / w),
                (float)((_matrix[1, 0] * point.X + _matrix[1, 1] * point.Y + _matrix[1, 2]) / w));
        }
    }
}
