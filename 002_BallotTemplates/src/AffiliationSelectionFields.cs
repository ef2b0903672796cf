/*
 * Holds affiliation selectors read from repeated affiliationSelectionField elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BallotTemplates
{
    public class AffiliationSelectionFields
    {
        public AffiliationSelectionFields()
        {
            Items = new List<ChangeField>();
        }

        /// <summary>
        /// Each element becomes an AffiliationSelectorField, whose constructor sets Type to
        /// Affiliation, even though the list is typed as ChangeField.
        /// </summary>
        [XmlElement("affiliationSelectionField", Type = typeof(AffiliationSelectorField))]
        public List<ChangeField> Items { get; set; }
    }
}
