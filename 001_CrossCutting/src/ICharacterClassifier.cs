/*
 * Classifies character data passed as a float array, returning one result from Classify or several
 * from ClassifyEx.
 */
using System.Collections.Generic;

namespace CrossCutting
{
    public interface ICharacterClassifier
    {
        CharacterClassificationResult Classify(float[] graytone28X28Data);

        IEnumerable<CharacterClassificationResult> ClassifyEx(float[] graytone28X28Data);
    }
}
