/*
 * An identified write-in area made of two text fields, one for affiliation and one for name. Both
 * start empty and are serialized as public fields.
 */
using System.Xml.Serialization;

namespace BallotTemplates
{
    [XmlType("WriteInField", Namespace = "urn:scan-omr:template")]
    public class WriteInField : IdentifiedObject
    {
        [XmlElement("affiliationField", typeof(TextField))]
        public TextField AffiliationField = new TextField();

        [XmlElement("nameField", typeof(TextField))]
        public TextField NameField = new TextField();
    }
}
