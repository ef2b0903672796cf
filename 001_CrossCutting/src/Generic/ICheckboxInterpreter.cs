/*
 * Interprets images as checkbox states, giving one result from Interpret or a sequence from
 * InterpretAll.
 */
using System.Collections.Generic;

namespace CrossCutting.Generic
{
    public interface ICheckboxInterpreter<in TImage>
    {
        ClassificationResult<CheckboxState> Interpret(TImage image);

        IEnumerable<ClassificationResult<CheckboxState>> InterpretAll(TImage image);
    }
}
