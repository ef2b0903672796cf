/*
 * Pairs a mark shape with its integer rectangle; None is the enum's zero default, so a new mark
 * has no shape.
 */
using System.Drawing;
using System.Xml.Serialization;

namespace BallotTemplates
{
    public class AdjustmentMark
    {
        public AdjustmentMarkType Type { get; set; }
        public Rectangle Bounds { get; set; }
    }

    public enum AdjustmentMarkType
    {
        None,
        UpsideDownL,
        RightTack,
        MirroredL,
        DoubleT,
        T
    }
}
