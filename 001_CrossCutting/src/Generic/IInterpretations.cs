/*
 * Common contract for any element that exposes a sequence of character classification results.
 */
using System.Collections.Generic;

namespace CrossCutting.Generic
{
    public interface IInterpretations
    {
        IEnumerable<CharacterClassificationResult> Interpretations { get; set; }
    }
}
