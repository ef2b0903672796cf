/*
 * Ballot categories with explicit, non-contiguous values, so numbers such as 3 or 8 cast to
 * undefined members.
 */
namespace InterpreterLibrary.Models
{
  public enum BallotType
  {
    /// <summary>
    /// Being 0, Ukjent is the value of any unset BallotType.
    /// </summary>
    Ukjent = 0,
    Kommune2 = 1,
    Kommune3 = 2,
    GenKomm2 = 4,
    Fylke2 = 5,
    GenFylk2 = 6,
    Oslo2 = 7,
    GenOslo2 = 9,
    Storting2 = 10,
    GenStor2 = 11,
    KomBlank2 = 12,
    KomBlank3 = 14,
    StorBlank = 15,
    FylBlank2 = 16,
    OslBlank2 = 17,
    Kommune3X = 19,
    Fylke3 = 20,
    FylBlank3 = 21,
    Kvalitet = 99,
  }
}
