/*
 * Warps an image with an affine transform estimated from point pairs. It has one version for
 * Tesseract Pix images and one for OpenCV Mat images. The transform maps each pair's Item2 point
 * onto its Item1 point. The output is enlarged by the largest per-axis ratio of Item1 to Item2
 * coordinates, so content moved outward is kept.
 */
using System.Collections.Generic;
using System.Linq;
using CrossCutting;
using OpenCvSharp;
using Tesseract;

namespace InterpreterLibrary.Models.Transform
{
    internal static class RigidTransformer
    {
        public static Pix Transform(Pix image, IReadOnlyList<System.Tuple<PointF, PointF>> pointPairs)
        {
            // Per-axis factor is Item1 over Item2. A pair (200, 300) against (100, 150) gives 2 on
            // each axis, doubling the output size.
            var largestRightScalingFactor = pointPairs.Select(pair => pair.Item1.X / pair.Item2.X).Max();
            var largestDownScalingFactor = pointPairs.Select(pair => pair.Item1.Y / pair.Item2.Y).Max();
            var outputSize = new Size(image.Width * largestRightScalingFactor, image.Height * largestDownScalingFactor);
            var src = InputArray.Create(pointPairs.Select(pair => new Point2d(pair.Item1.X, pair.Item1.Y)));
            var dst = InputArray.Create(pointPairs.Select(pair => new Point2d(pair.Item2.X, pair.Item2.Y)));
            using var warpMat = Cv2.EstimateAffine2D(dst, src);
            // The Pix is passed to OpenCV as encoded BMP bytes and decoded back into a Mat.
            using var imageMat = Mat.FromImageData(image.SaveToMemory(ImageFormat.Bmp));
            using var transformedMat = new Mat();
            // Nearest interpolation keeps pixel values unblended, and areas not covered by the
            // source are filled white.
            Cv2.WarpAffine(imageMat, transformedMat, warpMat, outputSize, InterpolationFlags.Nearest,
                borderValue: Scalar.White);
            return Pix.LoadFromMemory(transformedMat.ToBytes());
        }

        public static Mat TransformMat(Mat image, IReadOnlyList<System.Tuple<PointF, PointF>> pointPairs)
        {
            var largestRightScalingFactor = pointPairs.Select(pair => pair.Item1.X / pair.Item2.X).Max();
            var largestDownScalingFactor = pointPairs.Select(pair => pair.Item1.Y / pair.Item2.Y).Max();
            var outputSize = new Size(image.Width * largestRightScalingFactor, image.Height * largestDownScalingFactor);
            var src = InputArray.Create(pointPairs.Select(pair => new Point2d(pair.Item1.X, pair.Item1.Y)));
            var dst = InputArray.Create(pointPairs.Select(pair => new Point2d(pair.Item2.X, pair.Item2.Y)));
            using var warpMat = Cv2.EstimateAffine2D(dst, src);
            // The returned Mat is not disposed here, so the caller owns it.
            var transformedMat = new Mat();
            Cv2.WarpAffine(image, transformedMat, warpMat, outputSize, InterpolationFlags.Nearest,
                borderValue: Scalar.White);
            return transformedMat;
        }
    }
}
