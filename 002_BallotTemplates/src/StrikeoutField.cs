/*
 * A change field whose constructor tags it with the Strikeout type.
 */
namespace BallotTemplates
{
    public class StrikeoutField : ChangeField
    {
        public StrikeoutField()
        {
            Type = ChangeFieldType.Strikeout;
        }
    }
}
