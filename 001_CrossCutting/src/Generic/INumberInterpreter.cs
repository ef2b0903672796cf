/*
 * Reads integer values with confidences from an image, either whole or within a given area.
 */
namespace CrossCutting.Generic
{
    public interface INumberInterpreter<in TImage, in TRect>
    {
        (int Value, float Confidence) Interpret(TImage image);

        (int Value, float Confidence)[] Interpret(TImage image, TRect area);
    }
}
