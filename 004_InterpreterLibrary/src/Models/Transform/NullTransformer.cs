using CrossCutting;

namespace InterpreterLibrary.Models.Transform
{
    /// <summary>
    /// Null transformer (NullObject pattern). Does nothing.
    /// </summary>
    internal class NullTransformer : IPointTransformer
    {
        public PointF TransformPoint(PointF point)
        {
            return point;
        }
    }
}
