/*
 * The inside page adds text fields, renumbering, strikeout, person vote and affiliation groups,
 * and a blank region to the shared page content. The renumbering and strikeout groups are pinned
 * to their own ChangeFieldType. That matters because ChangeFields.Items builds its fields from its
 * Type, and ChangeField.Create throws for None.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace BallotTemplates
{
    public class BallotTemplatePageInside : BallotTemplatePageAbstract
    {
        /// <summary>
        /// Pre-typed, so Items on these defaults builds the right subclass even if no XML assigns a
        /// group.
        /// </summary>
        private ChangeFields _renumberingFields = new ChangeFields { Type = ChangeFieldType.Renumbering };
        private ChangeFields _strikeoutFields = new ChangeFields { Type = ChangeFieldType.Strikeout };

        public BallotTemplatePageInside()
        {
            TextFields = new List<TextField>();
        }

        [XmlAttribute("typeId")]
        public string TypeId { get; set; }

        /// <summary>
        /// Get-only; XmlSerializer appends textField elements into this existing list instead of
        /// replacing it.
        /// </summary>
        [XmlElement("textField", Type = typeof(TextField))]
        public List<TextField> TextFields { get; }

        [XmlElement("renumberingFields", Type = typeof(ChangeFields))]
        public ChangeFields RenumberingFields
        {
            get => _renumberingFields;
            set
            {
                // Overwrites whatever Type the assigned group carries, whether it came from XML or
                // a caller. This group therefore always builds RenumberingField objects.
                value.Type = ChangeFieldType.Renumbering;
                _renumberingFields = value;
            }
        }

        [XmlElement("strikeoutFields", Type = typeof(ChangeFields))]
        public ChangeFields StrikeoutFields
        {
            get => _strikeoutFields;
            set
            {
                // Same rule as RenumberingFields: this group always builds StrikeoutField objects.
                value.Type = ChangeFieldType.Strikeout;
                _strikeoutFields = value;
            }
        }

        [XmlElement("personVoteFields", Type = typeof(PersonVoteFields))]
        public PersonVoteFields PersonVoteFields { get; set; } = new PersonVoteFields();

        /// <summary>
        /// The default region is named "BlankRegion". It is hidden from property grids but still
        /// serialized as blankRegion.
        /// </summary>
        [Browsable(false)]
        [XmlElement("blankRegion")]
        public BlankRegion BlankRegion { get; set; } = new BlankRegion { Id = "BlankRegion" };

        [XmlElement("affiliationSelectionFields", Type = typeof(AffiliationSelectionFields))]
        public AffiliationSelectionFields AffiliationSelectionFields { get; set; } = new AffiliationSelectionFields();
    }
}
