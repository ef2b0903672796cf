/*
 * Reads integer values with confidences from image bytes, either whole or within a Rectangle.
 */
using System.Drawing;

namespace CrossCutting
{
    public interface INumberInterpreter
    {
        (int, float) Interpret(byte[] imageBytes);

        (int, float)[] Interpret(byte[] imageBytes, Rectangle area);
    }
}
