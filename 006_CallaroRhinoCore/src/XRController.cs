/*
 * Models one tracked XR controller for a user, with XRControllerGoo wrapping a copy of it for
 * Grasshopper. Set is the update path from incoming schema data. It snapshots the prior state with
 * Duplicate when Updated has listeners, applies the fields that are present, and raises Updated
 * with the snapshot and the live object. Poses are mapped into document coordinates through the
 * owner's TransformToDocumentCoordinates. The goo draws axes at the pose and casts through
 * UserUtils.CastTransform.
 */
using Callaro.Schema;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using Transform = Rhino.Geometry.Transform;

namespace Callaro.RhinoCore
{
  public class XRController : IXRUserObject, IXRGooable<XRControllerGoo>, IXRHanded
  {
    /// <summary>
    /// The first argument is a copy taken before the change, and the second is this live instance.
    /// </summary>
    public event Action<XRController, XRController> Updated;
    public DateTime CreationTime { get; private set; } = DateTime.Now;
    public DateTime TrackingStartTime { get; private set; }
    public Handedness Handedness { get; private set; }
    public bool IsLeftHanded => Handedness == Handedness.Left;
    public bool IsRightHanded => Handedness == Handedness.Right;
    public Transform Transform { get; private set; }
    public XRUser Owner { get; private set; }
    public XRControllerGoo ToGoo() => new XRControllerGoo(Duplicate());

    public string Id { get; private set; }

    public ControllerType Type { get; private set; }

    public bool IsTracked { get; private set; }

    internal XRController(XRUser owner, string id)
    {
      Id = id;

      Owner = owner;
    }

    /// <summary>
    /// A null message means tracking was lost, and an already untracked controller ignores it
    /// without raising Updated. On loss, IsTracked turns false but the last Transform, Handedness
    /// and Type stay. While tracked, only fields present in the message overwrite, so an absent
    /// Pose keeps the previous transform.
    /// </summary>
    internal void Set(Controller obj)
    {
      if (IsTracked == false && obj == null) return;

      var oldController = Updated != null ? Duplicate() : null;
      var wasTracked = IsTracked;

      this.IsTracked = obj != null;

      if (this.IsTracked)
      {
        // Tracking start is reset on each untracked-to-tracked change, listened to or not.
        if (!wasTracked)
        {
          TrackingStartTime = DateTime.Now;
        }

        if (obj.Pose != null)
        {
          // RhinoCommon applies the right operand first, so the raw pose is applied and then
          // mapped into document coordinates.
          Transform = Owner.TransformToDocumentCoordinates * Conversion.ParseTransform(obj.Pose);
        }

        if (obj.Handedness.HasValue)
        {
          // This enum cast works by numeric value, so the schema and local enums must keep the
          // same numbering.
          Handedness = (Handedness)obj.Handedness.Value;
        }

        if (obj.Type.HasValue)
        {
          Type = (ControllerType)obj.Type.Value;
        }
      }

      Updated?.Invoke(oldController, this);
    }

    /// <summary>
    /// The copy shares Owner and Id but gets no Updated subscribers, because the initializer builds
    /// a fresh instance.
    /// </summary>
    public XRController Duplicate() => new XRController(Owner, Id)
    {
      Transform = Transform,
      Handedness = Handedness,
      Type = Type,
      IsTracked = IsTracked,
      CreationTime = CreationTime,
      TrackingStartTime = TrackingStartTime
    };

    /// <summary>
    /// The new transform is left-multiplied, so it acts after the current pose in document space,
    /// and the object is changed in place.
    /// </summary>
    public void TransformGeometry(Transform xform) => this.Transform =  xform * Transform;

    /// <summary>
    /// The lookup uses this controller's current Handedness, which keeps its default value until a
    /// message supplies one.
    /// </summary>
    public bool TryGetInteractor(out XRInteractor found)
     => UserUtils.TryGetInteractor(Owner, Handedness, out found);

    public bool TryGetHand(out XRHand found)
     => UserUtils.TryGetHand(Owner, Handedness, out found);
  }

  public class XRControllerGoo : GH_GeometricGoo<XRController>, IGH_PreviewData
  {
    /// <summary>
    /// A box of half-size 0.1 metres in document units, the length of the drawn axes.
    /// </summary>
    public override BoundingBox Boundingbox => UserUtils.Centerbox(Value.Transform.ToPoint(), 0.1 * Conversion.ScaleToRhino);

    public override string TypeName => $"XR Controller ({Value?.Type})";

    public override string TypeDescription => "An XR Controller.";

    public BoundingBox ClippingBox => Boundingbox;

    #region Constructors

    public XRControllerGoo()
    {
    }

    public XRControllerGoo(XRController controller)
    {
      m_value = controller;
    }

    #endregion

    public void DrawViewportMeshes(GH_PreviewMeshArgs args) { }

    /// <inheritdoc />
    public void DrawViewportWires(GH_PreviewWireArgs args)
      => args.Pipeline.DrawAxis(
        Value.Transform.ToPlane(),
        0.1 * Conversion.ScaleToRhino,
        args.Color);

    /// <summary>
    /// Deep-copies the controller, so transforming the copy leaves the original untouched.
    /// </summary>
    public override IGH_GeometricGoo DuplicateGeometry() => new XRControllerGoo(Value.Duplicate());

    /// <summary>
    /// BoundingBox.Transform returns the axis-aligned box enclosing the moved corners, which can be
    /// larger under rotation.
    /// </summary>
    public override BoundingBox GetBoundingBox(Transform xform)
    {
      var temp = Boundingbox;
      var bb = new BoundingBox(temp.Min, temp.Max);
      bb.Transform(xform);

      return bb;
    }

    /// <summary>
    /// The result is a plain GH_Plane at the current pose rather than a controller goo.
    /// </summary>
    public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => new GH_Plane(Value.Transform.ToPlane());

    public override string ToString() => $"XR Controller ({Value.Type})";

    /// <summary>
    /// Changes the wrapped controller itself and returns this same goo, so anything holding that
    /// XRController sees the new pose.
    /// </summary>
    public override IGH_GeometricGoo Transform(Transform xform)
    {
      Value.TransformGeometry(xform);
      return this;
    }

    public override bool CastTo<Q>(ref Q target) => UserUtils.CastTransform(Value.Transform, out target);
  }
}
