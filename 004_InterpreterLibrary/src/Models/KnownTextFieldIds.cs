/*
 * Shared field identifier strings, declared const so compilers copy each value into calling code.
 */
namespace InterpreterLibrary.Models
{
  public static class KnownTextFieldIds
  {
    public const string BallotId = "BallotId";
    public const string BallotNo = "BallotNo";
    public const string TypeId = "TypeId";
  }
}
