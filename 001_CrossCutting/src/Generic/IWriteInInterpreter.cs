/*
 * Turns an image and its dpi into a generic interpretation result.
 */
namespace CrossCutting.Generic
{
    public interface IWriteInInterpreter<TImage, TRect, TPoint>
    {
        InterpretationResult<TImage, TRect, TPoint> InterpretFull(TImage image, int dpi);
    }
}
