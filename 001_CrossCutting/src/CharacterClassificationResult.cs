/*
 * Pairs one recognized character with the classifier's confidence in it.
 */
namespace CrossCutting
{
    public class CharacterClassificationResult
    {
        public char Character { get; set; }

        public float Confidence { get; set; }
    }
}
