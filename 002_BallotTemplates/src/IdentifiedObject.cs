/*
 * Adds a string id, serialized as the id attribute, whose setter raises a change notification.
 * Many template elements here derive from it.
 */
using System.Xml.Serialization;

namespace BallotTemplates
{
    [XmlType("IdentifiedObject", Namespace = "urn:scan-omr:template")]
    public abstract class IdentifiedObject : ObjectWithProperties
    {
        private string _id;

        [XmlAttribute("id")]
        public string Id
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChange(nameof(Id));
            }
        }
    }
}
