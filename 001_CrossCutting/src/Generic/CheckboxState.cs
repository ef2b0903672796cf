/*
 * Lists the three states that a checkbox interpretation can report.
 */
namespace CrossCutting.Generic
{
    public enum CheckboxState
    {
        NotChecked,
        Checked,
        Filled,
    }
}
