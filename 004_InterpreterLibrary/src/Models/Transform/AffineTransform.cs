using CrossCutting;
using System;
using System.Collections.Generic;

namespace InterpreterLibrary.Models.Transform
{
    /// <summary>
    /// Holds routines for transforming images and points.
    /// </summary>
    public static class AffineTransform
    {
        /// <summary>
        /// Similarity transform: translation (tx, ty) plus scale times cosine (sct) and scale times
        /// sine (sst) of the rotation.
        /// </summary>
        public class Registration
        {
            public float tx { get; internal set; }
            public float ty { get; internal set; }
            public float sct { get; internal set; }
            public float sst { get; internal set; }

            private double getScaling()
            {
                // Scale is the length of (sct, sst); for sct 0.6 and sst 0.8 it is 1.
                return Math.Sqrt(Math.Pow(sct, 2) + Math.Pow(sst, 2));
            }

            private float getRotation()
            {
                // 57.2957795 converts radians to degrees; Acos only yields 0 to 180, so the sign
                // of the rotation is lost.
                return (float)(57.2957795 * Math.Acos(sct / getScaling()));
            }

            public override string ToString()
            {
                return string.Format("{0},{1},{2},{3}", tx, ty, getScaling(), getRotation());
            }
        }

        /// <summary>
        /// This routine sets up the coefficients of the function that is used
        /// to drive the interpolation.
        /// </summary>
        /// <param name="pointPairs">Pairs of input and output points.</param>
        /// <returns>Returns the registration that transforms the input points to the output points.</returns>
        /// http://svn.fmrib.ox.ac.uk/fsl/trunk/mist/register_LSF.c
        public static Registration SetupTransformation(IEnumerable<Tuple<PointF, PointF>> pointPairs)
        {
            // Accumulates the sums for the closed-form least-squares fit mapping each Item1 point
            // onto its Item2 point.
            var size = 0;
            float xa = 0.0f, ya = 0.0f, xb = 0.0f, yb = 0.0f, ab = 0.0f, ba = 0.0f, aa = 0.0f;
            float denom;
            foreach (var pair in pointPairs)
            {
                xa += pair.Item1.X;
                ya += pair.Item1.Y;

                xb += pair.Item2.X;
                yb += pair.Item2.Y;

                // ab and ba are the dot and cross products of each pair, which fix the cosine and
                // sine parts of the fit.
                ab += (pair.Item1.X * pair.Item2.X) + (pair.Item1.Y * pair.Item2.Y);
                ba += (pair.Item1.X * pair.Item2.Y) - (pair.Item1.Y * pair.Item2.X);
                aa += (float)(Math.Pow(pair.Item1.X, 2) + Math.Pow(pair.Item1.Y, 2));

                size++;
            }
            // The denominator is zero with no pairs, or when all Item1 points coincide; the
            // coefficients then come out as NaN or infinity.
            denom = (float)((size * aa) - Math.Pow(xa, 2) - Math.Pow(ya, 2));

            return new Registration
            {
                tx = ((aa * xb) - (xa * ab) + (ya * ba)) / denom,
                ty = ((aa * yb) - (ya * ab) - (xa * ba)) / denom,
                sct = ((-xa * xb) - (ya * yb) + (size * ab)) / denom,
                sst = ((ya * xb) - (xa * yb) + (size * ba)) / denom
        };
        }

        public static IEnumerable<PointF> Transform(List<PointF> A, Registration r)
        {
            var B = new List<PointF>();

            foreach (var p in A)
            {
                // Rotate and scale by (sct, sst), then translate by (tx, ty).
                var point = new PointF(r.tx + p.X * r.sct - p.Y * r.sst, r.ty + p.Y * r.sct + p.X * r.sst);
                B.Add(point);
            }
            return B;
        }

        public static PointF Transform(PointF A, Registration r)
        {
            return new PointF(r.tx + A.X * r.sct - A.Y * r.sst, r.ty + A.Y * r.sct + A.X * r.sst);
        }
        
        /// <summary>
        /// Apply the transform to a point from the other image.
        /// </summary>
        /// <param name="A"></param>
        /// <param name="r"></param>
        /// <returns></returns>
        public static PointF Transform(System.Drawing.PointF A, Registration r)
        {
            return new PointF(r.tx + A.X * r.sct - A.Y * r.sst, r.ty + A.Y * r.sct + A.X * r.sst);
        }

        /// <summary>
        /// Routine to return the differences between a set of vectors
        /// that have been transformed and a set of vectors in another space.
        /// </summary>
        /// <param name="A">´Points set 1.</param>
        /// <param name="B">Points set 2.</param>
        /// <returns></returns>
        public static double E(IList<PointF> A, IList<PointF> B)
        {
            // Sums the Euclidean distances of paired points; B needs at least as many points as A.
            var size = A.Count;
            var e = 0.0;
            for (var i = 0; i < size; i++)
            {
                e += Math.Sqrt(Math.Pow(A[i].X - B[i].X, 2) + Math.Pow(A[i].Y - B[i].Y, 2));
            }
            return e;
        }
    }

    /// <summary>
    /// Provides for affine transformation of image and points.
    /// </summary>
    public class AffineTransformer : IPointTransformer
    {
        private readonly AffineTransform.Registration _registration;

        public AffineTransformer(IEnumerable<Tuple<PointF, PointF>> pointPairs)
        {
            _registration = AffineTransform.SetupTransformation(pointPairs);
        }

        public PointF TransformPoint(PointF point)
        {
            return AffineTransform.Transform(point, _registration);
        }
    }
}
