using MessagePack;
using System.Collections.Generic;

namespace Callaro.Schema
{
    /// <summary>
    /// A class for text geometry.
    /// </summary>
    [MessagePackObject]
    public class Text : IGeometry
    {
        /// <summary>
        /// The content of the text.
        /// </summary>
        [Key(0)]
        public string Content { get; set; }

        /// <summary>
        /// The height of the text.
        /// </summary>
        [Key(1)]
        public float? Height { get; set; }

        /// <summary>
        /// The justification of the text.
        /// </summary>
        [Key(2)]
        public TextJustification? Justification { get; set; }

        /// <summary>
        /// The text will always face the user if true.
        /// </summary>
        [Key(3)]
        public bool? CameraFacing { get; set; }

        /// <summary>
        /// The text will scale with the user if true.
        /// </summary>
        [Key(4)]
        public bool? AutoScale { get; set; }
    }

    /// <summary>
    /// A class for light geometry.
    /// </summary>
    [MessagePackObject]
    public class Light : IGeometry
    {
        /// <summary>
        /// The color of the light.
        /// </summary>
        [Key(0)]
        public Color? Color { get; set; }

        /// <summary>
        /// The intensity of the light.
        /// </summary>
        [Key(1)]
        public float? Intensity { get; set; }

        /// <summary>
        /// The light will cast shadows if true.
        /// </summary>
        [Key(2)]
        public bool? CastShadows { get; set; }
    }

    /// <summary>
    /// A hand is a native hand interaction.
    /// </summary>
    [MessagePackObject]
    public class Hand
    {
        /// <summary>
        /// The type of hand.
        /// </summary>
        [Key(0)]
        public HandType? Type { get; set; }

        /// <summary>
        /// The handedness of the hand.
        /// </summary>
        [Key(1)]
        public Handedness? Handedness { get; set; }

        /// <summary>
        /// Hand joints array. Indices are as follows: palm = 0; wrist = 1; thumb-metacarpal = 2; thumb-phalanx-proximal = 3; thumb-phalanx-distal = 4; thumb-tip = 5; index-finger-metacarpal = 6; index-finger-phalanx-proximal = 7; index-finger-phalanx-intermediate = 8; index-finger-phalanx-distal = 9; index-finger-tip = 10; middle-finger-metacarpal = 11; middle-finger-phalanx-proximal = 12; middle-finger-phalanx-intermediate = 13; middle-finger-phalanx-distal = 14; middle-finger-tip = 15; ring-finger-metacarpal = 16; ring-finger-phalanx-proximal = 17; ring-finger-phalanx-intermediate = 18; ring-finger-phalanx-distal  = 19; ring-finger-tip = 20; pinky-finger-metacarpal = 21; pinky-finger-phalanx-proximal = 22; pinky-finger-phalanx-intermediate = 23; pinky-finger-phalanx-distal = 24; pinky-finger-tip = 25; cnt = 26;
        /// </summary>
        [Key(2)]
        public Vector3[] Joints { get; set; }
    }

    /// <summary>
    /// An interactor is a virtual representation of a native interaction.
    /// </summary>
    [MessagePackObject]
    public class Interactor
    {
        /// <summary>
        /// The type of interactor.
        /// </summary>
        [Key(0)]
        public InteractorType? Type { get; set; }

        /// <summary>
        /// The pose of the interactor.
        /// </summary>
        [Key(1)]
        public Transform Pose { get; set; }

        /// <summary>
        /// The handedness of the interactor and/or source hand.
        /// </summary>
        [Key(2)]
        public Handedness? Handedness { get; set; }

        /// <summary>
        /// The length of the interactor.
        /// </summary>
        [Key(3)]
        public float? Length { get; set; }

        /// <summary>
        /// Whether or not the interactor's select is active.
        /// </summary>
        [Key(4)]
        public bool? IsSelectActive { get; set; }

        /// <summary>
        /// Whether or not the interactor's hover is active.
        /// </summary>
        [Key(5)]
        public bool? IsHoverActive { get; set; }

