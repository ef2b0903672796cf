/*
 * Holds an integer rectangle as origin and size, builds one from its four edges, and converts
 * explicitly to System.Drawing.Rectangle with the same four values.
 */
namespace InterpreterLibrary.Models
{
    /// <summary>
    /// An integer rectangle; FromCoords takes its edges, with right and bottom exclusive.
    /// </summary>
    public class Rectangle
    {
        public Rectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }

        public static Rectangle FromCoords(int left, int top, int right, int bottom)
        {
            // Edges 10, 20, 50, 80 give width 40 and height 60; a right edge left of the left edge
            // gives a negative width.
            return new Rectangle(left, top, right - left, bottom - top);
        }

        public static explicit operator System.Drawing.Rectangle(Rectangle source)
        {
            return new System.Drawing.Rectangle(source.X, source.Y, source.Width, source.Height);
        }
    }
}
