/*
 * A change field whose constructor tags it with the Renumbering type.
 */
namespace BallotTemplates
{
    public class RenumberingField : ChangeField
    {
        public RenumberingField()
        {
            Type = ChangeFieldType.Renumbering;
        }
    }
}
