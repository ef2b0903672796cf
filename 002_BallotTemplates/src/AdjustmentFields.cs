/*
 * Groups the adjustment fields of one page side, serialized as repeated adjustmentField elements
 * along with type, requiredNumber and strokeWidth attributes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BallotTemplates
{
    public class AdjustmentFields
    {
        /// <summary>
        /// Starts empty, so Items stays non-null when the XML has no adjustmentField elements.
        /// </summary>
        public AdjustmentFields()
        {
            Items = new List<AdjustmentField>();
        }

        [XmlElement("adjustmentField", Type = typeof(AdjustmentField))]
        public List<AdjustmentField> Items { get; set; }

        [XmlAttribute("type")]
        public AdjustmentMarkType Type { get; set; }

        [XmlAttribute("requiredNumber")]
        public int RequiredNumber { get; set; }

        [XmlAttribute("strokeWidth")]
        public int StrokeWidth { get; set; }
    }
}
