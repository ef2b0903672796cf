/*
 * A change field whose constructor tags it with the PersonVote type.
 */
namespace BallotTemplates
{
    public class PersonVoteField : ChangeField
    {
        public PersonVoteField()
        {
            Type = ChangeFieldType.PersonVote;
        }
    }
}
