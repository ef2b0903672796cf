/*
 * Checks the geometry helpers: an affine transformer built from three point pairs, a masker that
 * keeps the pixels inside a set of polygons and paints the rest, and that masker's
 * point-in-polygon test. Each test builds its own points and bitmaps, so no test depends on
 * another.
 */
using System;
using System.Drawing;
using CrossCutting;
using InterpreterLibrary.Models.Transform;
using InterpreterLibrary.Processing;
using Xunit;
using PointF = CrossCutting.PointF;

namespace Tests
{
    public class GeometryTests
    {
        [Fact]
        public void AffineTransformerMapsAFourthPointByTheRelationOfThreePairs()
        {
            // Rotation by 30 degrees, scale 2, shift (5, -3).
            var (cos, sin) = (2 * Math.Cos(Math.PI / 6), 2 * Math.Sin(Math.PI / 6));
            // Relate applies the matrix [cos −sin; sin cos] plus the shift. Because it is affine,
            // three pairs fix it, and the transformer must then reproduce it for any other point.
            // For example, with cos ≈ 1.732 and sin = 1, the point (120, 80) maps to about
            // (132.85, 255.56).
            PointF Relate(PointF p) => new PointF((float)(cos * p.X - sin * p.Y + 5), (float)(sin * p.X + cos * p.Y - 3));
            // The three points are not collinear, so they determine the affine map uniquely.
            var points = new[] { new PointF(10, 10), new PointF(200, 20), new PointF(40, 300) };
            var transformer = new AffineTransformer(Array.ConvertAll(points, p => Tuple.Create(p, Relate(p))));

            var mapped = transformer.TransformPoint(new PointF(120, 80));

            // The 0.01 tolerance absorbs the rounding from the float casts, and the message prints
            // the mapped point when the check fails.
            Assert.True(mapped.DistanceTo(Relate(new PointF(120, 80))) < 0.01, mapped.ToString());
        }

        [Fact]
        public void MultiPolygonMaskKeepsThePixelsInsideAndPaintsTheRest()
        {
            using var bitmap = new Bitmap(30, 30);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Black);
            }
            // The polygon is closed by repeating its first vertex.
            var square = new[] { new Point(20, 2), new Point(28, 2), new Point(28, 10), new Point(20, 10), new Point(20, 2) };
            // The centre of the L's bounding box, (9, 9), lies outside it.
            var ell = new[] { new Point(0, 0), new Point(6, 0), new Point(6, 14), new Point(19, 14), new Point(19, 19), new Point(0, 19), new Point(0, 0) };

            // The source bitmap is all black, so black in the result means the pixel was kept and
            // white means it was painted over.
            using var masked = new BitmapMasker(bitmap, Color.White).ApplyMultiPolygonMask(new[] { square, ell });

            // (24, 6) lies inside the square.
            Assert.Equal(Color.Black.ToArgb(), masked.GetPixel(24, 6).ToArgb());
            // (3, 9) lies in the L's upright bar and (12, 17) in its foot.
            Assert.Equal(Color.Black.ToArgb(), masked.GetPixel(3, 9).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), masked.GetPixel(12, 17).ToArgb());
            // (12, 6) lies within the L's bounding box but outside the L itself, so it must be
            // painted.
            Assert.Equal(Color.White.ToArgb(), masked.GetPixel(12, 6).ToArgb());
            // (25, 25) lies outside both polygons.
            Assert.Equal(Color.White.ToArgb(), masked.GetPixel(25, 25).ToArgb());

            // An arch open at the bottom: its box centre (14, 14) lies in the opening, and the
            // scan line through it crosses both arms.
            var arch = new[] { new Point(10, 28), new Point(0, 28), new Point(0, 0), new Point(28, 0), new Point(28, 28), new Point(18, 28), new Point(18, 10), new Point(10, 10), new Point(10, 28) };

            using var archMasked = new BitmapMasker(bitmap, Color.White).ApplyMultiPolygonMask(new[] { arch });

            // (5, 20) and (23, 20) lie in the left and right arms of the arch.
            Assert.Equal(Color.Black.ToArgb(), archMasked.GetPixel(5, 20).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), archMasked.GetPixel(23, 20).ToArgb());
            // (14, 20) lies in the opening between the arms (x 10 to 18, below y 10), and (14, 29)
            // lies below the arch altogether.
            Assert.Equal(Color.White.ToArgb(), archMasked.GetPixel(14, 20).ToArgb());
            Assert.Equal(Color.White.ToArgb(), archMasked.GetPixel(14, 29).ToArgb());
        }

        [Fact]
        public void IsInPolygonTellsInsideFromOutside()
        {
            // The vertices are not closed here, unlike the mask polygons above.
            var square = new[] { new Point(0, 0), new Point(10, 0), new Point(10, 10), new Point(0, 10) };

            Assert.True(BitmapMasker.IsInPolygon(square, new Point(5, 5)));
            Assert.False(BitmapMasker.IsInPolygon(square, new Point(15, 5)));
            // (5, -1) lies just above the top edge.
            Assert.False(BitmapMasker.IsInPolygon(square, new Point(5, -1)));
            // The crossing test is half-open in X: the left edge lies outside, the right edge inside.
            Assert.False(BitmapMasker.IsInPolygon(square, new Point(0, 5)));
            Assert.True(BitmapMasker.IsInPolygon(square, new Point(10, 5)));
        }
    }
}
