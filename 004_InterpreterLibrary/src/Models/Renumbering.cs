namespace InterpreterLibrary.Models
{
    /// <summary>
    /// A renumbering holds the new number the voter wrote for the candidate in its Text.
    /// </summary>
    public class Renumbering : Change
    {
        internal Renumbering(int candidateNumber, string text, float fillPercentage, BallotTemplates.ChangeField field)
            : base(candidateNumber, text, fillPercentage, field)
        {
        }
    }
}
