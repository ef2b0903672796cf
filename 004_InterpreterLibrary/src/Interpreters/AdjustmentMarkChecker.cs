/*
 * Loads a grayscale mask bitmap, embedded in the assembly, for one adjustment mark shape and tests
 * whether a candidate image looks like that shape. The constructor picks the resource from the
 * mark type and decodes it once. IsMatch then scales the mask to the candidate's size and scores
 * how much of their absolute difference is filled.
 */
using System.IO;
using System.Reflection;
using BallotTemplates;
using InterpreterLibrary.Processing;
using OpenCvSharp;

namespace InterpreterLibrary.Interpreters
{
    public class AdjustmentMarkChecker
    {
        public AdjustmentMarkType Type { get; }

        private readonly Mat _mask;

        public AdjustmentMarkChecker(AdjustmentMarkType type)
        {
            Type = type;
            var assembly = typeof(AdjustmentMarkChecker).Assembly;
            Stream maskStream;
            // Each listed mark type maps to its own embedded resource name. None or any other
            // value gets no stream.
            switch (type)
            {
                case AdjustmentMarkType.RightTack:
                    maskStream = assembly.GetManifestResourceStream(
                        "InterpreterLibrary.res.RightTack-mask.bmp");
                    break;
                case AdjustmentMarkType.UpsideDownL:
                    maskStream = assembly.GetManifestResourceStream(
                        "InterpreterLibrary.res.UpsideDownL-mask.bmp");
                    break;
                case AdjustmentMarkType.MirroredL:
                    maskStream = assembly.GetManifestResourceStream(
                        "InterpreterLibrary.res.MirroredL-mask.bmp");
                    break;
                case AdjustmentMarkType.DoubleT:
                    maskStream = assembly.GetManifestResourceStream(
                        "InterpreterLibrary.res.DoubleT-mask.bmp");
                    break;
                case AdjustmentMarkType.T:
                    maskStream = assembly.GetManifestResourceStream(
                        "InterpreterLibrary.res.T-mask.bmp");
                    break;
                default:
                    maskStream = null;
                    break;
            }
            // A type without a case, or a resource name that the assembly does not contain, leaves
            // the checker with no mask.
            if (maskStream == null)
            {
                _mask = null;
                return;
            }
            // The manifest stream is copied into a byte array because Mat.FromImageData decodes
            // from bytes, not from a stream.
            using (var ms = new MemoryStream())
            {
                maskStream.CopyTo(ms);
                _mask = Mat.FromImageData(ms.ToArray(), ImreadModes.Grayscale);
            }
        }

        public bool IsMatch(Mat image)
        {
            // Nearest interpolation keeps the mask's pixel values as they are when scaling,
            // instead of blending them at the edges.
            using var resized = _mask.Resize(new Size(image.Width, image.Height), 0, 0, InterpolationFlags.Nearest);
            using var subtracted = new Mat();
            Cv2.Absdiff(resized, image, subtracted);
            // The result is a match when GetFillPercentage of the per-pixel difference is 85 or
            // more.
            return subtracted.GetFillPercentage() >= 85;
        }

    }
}