        /// <summary>
        /// The id of the interactor target.
        /// </summary>
        [Key(6)]
        public string TargetId { get; set; }

        /// <summary>
        /// The ownerId of the interactor target.
        /// </summary>
        [Key(7)]
        public string TargetOwnerId { get; set; }

        /// <summary>
        /// DEPRECATED: Use TargetId instead.
        /// </summary>
        [Key(8)]
        [System.Obsolete("Controllers are no longer used.")]
        public string ControllerId { get; set; }
    }

    /// <summary>
    /// A material which defines the surface appearance of graphical objects following the PBR standard.
    /// </summary>
    [MessagePackObject]
    public class PbrMetallicRoughness : IMaterial
    {
        /// <summary>
        /// The diffuse of the material.
        /// </summary>
        [Key(0)]
        public Color? DiffuseColor { get; set; }

        /// <summary>
        /// The intensity of the metallic reflection between 0 and 255.
        /// </summary>
        [Key(1)]
        public byte? Metallic { get; set; }

        /// <summary>
        /// The degree of surface roughness between 0 and 255.
        /// </summary>
        [Key(2)]
        public byte? Roughness { get; set; }

        /// <summary>
        /// The id of the diffuse texture.
        /// </summary>
        [Key(3)]
        public string DiffuseTextureId { get; set; }
    }

    /// <summary>
    /// Contains an array of document actions. A document action is write request to the local document state.
    /// </summary>
    [MessagePackObject]
    public class DocumentActionsMessage : IMessage
    {
        /// <summary>
        /// The id of the document that the actions apply.
        /// </summary>
        [Key(0)]
        public string Id { get; set; }

        /// <summary>
        /// Indicates if the sender of the document actions was the local authority.
        /// </summary>
        [Key(1)]
        public bool? IsRemoteChange { get; set; }

        /// <summary>
        /// The document actions contained in this message.
        /// </summary>
        [Key(2)]
        public IDocumentAction[] Actions { get; set; }
    }

    /// <summary>
    /// Contains a user state. A user state is a representation of the state of the current user.
    /// </summary>
    [MessagePackObject]
    public class UserStateMessage : IMessage
    {
        /// <summary>
        /// The state of the user.
        /// </summary>
        [Key(1)]
        public UserState State { get; set; }
    }

    /// <summary>
    /// A control message is a message structure for inter-op commands.
    /// </summary>
    [MessagePackObject]
    public class ControlMessage : IMessage
    {
        /// <summary>
        /// The control message data that contains the command specific information.
        /// </summary>
        [Key(0)]
        public IControlMessage Data { get; set; }
    }

    /// <summary>
    /// A node that represents a layer and its place in the node hierarchy.
    /// </summary>
    [MessagePackObject]
    public class LayerNode : INode
    {
        /// <summary>
        /// The local transform of the node relative to its parent.
        /// </summary>
        [Key(0)]
        public Transform Transform { get; set; }

        /// <summary>
        /// Sets if this node and its children are visible.
        /// </summary>
        [Key(1)]
        public bool? Visible { get; set; }

        /// <summary>
        /// Sets if this node and its children are locked.
        /// </summary>
        [Key(2)]
        public bool? Locked { get; set; }

        /// <summary>
        /// The id of the parent node.
        /// </summary>
        [Key(3)]
        public string ParentId { get; set; }

        /// <summary>
        /// The color of the nodes geometry and lines.
        /// </summary>
        [Key(4)]
        public Color? Color { get; set; }

        /// <summary>
        /// The name of the node.
        /// </summary>
        [Key(5)]
        public string Name { get; set; }

        /// <summary>
        /// The sorting value which determines hierarchy order.
        /// </summary>
        [Key(6)]
        public float? Sort { get; set; }
    }

    /// <summary>
    /// A node that represents geometry, material, and its place in the node hierarchy.
    /// </summary>
    [MessagePackObject]
    public class GeometryNode : INode
    {
        /// <summary>
        /// The local transform of the node relative to its parent.
        /// </summary>
        [Key(0)]
        public Transform Transform { get; set; }

