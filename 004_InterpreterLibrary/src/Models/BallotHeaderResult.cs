/*
 * Holds the affiliation and contest names read from one ballot header, each with its confidence
 * value, plus the template field it came from.
 */
using BallotTemplates;

namespace InterpreterLibrary.Models
{
    public class BallotHeaderResult
    {
        public string AffiliationName { get; set; }

        public float AffiliationNameConfidence { get; set; }

        public string ContestName { get; set; }

        public float ContestNameConfidence { get; set; }

        public string TemplateFieldId { get; set; }
    }
}
