/*
 * Turns a model's raw output scores into probabilities that sum to one, using softmax.
 */
using System;
using System.Linq;

namespace CognitiveToolkit
{
    internal static class HelperFunctions
    {
        public static float[] SoftMax(float[] values)
        {
            var denom = values.Select(v => Math.Exp(v)).Sum();
            // For example, scores {0, ln 3} give {0.25, 0.75}; an empty array gives an empty
            // result.
            return values.Select(v => (float) (Math.Exp(v)/denom)).ToArray();
        }
    }
}
