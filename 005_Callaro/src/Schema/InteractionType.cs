/*
 * Flags for interaction kinds; values combine bitwise, e.g. Move | Rotate is 6.
 */
namespace Callaro.Schema
{
    [System.Flags]
    public enum InteractionType
    {
        None   = 0,
        Select = 1 << 0,
        Move   = 1 << 1,
        Rotate = 1 << 2,
        Scale  = 1 << 3,
    }
}
