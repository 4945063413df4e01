using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;

namespace Callaro.Schema
{
    /// <summary>
    /// Triangles is stored as a QuantizedArray like the vertex streams, not as a plain int array.
    /// </summary>
    [MessagePackObject(false)]
    public class Mesh : IGeometry
    {
        /// <summary>
        /// Vertex Positions
        /// </summary>
        [Key(0)]
        public QuantizedArray Vertices { get; set; }

        /// <summary>
        /// 32 bit indices
        /// </summary>
        [Key(1)]
        public QuantizedArray Triangles { get; set; }

        /// <summary>
        /// Vertex Normals
        /// </summary>
        [Key(2)]
        public QuantizedArray Normals { get; set; }

        /// <summary>
        /// Texture coordinates (u,v)
        /// </summary>
        [Key(3)]
        public QuantizedArray TextureCoordinates { get; set; }

        /// <summary>
        /// Vertex Colors
        /// </summary>
        [Key(4)]
        public QuantizedArray Colors { get; set; }

        /// <summary>
        /// Nullable, so an unset value can be told apart from false.
        /// </summary>
        [Key(5)]
        public bool? IsClosed { get; set; }
    }

    /// <summary>
    /// Normals and Colors sit at keys 1 and 2 here but at keys 2 and 4 in Mesh, so the two payloads
    /// are not interchangeable.
    /// </summary>
    [MessagePackObject(false)]
    public class Points : IGeometry
    {
        /// <summary>
        /// Vertex Positions
        /// </summary>
        [Key(0)]
        public QuantizedArray Vertices { get; set; }

        /// <summary>
        /// Vertex Normals
        /// </summary>
        [Key(1)]
        public QuantizedArray Normals { get; set; }

        /// <summary>
        /// Vertex Colors
        /// </summary>
        [Key(2)]
        public QuantizedArray Colors { get; set; }
    }

    [MessagePackObject(false)]
    public class Polyline : IGeometry
    {
        /// <summary>
        /// Vertex Positions
        /// </summary>
        [Key(0)]
        public QuantizedArray Vertices { get; set; }
    }
}
