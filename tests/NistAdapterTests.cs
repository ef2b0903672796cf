using System.Linq;
using NistUtilities.OpenCvSharp;
using OpenCvSharp;
using Xunit;

namespace Tests
{
    [Trait("Native", "OpenCV")]
    public class NistAdapterTests
    {
        // A white 80x60 page with a dark bar off to its lower right.
        private static Mat Glyph()
        {
            var image = new Mat(60, 80, MatType.CV_8UC1, Scalar.White);
            Cv2.Rectangle(image, new Rect(50, 30, 10, 20), Scalar.Black, -1);
            return image;
        }

        private static Point2d InkCentre(Mat image)
        {
            var inverted = new Mat();
            Cv2.BitwiseNot(image, inverted);
            var moments = Cv2.Moments(inverted);
            return new Point2d(moments.M10 / moments.M00, moments.M01 / moments.M00);
        }

        [Fact]
        public void BothAdaptersCentreTheInkOnA28By28Sample()
        {
            foreach (var adapter in new NistAdapter[] { new EmnistAdapter(Glyph()), new MnistAdapter(Glyph()) })
            {
                var sample = adapter.To28X28();

                Assert.Equal(new Size(28, 28), sample.Size());
                var centre = InkCentre(sample);
                Assert.InRange(centre.X, 12.5, 14.5);
                Assert.InRange(centre.Y, 12.5, 14.5);
            }
        }

        [Fact]
        public void MnistAdapterFitsAFlatDashAndInkMassedToOneSide()
        {
            // A dash 60 wide and 2 tall, whose short side scales to under a pixel.
            var dash = new Mat(60, 80, MatType.CV_8UC1, Scalar.White);
            Cv2.Rectangle(dash, new Rect(10, 30, 60, 2), Scalar.Black, -1);
            // A thick stem under a one-pixel bar that alone reaches right: the ink's right end
            // lies in its top row, and its mass lies far left.
            var gamma = new Mat(60, 80, MatType.CV_8UC1, Scalar.White);
            Cv2.Rectangle(gamma, new Rect(10, 10, 6, 40), Scalar.Black, -1);
            Cv2.Line(gamma, new Point(10, 10), new Point(49, 10), Scalar.Black, 1);

            Rect InkBounds(Mat sample)
            {
                var inverted = new Mat();
                Cv2.BitwiseNot(sample, inverted);
                return Cv2.BoundingRect(inverted);
            }

            Assert.Equal(new Rect(4, 14, 20, 1), InkBounds(new MnistAdapter(dash).To28X28()));
            Assert.Equal(new Rect(8, 6, 20, 20), InkBounds(new MnistAdapter(gamma).To28X28()));
        }

        [Fact]
        public void FloatsAreColumnMajorWithInkHighAndPaperZero()
        {
            var adapter = new MnistAdapter(Glyph());
            var sample = adapter.To28X28();
            var floats = adapter.To28X28Floats();

            Assert.Equal(784, floats.Length);
            Assert.Equal(0f, floats[0]);
            Assert.Equal(255f, floats.Max());
            // Column-major: value x * 28 + y is pixel (x, y).
            Assert.Equal(255 - sample.At<byte>(14, 12), floats[12 * 28 + 14]);
            Assert.Equal(255 - sample.At<byte>(5, 14), floats[14 * 28 + 5]);
        }
    }
}
