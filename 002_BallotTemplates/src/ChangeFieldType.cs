/*
 * Kinds of change field; None is the default, and ChangeField.Create rejects it.
 */
namespace BallotTemplates
{
    public enum ChangeFieldType
    {
        None,
        Strikeout,
        Renumbering,
        PersonVote,
        Affiliation
    }
}
