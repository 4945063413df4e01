using MessagePack;

namespace Callaro.Schema
{
    /// <summary>
    /// Geometry stored in a document. Union keys are written on the wire; keep them stable.
    /// </summary>
    [Union(0, typeof(Mesh))]
    [Union(1, typeof(Points))]
    [Union(2, typeof(Polyline))]
    [Union(3, typeof(Text))]
    [Union(4, typeof(Light))]
    public interface IGeometry
    {
    }
}
