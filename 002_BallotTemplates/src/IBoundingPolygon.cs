/*
 * Contract for objects that expose an outline as an array of CrossCutting points.
 */
using Point = CrossCutting.PointF;

namespace BallotTemplates
{
    public interface IBoundingPolygon
    {
        Point[] BoundingPolygonPoints { get; }
    }
}
