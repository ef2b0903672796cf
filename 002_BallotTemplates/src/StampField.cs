/*
 * A blank field subtype with no members of its own.
 */
namespace BallotTemplates
{
    public class StampField : BlankField
    {
    }
}
