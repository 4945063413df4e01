/*
 * Encodes text alignment as one horizontal and one vertical bit in a byte.
 */
namespace Callaro.Schema
{
    public enum TextJustification : byte
    {
        Unset        = 0,
        Left         = 1 << 0,
        Center       = 1 << 1,
        Right        = 1 << 2,
        Top          = 1 << 3,
        Middle       = 1 << 4,
        Bottom       = 1 << 5,
        /// <summary>
        /// Combined values OR one horizontal with one vertical flag; TopLeft is 1 | 8 = 9.
        /// </summary>
        TopLeft      = Left   | Top,
        MiddleLeft   = Left   | Middle,
        BottomLeft   = Left   | Bottom,
        TopCenter    = Center | Top,
        MiddleCenter = Center | Middle,
        BottomCenter = Center | Bottom,
        TopRight     = Right  | Top,
        MiddleRight  = Right  | Middle,
        BottomRight  = Right  | Bottom,
    }
}
