/*
 * Pairs an issue category with a free-text description of a ballot problem.
 */
namespace InterpreterLibrary.Models
{
    public class BallotIssue
    {
        public IssueType Type { get; set; }

        public string Description { get; set; }
    }
}
