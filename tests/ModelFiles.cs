using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NistUtilities.OpenCvSharp;
using OpenCvSharp;

namespace Tests
{
    /// <summary>
    /// Writes dense models in the CNTK stand-in's text format, and draws the glyphs they learn from.
    /// </summary>
    internal static class ModelFiles
    {
        public static string Write(float[] biases, float[][] weights)
        {
            var path = Path.GetTempFileName();
            var lines = new[] { $"{weights[0].Length} {biases.Length}" }
                .Concat(biases.Select((b, k) => string.Join(" ", new[] { b }.Concat(weights[k]).Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Output k is (s·x − |s|²/2) / 255² for sample s = samples[k], so the sample nearest to the
        /// input scores highest.
        /// </summary>
        public static string NearestSample(IReadOnlyList<float[]> samples)
        {
            const float scale = 255f * 255f;
            return Write(samples.Select(s => -s.Sum(v => v * v) / 2 / scale).ToArray(),
                samples.Select(s => s.Select(v => v / scale).ToArray()).ToArray());
        }

        /// <summary>
        /// A 29-character model whose weights for A to Z are those letters' own samples, drawn as
        /// the tests draw handwriting; Æ, Ø and Å get empty samples.
        /// </summary>
        public static string Letters()
        {
            return NearestSample(Enumerable.Range(0, 29)
                .Select(k => k < 26
                    ? new EmnistAdapter(Text(((char)('A' + k)).ToString(), 60, 60, new Point(10, 45))).To28X28Floats()
                    : new float[784])
                .ToArray());
        }

        /// <summary>
        /// A model of the ten digits, drawn as the tests draw them.
        /// </summary>
        public static string Digits()
        {
            return NearestSample(Enumerable.Range(0, 10)
                .Select(d => new MnistAdapter(Text(d.ToString(), 40, 50, new Point(5, 40))).To28X28Floats()).ToArray());
        }

        /// <summary>
        /// Black text on a white 8-bit page.
        /// </summary>
        public static Mat Text(string text, int width, int height, Point origin, double scale = 1.5, int thickness = 3)
        {
            var image = new Mat(height, width, MatType.CV_8UC1, Scalar.White);
            Cv2.PutText(image, text, origin, HersheyFonts.HersheySimplex, scale, Scalar.Black, thickness);
            return image;
        }
    }
}
