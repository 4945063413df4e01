// automatically generated, do not modify

namespace Callaro.Schema
{
    /// <summary>
    /// Byte-backed, so at most 256 values.
    /// </summary>
    public enum ComponentType : byte
    {
        UnsignedByte = 0,
        UnsignedShort = 1,
        UnsignedInteger = 2,
        Float32 = 3,
    }
}
