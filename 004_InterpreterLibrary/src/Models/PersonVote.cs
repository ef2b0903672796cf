namespace InterpreterLibrary.Models
{
    /// <summary>
    /// A person vote carries the same data as its base Change; the type alone tells it apart.
    /// </summary>
    public class PersonVote : Change
    {
        internal PersonVote(int candidateNumber, string text, float fillPercentage, BallotTemplates.ChangeField field)
            : base(candidateNumber, text, fillPercentage, field)
        {
        }
    }
}
