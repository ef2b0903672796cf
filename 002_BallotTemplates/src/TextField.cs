/*
 * A bounded field with pattern, value and recognition-flag attributes, plus an optional contour
 * string describing its outline. BoundingPolygonPoints turns the contour into points, and
 * ChangeField overrides it to read a GML polygon instead.
 */
using CrossCutting;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Point = CrossCutting.PointF;

namespace BallotTemplates
{
    public class TextField : BoundObject, IBoundingPolygon
    {
        public TextField()
        {
            // Matches DefaultValue(false), so XmlSerializer omits isRecognitionField when it is
            // false.
            IsRecognitionField = false;
        }

        [Browsable(false)]
        [XmlAttribute("pattern")]
        public string Pattern { get; set; }

        [Browsable(false)]
        [XmlAttribute("value")]
        public string Value { get; set; }

        [Browsable(false)]
        [XmlAttribute("isRecognitionField")]
        [DefaultValue(false)]
        public bool IsRecognitionField { get; set; }

        [XmlElement("contour")]
        public string Contour { get; set; }

        [XmlIgnore]
        public virtual Point[] BoundingPolygonPoints
        {
            get
            {
                // A null or empty contour gives an empty array rather than an exception.
                if (string.IsNullOrEmpty(Contour))
                {
                    return new Point[0];
                }

                // The contour is space-separated "x,y" pairs parsed in invariant culture, using
                // the first and last comma part of each. For example, "1,2 3,4" yields (1, 2) and
                // (3, 4).
                return Contour?.Split(' ').Select(pair => new { pair, parts = pair.Split(',') }).Select(p => new Point(float.Parse(p.parts.First(), CultureInfo.InvariantCulture), float.Parse(p.parts.Last(), CultureInfo.InvariantCulture))).ToArray();
            }
        }
    }
}
