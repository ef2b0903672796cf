/*
 * Issue categories; None is 0, so an unset IssueType means no issue.
 */
namespace InterpreterLibrary.Models
{
  public enum IssueType
  {
    None = 0,
    General = 1,
    BallotNo = 2,
    BallotId = 3,
    MissingStamp = 4, 
    MissingRequiredField = 5,
    InvalidRenumbering = 6,
    NotIdentified = 7,
  }
}
