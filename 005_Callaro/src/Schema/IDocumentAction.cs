using MessagePack;

namespace Callaro.Schema
{
    /// <summary>
    /// A write request to a document. Keys match the IDocumentActionFormatter map; never renumber them.
    /// </summary>
    [Union(0, typeof(SetDocumentAction))]
    [Union(1, typeof(SetMaterialAction))]
    [Union(2, typeof(SetTextureAction))]
    [Union(3, typeof(SetParameterAction))]
    [Union(4, typeof(SetNodeAction))]
    [Union(5, typeof(SetGeometryAction))]
    [Union(6, typeof(SetPropertiesAction))]
    public interface IDocumentAction
    {
    }
}
