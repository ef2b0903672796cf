/*
 * Root of a ballot template document: page-wide attributes plus the inside and outside page
 * layouts, read and written as one XML tree under the template namespace. Load reads a file and
 * LoadXml reads a string. Both reject a template whose version is above MaxVersion with
 * TemplateVersionException, and both record the source in FileName. Save later writes back to
 * FileName. Inside and Outside raise change notifications when replaced; the plain attribute
 * properties do not.
 */
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace BallotTemplates
{
    [XmlType("BallotTemplate", Namespace = "urn:scan-omr:template")]
    [XmlRoot("template", Namespace = "urn:scan-omr:template")]
    public class BallotTemplate : IdentifiedObject
    {
        private const string MaxVersion = "0.8.0.0";
        private BallotTemplatePageInside _inside = new BallotTemplatePageInside();
        private BallotTemplatePageOutside _outside = new BallotTemplatePageOutside();

        /// <summary>
        /// These defaults are set before deserialization fills the object, so XML without version
        /// or scanThreshold attributes keeps MaxVersion and 120.
        /// </summary>
        public BallotTemplate()
        {
            Version = MaxVersion;
            ScanThreshold = 120;
            Id = "SomeBallot";
        }

        [XmlAttribute("electionLevel")]
        public string ElectionLevel { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlAttribute("DPI")]
        public int DPI { get; set; }

        [XmlAttribute("typeId")]
        public string TypeId { get; set; }

        [XmlAttribute("physicalWidthMm")]
        public float PhysicalWidthMm { get; set; }

        [XmlAttribute("physicalHeightMm")]
        public float PhysicalHeightMm { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public string FileName { get; set; }

        [XmlElement("inside")]
        [Description("The inside template")]
        public BallotTemplatePageInside Inside
        {
            get => _inside;
            set
            {
                _inside = value;
                OnPropertyChange(nameof(Inside));
            }
        }

        [XmlElement("outside")]
        [Description("The outside template")]
        public BallotTemplatePageOutside Outside
        {
            get => _outside;
            set
            {
                _outside = value;
                OnPropertyChange(nameof(Outside));
            }
        }

        /// <summary>
        /// Serializes anew on each read, so the text reflects the property values at that moment.
        /// </summary>
        public string Xml
        {
            get
            {
                using (var sw = new StringWriter())
                {
                    var serializer = new XmlSerializer(typeof(BallotTemplate));
                    serializer.Serialize(sw, this);
                    return sw.ToString();
                }
            }
        }

        [XmlAttribute("scanThreshold")]
        public int ScanThreshold { get; set; }

        /// <summary>
        /// Overwrites any existing file at FileName. After LoadXml, FileName is empty, so a path
        /// must be assigned before calling this.
        /// </summary>
        public void Save()
        {
            using (var sw = File.Create(FileName))
            {
                var serializer = new XmlSerializer(typeof(BallotTemplate));
                serializer.Serialize(sw, this);
            }
        }

        /// <summary>
        /// Sets FileName only after the version check passes, so a rejected template never reaches
        /// the caller.
        /// </summary>
        public static BallotTemplate Load(string fileName)
        {
            using (var inStream = File.OpenRead(fileName))
            {
                var serializer = new XmlSerializer(typeof(BallotTemplate));
                var obj = serializer.Deserialize(inStream) as BallotTemplate;

                // A missing version attribute keeps the constructor default and passes. A string
                // System.Version cannot parse throws from its constructor instead of producing
                // TemplateVersionException.
                if (new System.Version(obj.Version) > new System.Version(MaxVersion))
                {
                    throw new TemplateVersionException(obj.Version, MaxVersion);
                }

                obj.FileName = fileName;

                return obj;
            }
        }

        public static BallotTemplate LoadXml(string xml)
        {
            using (var stream = new StringReader(xml))
            {
                var serializer = new XmlSerializer(typeof(BallotTemplate));
                var obj = serializer.Deserialize(stream) as BallotTemplate;

                // Same check as Load, but a null result or null version also counts as
                // incompatible. In that case the message shows an empty template version.
                if (obj?.Version == null || new System.Version(obj.Version) > new System.Version(MaxVersion))
                {
                    throw new TemplateVersionException(obj?.Version, MaxVersion);
                }

                // No file backs this instance, so FileName is blank rather than a path.
                obj.FileName = "";

                return obj;
            }
        }
    }
}
