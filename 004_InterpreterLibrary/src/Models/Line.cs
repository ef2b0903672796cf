using CrossCutting;

namespace InterpreterLibrary.Models
{
    /// <summary>
    /// An endless straight line, held as a * x + b * y = c.
    /// </summary>
    public class Line
    {
        private readonly float _a, _b, _c;

        private Line(float a, float b, float c)
        {
            _a = a;
            _b = b;
            _c = c;
        }

        public static Line FromPoints(PointF first, PointF second)
        {
            var a = second.Y - first.Y;
            var b = first.X - second.X;
            return new Line(a, b, a * first.X + b * first.Y);
        }

        /// <summary>
        /// Where this line crosses the segment; null where they are parallel or the crossing lies
        /// beyond the segment's ends.
        /// </summary>
        public PointF? GetIntersectionWith(LineSegment segment)
        {
            var dx = segment.End.X - segment.Start.X;
            var dy = segment.End.Y - segment.Start.Y;
            var denominator = _a * dx + _b * dy;
            if (denominator == 0)
            {
                return null;
            }

            // The crossing is Start + t * (End - Start), with t between 0 and 1 on the segment.
            var t = (_c - _a * segment.Start.X - _b * segment.Start.Y) / denominator;
            if (t < 0 || t > 1)
            {
                return null;
            }

            return new PointF(segment.Start.X + t * dx, segment.Start.Y + t * dy);
        }
    }

    public class LineSegment
    {
        public LineSegment(PointF start, PointF end)
        {
            Start = start;
            End = end;
        }

        public PointF Start { get; }

        public PointF End { get; }
    }
}
