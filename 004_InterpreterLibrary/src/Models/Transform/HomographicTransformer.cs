using CrossCutting;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using PointF = CrossCutting.PointF;

namespace InterpreterLibrary.Models.Transform
{
    /// <summary>
    /// Provides for a homography transformation.
    /// </summary>
    internal static class HomographicTransformer
    {
        /// <summary>
        /// Performs a homographic transform on an image. 
        /// This simulates moving the image to the same space as the full-resolution template
        /// image.
        /// </summary>
        /// <param name="image">The BGR image to transform, via an OpenCV Mat.</param>
        /// <param name="pointPairs">Set of point pairs defining the mapping.</param>
        /// <returns></returns>
        public static Mat TransformMat(Mat image, IReadOnlyList<Tuple<PointF, PointF>> pointPairs)
        {
            // The largest Item2 coordinates stand for the scanned ballot's extent.
            var ballotImageWidth = pointPairs.Max(pair => pair.Item2.X);
            var ballotImageHeight = pointPairs.Max(pair => pair.Item2.Y);
            Size imageSize;

            // Zero or negative extents would give a useless ratio, so the output keeps the input
            // size.
            if (ballotImageWidth > 0 && ballotImageHeight > 0)
            {
                // Ratio of template extent to scan extent; a 2000-wide template over a 1000-wide
                // scan doubles the output width.
                var widthRatio = pointPairs.Max(pair => pair.Item1.X) / ballotImageWidth;
                var heightRatio = pointPairs.Max(pair => pair.Item1.Y) / ballotImageHeight;
                imageSize = new Size(image.Width * widthRatio, image.Height * heightRatio);
            }
            else
            {
                imageSize = new Size(image.Width, image.Height);
            }

            // Item1 holds template points and Item2 scan points, so the homography maps the scan
            // onto the template.
            var destPoints = pointPairs.Select(pair => new Point2d(pair.Item1.X, pair.Item1.Y));
            var srcPoints = pointPairs.Select(pair => new Point2d(pair.Item2.X, pair.Item2.Y));
            // The plain least-squares method is used, with no outlier rejection, so the threshold
            // of 3 has no effect and every pair counts.
            using var mat = Cv2.FindHomography(srcPoints, destPoints, HomographyMethods.None, 3);
            var destImageSimulatedTemplateResolutin = new Mat();

            // Areas outside the warped scan are filled white, like blank paper, rather than black.
            Cv2.WarpPerspective(image, destImageSimulatedTemplateResolutin, mat, imageSize, borderValue: Scalar.White);
            return destImageSimulatedTemplateResolutin;
        }
    }
}
