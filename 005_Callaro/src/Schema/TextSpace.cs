/*
 * Byte-sized choice of whether text is placed in world or screen space.
 */
namespace Callaro.Schema
{
    public enum TextSpace : byte
    {
        World,
        Screen,
    }
}
