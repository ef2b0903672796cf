/*
 * An IInterpretations that carries only its list of classification results, with no image or
 * contour.
 */
using System.Collections.Generic;

namespace CrossCutting.Generic
{
    public class Space : IInterpretations
    {
        public IEnumerable<CharacterClassificationResult> Interpretations { get; set; }
    }
}
