/*
 * An identified, bounded region serialized as AdjustmentField in the template XML namespace.
 */
using System.Xml.Serialization;

namespace BallotTemplates
{
    [XmlType("AdjustmentField", Namespace = "urn:scan-omr:template")]
    public class AdjustmentField : BoundObject
    {
    }
}