        /// <summary>
        /// Sets if this node and its children are visible.
        /// </summary>
        [Key(1)]
        public bool? Visible { get; set; }

        /// <summary>
        /// Sets if this node and its children are locked.
        /// </summary>
        [Key(2)]
        public bool? Locked { get; set; }

        /// <summary>
        /// The id of the parent node.
        /// </summary>
        [Key(3)]
        public string ParentId { get; set; }

        /// <summary>
        /// The color of the nodes geometry and lines.
        /// </summary>
        [Key(4)]
        public Color? Color { get; set; }

        /// <summary>
        /// The id of the material.
        /// </summary>
        [Key(5)]
        public string MaterialId { get; set; }

        /// <summary>
        /// The id of the geometry.
        /// </summary>
        [Key(6)]
        public string GeometryId { get; set; }

        /// <summary>
        /// The display mode for the geometry.
        /// </summary>
        [Key(7)]
        public DisplayMode? DisplayMode { get; set; }

        /// <summary>
        /// The interaction mode of the node.
        /// </summary>
        [Key(8)]
        public InteractionType? Interactions { get; set; }

        /// <summary>
        /// The id of an associated instance definition document.
        /// </summary>
        [Key(9)]
        public string InstanceDefinitionId { get; set; }
    }

    /// <summary>
    /// A node that represents an anchor and its place in the node hierarchy.
    /// </summary>
    [MessagePackObject]
    public class AnchorNode : INode
    {
        /// <summary>
        /// The local transform of the node relative to its parent.
        /// </summary>
        [Key(0)]
        public Transform Transform { get; set; }

        /// <summary>
        /// Sets if this node and its children are visible.
        /// </summary>
        [Key(1)]
        public bool? Visible { get; set; }

        /// <summary>
        /// Sets if this node and its children are locked.
        /// </summary>
        [Key(2)]
        public bool? Locked { get; set; }

        /// <summary>
        /// The id of the parent node.
        /// </summary>
        [Key(3)]
        public string ParentId { get; set; }

        /// <summary>
        /// The color of the nodes geometry and lines.
        /// </summary>
        [Key(4)]
        public Color? Color { get; set; }

        /// <summary>
        /// The label of the anchor node.
        /// </summary>
        [Key(5)]
        public string Label { get; set; }
    }

    /// <summary>
    /// A node that represents an instance reference and its place in the node hierarchy.
    /// </summary>
    [MessagePackObject]
    public class InstanceReferenceNode : INode
    {
        /// <summary>
        /// The local transform of the node relative to its parent.
        /// </summary>
        [Key(0)]
        public Transform Transform { get; set; }

        /// <summary>
        /// Sets if this node and its children are visible.
        /// </summary>
        [Key(1)]
        public bool? Visible { get; set; }

        /// <summary>
        /// Sets if this node and its children are locked.
        /// </summary>
        [Key(2)]
        public bool? Locked { get; set; }

        /// <summary>
        /// The id of the parent node.
        /// </summary>
        [Key(3)]
        public string ParentId { get; set; }

        /// <summary>
        /// The color of the nodes geometry and lines.
        /// </summary>
        [Key(4)]
        public Color? Color { get; set; }

        /// <summary>
        /// The id of the instance definition document.
        /// </summary>
        [Key(5)]
        public string InstanceDefinitionId { get; set; }

        /// <summary>
        /// The id of the instance reference document.
        /// </summary>
        [Key(6)]
        public string InstanceReferenceId { get; set; }
    }

    /// <summary>
    /// A node that represents an image target and its place in the node hierarchy.
    /// </summary>
    [MessagePackObject]
    public class TrackableNode : INode
    {
        /// <summary>
        /// The local transform of the node relative to its parent.
        /// </summary>
        [Key(0)]
        public Transform Transform { get; set; }

        /// <summary>
        /// Sets if this node and its children are visible.
        /// </summary>
        [Key(1)]
        public bool? Visible { get; set; }

