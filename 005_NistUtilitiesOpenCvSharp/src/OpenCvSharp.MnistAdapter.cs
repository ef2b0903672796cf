using System;
using System.Collections.Generic;
using OpenCvSharp;

namespace NistUtilities.OpenCvSharp
{
    public class MnistAdapter : NistAdapter
    {
        public MnistAdapter(Mat bitmap) : base(bitmap)
        {
        }

        /// <summary>
        /// Fits the ink into a 20×20 box, then positions it so that its centre of mass lands on
        /// pixel 14 of a white 28×28 canvas.
        /// </summary>
        public override Mat To28X28()
        {
            Mat regionOfInterest = FindRegionOfInterest();
            // The longer side is scaled to 20. For example, a 40×10 region gives a factor of 0.5
            // and a size of 20×5; a side never scales below one pixel.
            float factor = regionOfInterest.Width > regionOfInterest.Height ? 20.0f / regionOfInterest.Width : 20.0f / regionOfInterest.Height;
            Size scaledSize = new Size(Math.Max(1, (int)(regionOfInterest.Width * factor)), Math.Max(1, (int)(regionOfInterest.Height * factor)));
            Mat scaledBitmap = new Mat();
            // Details: Taking the whole region of interest and fit it into a 20x20 pixel 
            // box whilst keeping the aspect ratio of the ROI
            Cv2.Resize(regionOfInterest, scaledBitmap, scaledSize, 0, 0, InterpolationFlags.Area);
            // Fitting and centering is based on the center of mass of pixel intensity. 
            // This causes the numbers to be better centered
            Point2f centerOfMass = FindCenterOfMass(scaledBitmap);
            // A region with no non-white pixels gives NaN from the centre-of-mass division by
            // zero. The geometric centre is used instead.
            if (float.IsNaN(centerOfMass.X) || float.IsNaN(centerOfMass.Y))
            {
                centerOfMass = new Point2f(scaledSize.Width / 2.0f, scaledSize.Height / 2.0f);
            }
            // Moves the image so its centre of mass sits at 14, as far as the canvas allows. For
            // example, a centre-of-mass x of 10 gives a left offset of 4.
            int newLeft = Math.Max(0, Math.Min(28 - scaledBitmap.Width, (int)(14.0f - centerOfMass.X)));
            int newTop = Math.Max(0, Math.Min(28 - scaledBitmap.Height, (int)(14.0f - centerOfMass.Y)));
            Rect fitBB = new Rect(newLeft, newTop, scaledBitmap.Width, scaledBitmap.Height);
            // The canvas copies the source type, so the white fill and the later 8-bit reads
            // assume a single-channel byte image.
            Mat result = new Mat(28, 28, Bitmap.Type(), Scalar.White);
            scaledBitmap.CopyTo(result.SubMat(fitBB));
            return result;
        }

        private static (int, int) GetBestShift(Mat img)
        {
            Point2f centerOfMass = FindCenterOfMass(img);
            if (float.IsNaN(centerOfMass.X) || float.IsNaN(centerOfMass.Y))
            {
                return (0, 0);
            }

            int shiftX = (int)Math.Round(img.Width / 2.0 - centerOfMass.X);
            int shiftY = (int)Math.Round(img.Height / 2.0 - centerOfMass.Y);
            return (shiftX, shiftY);
        }

        private static Mat Shift(Mat img, int sx, int sy)
        {
            Mat mat = new Mat(img.Size(), img.Type());
            Rect boundingBox = img.BoundingRect();
            Rect moveToBox = new Rect(new Point(boundingBox.X + sx, boundingBox.Y + sy), img.Size());
            img.SubMat(boundingBox).CopyTo(mat.SubMat(moveToBox));
            return mat;
        }
    }
}
