/*
 * A concrete TextElement that adds no state or behavior of its own.
 */
namespace InterpreterLibrary.Interpreters
{
  internal class SpaceElement : TextElement
  {
    public SpaceElement()
    {
    }
  }
}