        /// <summary>
        /// Sets if this node and its children are locked.
        /// </summary>
        [Key(2)]
        public bool? Locked { get; set; }

        /// <summary>
        /// The id of the parent node.
        /// </summary>
        [Key(3)]
        public string ParentId { get; set; }

        /// <summary>
        /// The color of the nodes geometry and lines.
        /// </summary>
        [Key(4)]
        public Color? Color { get; set; }

        /// <summary>
        /// The label of the trackable node.
        /// </summary>
        [Key(5)]
        public string Label { get; set; }

        /// <summary>
        /// The type of tracking used.
        /// </summary>
        [Key(6)]
        public TrackableType? TrackableType { get; set; }

        /// <summary>
        /// The width and length of the printed QR code in meters.
        /// </summary>
        [Key(7)]
        public float? SideLength { get; set; }
    }

    /// <summary>
    /// A parameter button.
    /// </summary>
    [MessagePackObject]
    public class Button : IParameter
    {
        /// <summary>
        /// The name of the parameter.
        /// </summary>
        [Key(0)]
        public string Name { get; set; }

        /// <summary>
        /// The sorting value which determines hierarchy order.
        /// </summary>
        [Key(1)]
        public float? Sort { get; set; }

        /// <summary>
        /// The number of time a button was pressed.
        /// </summary>
        [Key(2)]
        public int? Count { get; set; }
    }

    /// <summary>
    /// A parameter toggle.
    /// </summary>
    [MessagePackObject]
    public class Toggle : IParameter
    {
        /// <summary>
        /// The name of the parameter.
        /// </summary>
        [Key(0)]
        public string Name { get; set; }

        /// <summary>
        /// The sorting value which determines hierarchy order.
        /// </summary>
        [Key(1)]
        public float? Sort { get; set; }

        /// <summary>
        /// The state of the toggle.
        /// </summary>
        [Key(2)]
        public bool? State { get; set; }
    }

    /// <summary>
    /// A parameter slider.
    /// </summary>
    [MessagePackObject]
    public class Slider : IParameter
    {
        /// <summary>
        /// The name of the parameter.
        /// </summary>
        [Key(0)]
        public string Name { get; set; }

        /// <summary>
        /// The sorting value which determines hierarchy order.
        /// </summary>
        [Key(1)]
        public float? Sort { get; set; }

        /// <summary>
        /// The minimum value of the slider.
        /// </summary>
        [Key(2)]
        public float? Min { get; set; }

        /// <summary>
        /// The maximum value of the slider.
        /// </summary>
        [Key(3)]
        public float? Max { get; set; }

        /// <summary>
        /// The current value of the slider between the min and max.
        /// </summary>
        [Key(4)]
        public float? Value { get; set; }

        /// <summary>
        /// The step increment limit of the slider.
        /// </summary>
        [Key(5)]
        public float? Step { get; set; }
    }

    /// <summary>
    /// A parameter select.
    /// </summary>
    [MessagePackObject]
    public class Select : IParameter
    {
        /// <summary>
        /// The name of the parameter.
        /// </summary>
        [Key(0)]
        public string Name { get; set; }

        /// <summary>
        /// The sorting value which determines hierarchy order.
        /// </summary>
        [Key(1)]
        public float? Sort { get; set; }

        /// <summary>
        /// The current index of the array of values.
        /// </summary>
        [Key(2)]
        public int? Index { get; set; }

        /// <summary>
        /// An array of the possible values.
        /// </summary>
        [Key(3)]
        public string[] Values { get; set; }
    }

    /// <summary>
    /// A PNG texture.
    /// </summary>
    [MessagePackObject]
    public class PngTexture : ITexture
    {
        /// <summary>
        /// The raw PNG data.
        /// </summary>
        [Key(0)]
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// A JPG texture.
    /// </summary>
    [MessagePackObject]
    public class JpgTexture : ITexture
    {
        /// <summary>
        /// The raw JPG data.
        /// </summary>
        [Key(0)]
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// A transform is a struct that combines translation, rotation, and scale.
    /// </summary>
    [MessagePackObject]
    public class Transform
    {
        /// <summary>
        /// The translation of the transform.
        /// </summary>
        [Key(0)]
        public Vector3? Translation { get; set; }

