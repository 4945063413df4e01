using MessagePack;

namespace Callaro.Schema
{
    /// <summary>
    /// A texture stored in a document. Union keys are written on the wire; keep them stable.
    /// </summary>
    [Union(0, typeof(PngTexture))]
    [Union(1, typeof(JpgTexture))]
    public interface ITexture
    {
    }
}
