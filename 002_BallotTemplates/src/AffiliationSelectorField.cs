/*
 * A change field whose constructor tags it with the Affiliation type.
 */
namespace BallotTemplates
{
    public class AffiliationSelectorField : ChangeField
    {
        public AffiliationSelectorField()
        {
            Type = ChangeFieldType.Affiliation;
        }
    }
}
