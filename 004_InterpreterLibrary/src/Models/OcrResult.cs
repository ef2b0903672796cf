namespace InterpreterLibrary.Models
{
    /// <summary>
    /// Text read by OCR and the engine's mean confidence for it.
    /// </summary>
    public class OcrResult
    {
        public string InterpretedText { get; set; }

        public float Confidence { get; set; }

        public override string ToString()
        {
            return InterpretedText;
        }
    }
}
