/*
 * Holds an integer X, Y pair whose equality compares both coordinates rather than the reference.
 */
namespace InterpreterLibrary.Models
{
    public class Vector
    {
        public int X { get; set; }
        public int Y { get; set; }

        public override bool Equals(object obj)
        {
            var o = obj as Vector;

            if (o == null)
            {
                return false;
            }

            return X == o.X && Y == o.Y;
        }

        /// <summary>
        /// Sums the coordinate hashes, so equal vectors hash alike; swapped pairs such as (1,2) and
        /// (2,1) also share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return X.GetHashCode() + Y.GetHashCode();
        }
    }
}
