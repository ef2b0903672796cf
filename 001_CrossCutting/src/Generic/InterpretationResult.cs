/*
 * Generic result that carries raw text, found rectangles and interpretation elements, with an
 * optional set of character blobs.
 */
using System.Collections.Generic;

namespace CrossCutting.Generic
{
    public class InterpretationResult<TImage, TRect, TPoint>    
    {
        public string RawText { get; set; }

        /// <summary>
        /// Get-only, so the rectangles passed to the constructor cannot be replaced afterwards.
        /// </summary>
        public IEnumerable<TRect> FoundRectangles { get; }

        public IEnumerable<IInterpretations> Interpretations { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays null until a caller assigns it.
        /// </summary>
        public IEnumerable<ImageElementInterpretations<TPoint, TImage>> CharacterBlobs { get; set; }

        
        public InterpretationResult(string rawText, IEnumerable<TRect> foundRectangles, IEnumerable<IInterpretations> interpretations)
        {
            FoundRectangles = foundRectangles;
            RawText = rawText;
            Interpretations = interpretations;
        }
    }
}
