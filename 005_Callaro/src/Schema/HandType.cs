// automatically generated, do not modify

namespace Callaro.Schema
{
    /// <summary>
    /// Explicit values are fixed by the schema.
    /// </summary>
    public enum HandType
    {
        Generic = 0,
        ArticulatedHand = 1,
    }
}
