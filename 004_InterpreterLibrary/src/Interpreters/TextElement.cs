/*
 * Abstract base for interpreter text elements; its protected constructor allows only subclasses to
 * create instances.
 */
namespace InterpreterLibrary.Interpreters
{
  internal abstract class TextElement
  {
    protected TextElement()
    {
    }
  }
}
