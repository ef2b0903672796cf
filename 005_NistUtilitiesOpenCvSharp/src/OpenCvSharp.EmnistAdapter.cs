/*
 * Crops the source image to its ink, centres that crop on a white square canvas two pixels wider
 * than the crop's longer side on each side, softens it with a Gaussian blur and resizes it to
 * 28×28.
 */
using System;
using OpenCvSharp;

namespace NistUtilities.OpenCvSharp
{
    public class EmnistAdapter : NistAdapter
    {
        public EmnistAdapter(Mat sourceBitmap) : base(sourceBitmap)
        {
        }

        public override Mat To28X28()
        {
            Mat regionOfInterest = FindRegionOfInterest();
            Mat boundingBox = PadAndSquareBitmap(regionOfInterest, 2);
            Mat gaussianBlurred = new Mat();
            // A default kernel size lets the sigma of 1 decide how large the blur kernel is.
            Cv2.GaussianBlur(boundingBox, gaussianBlurred, default(Size), 1, 0, BorderTypes.Reflect101);

            Mat scaledGrayscale = new Mat();
            Cv2.Resize(gaussianBlurred, scaledGrayscale, new Size(28, 28), 0, 0, InterpolationFlags.Linear);
            return scaledGrayscale;
        }

        private static Mat PadAndSquareBitmap(Mat bitmap, int padding)
        {
            // For example, a 30×10 crop with padding 2 gives a 34×34 canvas and a start point of
            // (2, 12).
            int size = Math.Max(bitmap.Width, bitmap.Height) + (2 * padding);
            Mat result = new Mat(size, size, bitmap.Type(), Scalar.White);
            Point startPoint = new Point((result.Width / 2) - (bitmap.Width / 2), (result.Height / 2) - (bitmap.Height / 2));
            Rect insertionBB = new Rect(startPoint, bitmap.Size());
            Rect selectionBB = new Rect(0, 0, bitmap.Width, bitmap.Height);
            bitmap.SubMat(selectionBB).CopyTo(result.SubMat(insertionBB));
            return result;
        }

    }
}
