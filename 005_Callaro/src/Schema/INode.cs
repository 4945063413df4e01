/*
 * Defines the MessagePack-polymorphic contract common to the five node types.
 */
using MessagePack;

namespace Callaro.Schema
{
    /// <summary>
    /// Union keys pick the concrete type when deserializing, so keep them stable.
    /// </summary>
    [Union(0, typeof(LayerNode))]
    [Union(1, typeof(GeometryNode))]
    [Union(2, typeof(AnchorNode))]
    [Union(3, typeof(TrackableNode))]
    [Union(4, typeof(InstanceReferenceNode))]
    public interface INode
    {
        Transform Transform { get; set; }

        bool? Visible { get; set; }

        bool? Locked { get; set; }

        string ParentId { get; set; }

        Color? Color { get; set; }
    }
}
