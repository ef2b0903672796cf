/*
 * Defines a Change subtype for strikeouts that adds no members and only forwards its constructor
 * arguments.
 */
namespace InterpreterLibrary.Models
{
    public class Strikeout : Change
    {
        internal Strikeout(int candidateNumber, string text, float fillPercentage, BallotTemplates.ChangeField field)
            : base(candidateNumber, text, fillPercentage, field)
        {
        }
    }
}
