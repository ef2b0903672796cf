/*
 * Ties an image element's contour polygon and image to its character classification results, so it
 * can stand wherever IInterpretations is expected.
 */
using System.Collections.Generic;

namespace CrossCutting.Generic
{
    public class ImageElementInterpretations<TPoint, TImage> : IInterpretations
    {
        public IEnumerable<TPoint> ContourPolygon { get; set; }

        public TImage Image;

        public IEnumerable<CharacterClassificationResult> Interpretations { get; set; }
    }
}
