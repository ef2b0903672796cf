/*
 * Content shared by both page sides: the source image path, adjustment fields and write-in fields.
 * Only SourcePath raises a change notification. Both field groups start as empty containers, so a
 * page whose XML lacks those elements still has non-null groups.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace BallotTemplates
{
    public abstract class BallotTemplatePageAbstract : ObjectWithProperties
    {
        private string _sourcePath;

        /// <summary>
        /// Excluded from XML and from property grids.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public string FileName { get; set; }

        [XmlElement("sourcePath")]
        [Description("The image that this template is based off")]
        public string SourcePath
        {
            get => _sourcePath;
            set
            {
                _sourcePath = value;
                OnPropertyChange(nameof(SourcePath));
            }
        }
        [XmlElement("adjustmentFields", Type = typeof(AdjustmentFields))]
        public AdjustmentFields AdjustmentFields { get; set; } = new AdjustmentFields();

        [XmlElement("writeInFields", Type = typeof(WriteInFields))]
        public WriteInFields WriteInFields { get; set; } = new WriteInFields();
    }
}
