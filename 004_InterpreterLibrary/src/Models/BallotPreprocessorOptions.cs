/*
 * Settings for ballot preprocessing: deskew state, pixel noise reduction, a minimum type
 * confidence defaulting to 0.6, and first-template fallback.
 */
namespace InterpreterLibrary.Models
{
    public class BallotPreprocessorOptions
    {
        public bool AreDeskewed { get; set; }

        public bool PixelNoiseReduction { get; set; }

        public float MinimumTypeIdConfidence { get; set; } = 0.6f;

        public bool FallbackToFirstTemplateIfPossible { get; set; }
    }
}
