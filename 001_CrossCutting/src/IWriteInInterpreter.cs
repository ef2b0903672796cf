/*
 * Interprets a Bitmap into an InterpretationResult.
 */
using CrossCutting;
using System.Drawing;

namespace CrossCutting
{
    public interface IWriteInInterpreter
    {
        InterpretationResult Interpret(Bitmap bitmap);
    }
}
