/*
 * Carries a validity flag and a list of ballot issues; the constructor starts the list empty, so
 * it is not null until reassigned.
 */
using System.Collections.Generic;

namespace InterpreterLibrary.Models
{
    public class ValidationResult
    {
        public ValidationResult()
        {
            Issues = new List<BallotIssue>();
        }

        public bool IsValid { get; set; }
        public List<BallotIssue> Issues { get; set; }
    }
}
