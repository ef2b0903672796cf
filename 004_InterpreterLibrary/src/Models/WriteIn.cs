/*
 * Holds one write-in's name and affiliation text with their fill percentages, plus its side and
 * its template field.
 */
using BallotTemplates;

namespace InterpreterLibrary.Models
{
    public class WriteIn
    {
        public int FieldIndex;

        public string Affiliation;
        public float AffiliationFillPercentage;

        public string Name;
        public float NameFillPercentage;

        public TemplateSide Side;

        public WriteInField TemplateField { get; set; }
    }
}
