/*
 * Base for a per-candidate change read from a ballot, holding the candidate number, recognized
 * text, fill percentage and template field; only subclasses can construct it.
 */
using BallotTemplates;
using CrossCutting;

namespace InterpreterLibrary.Models
{
    public class Change
    {
        public int CandidateNumber { get; }
        public float FillPercentage;
        public string Text;
        public ChangeField TemplateField;
        protected Change(int candidateNumber, string text, float fillPercentage, ChangeField field)
        {
            CandidateNumber = candidateNumber;
            Text = text;
            FillPercentage = fillPercentage;
            TemplateField = field;
        }

        public override string ToString()
        {
            // Candidate 7 with text abc renders as 7: 'abc'.
            return $"{CandidateNumber}: '{Text}'";
        }
    }
}
