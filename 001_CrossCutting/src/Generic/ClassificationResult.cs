/*
 * Pairs a classification result of any type with its confidence value.
 */
namespace CrossCutting.Generic
{
    public class ClassificationResult<TResultType>
    {
        public TResultType Result { get; set; }

        public float Confidence { get; set; }
    }
}
