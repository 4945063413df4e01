/*
 * Defines the MessagePack document schema and the actions that change it. A Document groups one
 * DocumentProperties record with string-keyed maps of nodes, geometry, materials, textures and
 * parameters. Each Set…Action implements IDocumentAction. It carries a whole Document, the
 * properties, or one Id paired with a single item of one kind. FileBinaryContent bundles Documents
 * under string keys. MessagePackObject(false) writes members by their integer Key positions, not
 * by name.
 */
using MessagePack;
using System.Collections.Generic;

namespace Callaro.Schema
{
    [MessagePackObject(false)]
    public class Document
    {
        /// <summary>
        /// Key numbers fix each member's position in the serialized form. Renumbering or reusing
        /// one breaks reading data written with the old layout.
        /// </summary>
        [Key(0)]
        public DocumentProperties Properties { get; set; }

        [Key(1)]
        public Dictionary<string, INode> Nodes { get; set; }

        [Key(2)]
        public Dictionary<string, IGeometry> Geometry { get; set; }

        [Key(3)]
        public Dictionary<string, IMaterial> Materials { get; set; }

        [Key(4)]
        public Dictionary<string, ITexture> Textures { get; set; }

        [Key(5)]
        public Dictionary<string, IParameter> Parameters { get; set; }

        /// <summary>
        /// Every collection starts empty rather than null, so a freshly built Document can be
        /// filled without null checks.
        /// </summary>
        public Document()
        {
            Properties = new DocumentProperties();
            Nodes = new Dictionary<string, INode>();
            Geometry = new Dictionary<string, IGeometry>();
            Materials = new Dictionary<string, IMaterial>();
            Textures = new Dictionary<string, ITexture>();
            Parameters = new Dictionary<string, IParameter>();
        }
    }

    [MessagePackObject(false)]
    public class DocumentProperties
    {
        /// <summary>
        /// The members are nullable, so a record can hold only some fields. Session treats a null
        /// Type as DocumentType.Scene when choosing receivers.
        /// </summary>
        [Key(0)]
        public DocumentType? Type { get; set; }

        [Key(1)]
        public string Name { get; set; }

        [Key(2)]
        public string ActiveLayerId { get; set; }

        [Key(3)]
        public float? Scale { get; set; }

        [Key(4)]
        public bool? EnforceZUp { get; set; }

        [Key(5)]
        public bool? IsPrimary { get; set; }

        [Key(6)]
        public float? FarClipDistance { get; set; }
    }

    [MessagePackObject(false)]
    public class SetDocumentAction : IDocumentAction
    {
        [Key(0)]
        public Document Document { get; set; }
    }

    /// <summary>
    /// Pairs an Id with one node. The other Id-bearing Set…Action classes follow the same shape for
    /// their item kinds.
    /// </summary>
    [MessagePackObject(false)]
    public class SetNodeAction : IDocumentAction
    {
        [Key(0)]
        public string Id { get; set; }

        [Key(1)]
        public INode Node { get; set; }
    }

    [MessagePackObject(false)]
    public class SetGeometryAction : IDocumentAction
    {   
        [Key(0)]
        public string Id { get; set; }

        [Key(1)]
        public IGeometry Geometry { get; set; }
    }

    [MessagePackObject(false)]
    public class SetMaterialAction : IDocumentAction
    {
        [Key(0)]
        public string Id { get; set; }

        [Key(1)]
        public IMaterial Material { get; set; }
    }

    [MessagePackObject(false)]
    public class SetTextureAction : IDocumentAction
    {   
        [Key(0)]
        public string Id { get; set; }

        [Key(1)]
        public ITexture Texture { get; set; }
    }

    [MessagePackObject(false)]
    public class SetParameterAction : IDocumentAction
    {
        [Key(0)]
        public string Id { get; set; }

        [Key(1)]
        public IParameter Parameter { get; set; }
    }

    [MessagePackObject(false)]
    public class SetPropertiesAction : IDocumentAction
    {
        [Key(0)]
        public DocumentProperties Properties { get; set; }
    }

    /// <summary>
    /// Holds several Documents, each under its own string key.
    /// </summary>
    [MessagePackObject(false)]
    public class FileBinaryContent
    {
        [Key(0)]
        public Dictionary<string, Document> Documents { get; set; }
    }
}
