/*
 * An axis-aligned box defined by its top-left and bottom-right points; the other two corners are
 * derived from them. In XML each stored point is an "x, y" attribute in invariant culture.
 * XmlTopLeft and XmlBottomRight convert through the point setters, so loading raises the same
 * change notifications as editing.
 */
using CrossCutting;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;

namespace BallotTemplates
{
    [XmlType("BoundObject", Namespace = "urn:scan-omr:template")]
    public abstract class BoundObject : IdentifiedObject
    {
        private PointF _bottomRight = new PointF(0, 0);
        private PointF _topLeft = new PointF(0, 0);

        [XmlIgnore]
        public PointF TopLeft
        {
            get => _topLeft;
            set
            {
                _topLeft = value;
                OnPropertyChange(nameof(TopLeft));
            }
        }

        [XmlIgnore]
        public PointF TopRight => GetTopRight();

        [XmlIgnore]
        public PointF BottomRight
        {
            get => _bottomRight;
            set
            {
                _bottomRight = value;
                OnPropertyChange(nameof(BottomRight));
            }
        }

        [XmlIgnore]
        public PointF BottomLeft => GetBottomLeft();

        [Browsable(false)]
        [XmlAttribute("topLeft")]
        public string XmlTopLeft
        {
            // Example: TopLeft (12.5, 3) is written as "12.5, 3". The space after the comma is
            // accepted on read because float.Parse allows leading white space.
            get => $"{TopLeft.X.ToString(CultureInfo.InvariantCulture)}, {TopLeft.Y.ToString(CultureInfo.InvariantCulture)}";
            set
            {
                // Only the first two comma parts are read. Fewer than two parts throws
                // IndexOutOfRangeException, and a non-number throws FormatException.
                var parts = value.Split(',');
                TopLeft = new PointF(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
            }
        }

        [Browsable(false)]
        [XmlAttribute("bottomRight")]
        public string XmlBottomRight
        {
            get => $"{BottomRight.X.ToString(CultureInfo.InvariantCulture)}, {BottomRight.Y.ToString(CultureInfo.InvariantCulture)}";
            set
            {
                // Same format and parsing rules as XmlTopLeft.
                var parts = value.Split(',');
                BottomRight = new PointF(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Overridable. By default it takes X from the right edge and Y from the top: TopLeft (10,
        /// 20) with BottomRight (50, 80) gives (50, 20).
        /// </summary>
        protected virtual PointF GetTopRight() => new PointF(_bottomRight.X, _topLeft.Y);

        /// <summary>
        /// Default is the left X and bottom Y: with the same corners it gives (10, 80).
        /// </summary>
        protected virtual PointF GetBottomLeft() => new PointF(_topLeft.X, _bottomRight.Y);
    }
}
