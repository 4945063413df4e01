using MessagePack;

namespace Callaro.Schema
{
    /// <summary>
    /// A material stored in a document. Union keys are written on the wire; keep them stable.
    /// </summary>
    [Union(0, typeof(PbrMetallicRoughness))]
    public interface IMaterial
    {
    }
}
