/*
 * Describes a regular grid of change fields by origin, cell size, row and column counts and
 * spacing, and builds the field objects on the first read of Items. Fields are numbered down each
 * column. The first Skip fields are dropped and at most MaxNumberOfEntries are kept. The result is
 * cached, so layout changes after the first read do not affect Items. Type picks the ChangeField
 * subclass and must not be None when Items is first read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace BallotTemplates
{
    public class ChangeFields
    {
        /// <summary>
        /// Cache for Items; null until the first read.
        /// </summary>
        private IReadOnlyList<ChangeField> _items;
        /// <summary>
        /// A public field without XmlIgnore, so XmlSerializer also writes it as a Type element.
        /// BallotTemplatePageInside overwrites it on assignment.
        /// </summary>
        public ChangeFieldType Type;

        public ChangeFields()
        {
        }

        /// <summary>
        /// Private, so it reaches XML only through XmlOrigin.
        /// </summary>
        private PointF Origin { get; set; } = new PointF(0, 0);

        [Browsable(false)]
        [XmlAttribute("origin")]
        public string XmlOrigin
        {
            get
            {
                // Written with "." as the decimal separator, so (10.5, 20) becomes "10.5,20",
                // which the invariant parse in the setter reads back.
                return $"{Origin.X.ToString(new NumberFormatInfo{NumberDecimalSeparator = "."})},{Origin.Y.ToString(new NumberFormatInfo{NumberDecimalSeparator = "."})}";
            }
            set
            {
                var e = value.Split(',');
                Origin = new PointF(float.Parse(e[0], CultureInfo.InvariantCulture), float.Parse(e[1], CultureInfo.InvariantCulture));
            }
        }

        [Browsable(false)]
        [XmlAttribute("width")]
        public float Width { get; set; }

        [Browsable(false)]
        [XmlAttribute("height")]
        public float Height { get; set; }

        [Browsable(false)]
        [XmlAttribute("maxNumberOfEntries")]
        public int MaxNumberOfEntries { get; set; }

        [Browsable(false)]
        [XmlAttribute("skip")]
        public int Skip { get; set; }

        [Browsable(false)]
        [XmlAttribute("numRows")]
        public int NumRows { get; set; }

        [Browsable(false)]
        [XmlAttribute("rowDistance")]
        public float RowDistance { get; set; }

        [Browsable(false)]
        [XmlAttribute("numCols")]
        public int NumCols { get; set; }

        [Browsable(false)]
        [XmlAttribute("colDistance")]
        public float ColDistance { get; set; }

        [Browsable(false)]
        [XmlAttribute("pattern")]
        public string Pattern { get; set; }

        [XmlIgnore]
        public IReadOnlyList<ChangeField> Items
        {
            get
            {
                if (_items != null)
                {
                    return _items;
                }

                var rawItems = new List<ChangeField>();
                // Columns form the outer loop and rows the inner one. Building stops once Skip
                // plus MaxNumberOfEntries fields exist, so nothing beyond what is kept is created.
                // Zero columns, zero rows or a zero total yields an empty list.
                for (int col = 0, cfCount = MaxNumberOfEntries + Skip; col < NumCols && rawItems.Count < cfCount; col++)
                {
                    for (var row = 0; row < NumRows; row++)
                    {
                        // Ids run down each column: with NumRows 3, column 1 row 0 gets id 4.
                        var id = col * NumRows + row + 1;
                        // Offsets from Origin. With ColDistance 40 and RowDistance 15, column 1
                        // row 2 starts at (40, 30); with Width 10 and Height 8 it ends at (50,
                        // 38).
                        var rel = new SizeF(col * ColDistance, row * RowDistance);
                        var end = new SizeF(rel.Width + Width, rel.Height + Height);
                        var cf = ChangeField.Create(Type);
                        cf.Id = $"ChangeField{id}";
                        cf.CandidateNumber = id;
                        cf.TopLeft = new PointF(Origin.X + rel.Width, Origin.Y + rel.Height);
                        cf.BottomRight = new PointF(Origin.X + end.Width, Origin.Y + end.Height);
                        cf.Pattern = Pattern;

                        rawItems.Add(cf);

                        // This break leaves only the inner loop; the outer loop condition then
                        // stops further columns.
                        if (rawItems.Count >= cfCount)
                        {
                            break;
                        }
                    }
                }

                // Example: Skip 2 and MaxNumberOfEntries 5 build 7 fields and keep ids 3 through
                // 7. Ids and candidate numbers are not renumbered after skipping.
                _items = rawItems.Skip(Skip).Take(MaxNumberOfEntries).ToList();
                return _items;
            }
        }
    }
}