        /// <summary>
        /// The rotation of the transform.
        /// </summary>
        [Key(1)]
        public Vector4? Rotation { get; set; }

        /// <summary>
        /// The scale of the transform.
        /// </summary>
        [Key(2)]
        public Vector3? Scale { get; set; }
    }

    /// <summary>
    /// A simple structure that represents a 2D vector.
    /// </summary>
    [MessagePackObject]
    public struct Vector2
    {
        /// <summary>
        /// The X component of the vector.
        /// </summary>
        [Key(0)]
        public float X { get; set; }

        /// <summary>
        /// The Y component of the vector.
        /// </summary>
        [Key(1)]
        public float Y { get; set; }
    }

    /// <summary>
    /// A simple structure that represents a 3D vector.
    /// </summary>
    [MessagePackObject]
    public struct Vector3
    {
        /// <summary>
        /// The X component of the vector.
        /// </summary>
        [Key(0)]
        public float X { get; set; }

        /// <summary>
        /// The Y component of the vector.
        /// </summary>
        [Key(1)]
        public float Y { get; set; }

        /// <summary>
        /// The Z component of the vector.
        /// </summary>
        [Key(2)]
        public float Z { get; set; }
    }

    /// <summary>
    /// A simple structure that represents a 4D vector.
    /// </summary>
    [MessagePackObject]
    public struct Vector4
    {
        /// <summary>
        /// The X component of the vector.
        /// </summary>
        [Key(0)]
        public float X { get; set; }

        /// <summary>
        /// The Y component of the vector.
        /// </summary>
        [Key(1)]
        public float Y { get; set; }

        /// <summary>
        /// The Z component of the vector.
        /// </summary>
        [Key(2)]
        public float Z { get; set; }

        /// <summary>
        /// The W component of the vector.
        /// </summary>
        [Key(3)]
        public float W { get; set; }
    }

    /// <summary>
    /// A simple structure that represents a 4-channel color.
    /// </summary>
    [MessagePackObject]
    public struct Color
    {
        /// <summary>
        /// The red channel of the color.
        /// </summary>
        [Key(0)]
        public byte R { get; set; }

        /// <summary>
        /// The green channel of the color.
        /// </summary>
        [Key(1)]
        public byte G { get; set; }

        /// <summary>
        /// The blue channel of the color.
        /// </summary>
        [Key(2)]
        public byte B { get; set; }

        /// <summary>
        /// The alpha channel of the color.
        /// </summary>
        [Key(3)]
        public byte A { get; set; }
    }

    /// <summary>
    /// A user state, which includes the timestamp, pose and other inputs by the user.
    /// </summary>
    [MessagePackObject]
    public class UserState
    {
        /// <summary>
        /// The timestamp or time stamp of when the state was measured. The value is represented in Unix machine ticks.
        /// </summary>
        [Key(0)]
        public int? Timestamp { get; set; }

        /// <summary>
        /// The pose of the user.
        /// </summary>
        [Key(1)]
        public Transform Pose { get; set; }

        /// <summary>
        /// 2D and 3D spatial user interactor inputs.
        /// </summary>
        [Key(2)]
        public Dictionary<string, Interactor> Interactors { get; set; }

        /// <summary>
        /// DEPRECATED: Use interactors instead.
        /// </summary>
        [System.Obsolete("Use interactors instead.")]
        [Key(3)]
        public Dictionary<string, Controller> Controllers { get; set; }

        /// <summary>
        /// Hand joint data of the joints of the user.
        /// </summary>
        [Key(4)]
        public Dictionary<string, Hand> Hands { get; set; }

        /// <summary>
        /// A lookup of section transforms by containing document id.
        /// </summary>
        [Key(5)]
        public Dictionary<string, Transform> DocumentTransforms { get; set; }
    }
}
