namespace InterpreterLibrary.Models
{
    /// <summary>
    /// A list selection carries the same data as its base Change; the type alone tells it apart.
    /// </summary>
    public class ListSelection : Change
    {
        internal ListSelection(int candidateNumber, string text, float fillPercentage, BallotTemplates.ChangeField field)
            : base(candidateNumber, text, fillPercentage, field)
        {
        }
    }
}
