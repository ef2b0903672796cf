/*
 * Holds an image interpretation as raw text, the rectangles found, per-character classification
 * results and optional rectified image bytes. The two constructors differ only in whether
 * RectifiedImageData is set. The three-argument one leaves it null, and because the property is
 * get-only it cannot be filled in later. FoundRectangles is likewise fixed at construction, while
 * RawText and Interpretations stay settable. PointF is a small float point type that converts
 * implicitly to and from System.Drawing.PointF.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace CrossCutting
{
    /// <summary>
    /// Holds an interpretation result, specifying the found texts, as well as the found rectangles
    /// </summary>
    public class InterpretationResult
    {
        public byte[] RectifiedImageData { get; }

        public string RawText { get; set; }

        public IEnumerable<Rectangle> FoundRectangles { get; }
        public InterpretationResult(string rawText, IEnumerable<Rectangle> foundRectangles, IEnumerable<CharacterClassificationResult> interpretations)
        {
            FoundRectangles = foundRectangles;
            RawText = rawText;
            Interpretations = interpretations;
        }
        public InterpretationResult(string rawText, IEnumerable<Rectangle> foundRectangles, IEnumerable<CharacterClassificationResult> interpretations, byte[] rectifiedImageData)
        {
            FoundRectangles = foundRectangles;
            RawText = rawText;
            Interpretations = interpretations;
            RectifiedImageData = rectifiedImageData;
        }

        public IEnumerable<CharacterClassificationResult> Interpretations { get; set; }
    }

    /// <summary>
    /// Mutable value type with public fields. Equality compares X and Y as exact floats, so points
    /// that differ only by rounding count as unequal.
    /// </summary>
    public struct PointF
    {
        public float X;
        public float Y;

        public PointF(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static bool operator ==(PointF point1, PointF point2)
        {
            return point1.X == point2.X && point1.Y == point2.Y;
        }

        /// <summary>
        /// Lets System.Drawing points be passed wherever this PointF is expected, copying both
        /// coordinates across.
        /// </summary>
        public static implicit operator PointF(System.Drawing.PointF source) {
            return new PointF(source.X, source.Y);
        }

        public static implicit operator System.Drawing.PointF(PointF source)
        {
            return new System.Drawing.PointF(source.X, source.Y);
        }

        /// <summary>
        /// Defined as the negation of ==, so the two operators can never disagree.
        /// </summary>
        public static bool operator !=(PointF line1, PointF line2)
        {
            return !(line1 == line2);
        }

        /// <summary>
        /// Euclidean distance, for example from (3, 4) to (0, 0) gives sqrt(9 + 16) = 5.
        /// </summary>
        public float DistanceTo(PointF start)
        {
            return (float)Math.Sqrt((X - start.X) * (X - start.X) + (Y - start.Y) * (Y - start.Y));
        }

        public override string ToString()
        {
            return $"({X}, {Y})";
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a boxed PointF, including null, compares as unequal.
            if (!(obj is PointF)) return false;
            var other = (PointF)obj;
            return this.X == other.X && this.Y == other.Y;
        }

        public override int GetHashCode()
        {
            // Folds the seed, base.GetHashCode() and the hashes of X and Y together by repeated
            // multiply-and-add.
            var hashCode = 1861411795;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = hashCode * -1521134295 + X.GetHashCode();
            hashCode = hashCode * -1521134295 + Y.GetHashCode();
            return hashCode;
        }
    }
}
