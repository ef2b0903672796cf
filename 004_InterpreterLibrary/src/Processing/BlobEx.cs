/*
 * Wraps an OpenCvSharp blob together with its outline polygon, which is stored closed so that the
 * last point repeats the first.
 */
using System.Collections.Generic;
using System.Linq;
using CrossCutting;
using OpenCvSharp;
using OpenCvSharp.Blob;

namespace InterpreterLibrary.Processing
{
    internal class BlobEx : CvBlob
    {
        public BlobEx(CvBlob source, IEnumerable<Point> polygon)
            : base(source)
        {
            // Copying into a new list means that closing the outline never changes the caller's
            // sequence.
            List<Point> points = new List<Point>(polygon);

            // ensure the polygon is closed
            if (points.First().X != points.Last().X || points.First().Y != points.Last().Y)
            {
                points.Add(points.First());
            }

            Polygon = points.ToArray();
        }

        public Point[] Polygon { get; }
    }
}
