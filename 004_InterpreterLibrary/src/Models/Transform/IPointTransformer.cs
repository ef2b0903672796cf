/*
 * Contract for mapping one PointF to another, with PointF taken from CrossCutting.
 */
using CrossCutting;

namespace InterpreterLibrary.Models.Transform
{
  public interface IPointTransformer
  {
    PointF TransformPoint(PointF point);
  }
}
