/*
 * List of write-in fields read from repeated writeInField elements. The isContourVisible attribute
 * defaults to true when absent, and the list starts empty so it is never null after construction.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BallotTemplates
{
    [XmlType("WriteInFields", Namespace = "urn:scan-omr:template")]
    public class WriteInFields
    {
        public WriteInFields()
        {
            Items = new List<WriteInField>();
        }

        [XmlElement("writeInField", Type = typeof(WriteInField))]
        public List<WriteInField> Items { get; set; }

        [XmlAttribute("isContourVisible")]
        public bool IsContourVisible { get; set; } = true;
    }
}
