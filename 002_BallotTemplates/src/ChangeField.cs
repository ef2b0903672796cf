/*
 * Base for text fields tied to a candidate number and an optional GML polygon. Create maps a
 * ChangeFieldType to its concrete subclass. BoundingPolygonPoints replaces the contour-based
 * outline of TextField with points parsed from that polygon.
 */
using CrossCutting;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace BallotTemplates
{
    [XmlType("ChangeField", Namespace = "urn:scan-omr:template")]
    public abstract class ChangeField : TextField
    {
        [Browsable(false)]
        [XmlAttribute("candidateNumber")]
        public int CandidateNumber { get; set; }

        [XmlElement("gml:Polygon")]
        public string GmlPolygon { get; set; }

        /// <summary>
        /// Not serialized; each subclass constructor sets it.
        /// </summary>
        [XmlIgnore]
        public ChangeFieldType Type { get; set; }

        internal static ChangeField Create(ChangeFieldType type)
        {
            switch (type)
            {
                case ChangeFieldType.PersonVote:
                    return new PersonVoteField();

                case ChangeFieldType.Renumbering:
                    return new RenumberingField();

                case ChangeFieldType.Strikeout:
                    return new StrikeoutField();


                case ChangeFieldType.Affiliation:
                    return new AffiliationSelectorField();

                // None and any unlisted value end up here, so a ChangeFields left at the default
                // type cannot build fields.
                default:
                    throw new ArgumentException(nameof(type));
            }
        }

        [XmlIgnore]
        public override PointF[] BoundingPolygonPoints
        {
            get
            {
                // Loads the polygon text as its own document with no resolver, so external
                // references in it are not fetched.
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(GmlPolygon);
                // Reads the "coordinates" child as space-separated "x,y" pairs and keeps the first
                // and last comma part of each. For example, "3,4 5,6" yields (3, 4) and (5, 6).
                return (doc.DocumentElement?.SelectSingleNode("coordinates")?.InnerXml.Split(' ')).Select(pair => new { pair, parts = pair.Split(',') }).Select(p => new PointF(float.Parse(p.parts.First(), CultureInfo.InvariantCulture), float.Parse(p.parts.Last(), CultureInfo.InvariantCulture))).ToArray();
            }
        }
    }
}
