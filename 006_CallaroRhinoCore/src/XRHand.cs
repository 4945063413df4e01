/*
 * Holds the latest tracked state of one hand belonging to an XRUser, updated from incoming Hand
 * messages through Set. Joint positions are reordered from the message's axis order and moved into
 * document coordinates with the owner's transform. Each update raises Updated with a snapshot
 * taken before the change. ToGoo and Duplicate give independent copies, so the live hand can keep
 * updating while a copy is passed on.
 */
using Callaro.Schema;
using Rhino.Geometry;
using System;
using System.Linq;
using Transform = Rhino.Geometry.Transform;

namespace Callaro.RhinoCore
{
  public class XRHand : IXRUserObject, IXRGooable<XRHandGoo>, IXRHanded
  {
    /// <summary>
    /// Raised after each update with the previous state and the updated hand.
    /// </summary>
    public event Action<XRHand, XRHand> Updated;

    /// <summary>
    /// If <see cref="IsTracked"/> is true, this records the time at which tracking started.
    /// </summary>
    public DateTime TrackingStartTime { get; private set; }

    public Handedness Handedness { get; private set; }
    public bool IsLeftHanded => Handedness == Handedness.Left;
    public bool IsRightHanded => Handedness == Handedness.Right;
    public HandType Type { get; private set; }
    public Point3d[] Joints { get; private set; }
    public XRUser Owner { get; private set; }
    public string Id { get; private set; }
    public bool IsTracked { get; private set; }
    public DateTime CreationTime { get; private set; } = DateTime.Now;

    internal XRHand(XRUser owner, string id)
    {
      Id = id;
      Owner = owner;
    }

    public XRHandGoo ToGoo()
    {
      return new XRHandGoo(Duplicate());
    }

    /// <summary>
    /// A null message stops tracking but keeps the last joints, handedness and type, and still
    /// raises Updated; a null message while already untracked does nothing. Fields absent from a
    /// message keep their previous values.
    /// </summary>
    internal void Set(Hand obj)
    {
      if (!IsTracked && obj == null)
        return;

      XRHand previous = Updated != null ? Duplicate() : null;
      var wasTracked = IsTracked;
      IsTracked = obj != null;

      if (IsTracked)
      {
        // Update start time.
        if (!wasTracked)
        {
          TrackingStartTime = DateTime.Now;
        }

        // Only update tracking info if correctly tracked.
        if (obj.Joints != null)
        {
          // Y and Z are swapped before the owner's transform is applied, so a joint at (1, 2, 3)
          // becomes (1, 3, 2) and is then transformed.
          Joints = obj.Joints.Select(x =>
          {
            var p = new Point3d(x.X, x.Z, x.Y);
            p.Transform(Owner.TransformToDocumentCoordinates);
            return p;
          }).ToArray();
        }

        if (obj.Handedness.HasValue)
          Handedness = (Handedness)obj.Handedness.Value;

        if (obj.Type.HasValue)
          Type = (HandType)obj.Type.Value;
      }

      Updated?.Invoke(previous, this);
    }

    /// <summary>
    /// The joints array is cloned so transforming the copy leaves this hand's joints intact;
    /// Updated subscribers are not carried over.
    /// </summary>
    public XRHand Duplicate()
    {
      return new XRHand(Owner, Id)
      {
        Joints = Joints?.Clone() as Point3d[],
        Handedness = Handedness,
        Type = Type,
        IsTracked = IsTracked,
        CreationTime = CreationTime,
        TrackingStartTime = TrackingStartTime
      };
    }

    public void TransformGeometry(Transform xfm)
    {
      if (Joints != null)
      {
        // Point3d is a struct, so each joint is copied out, transformed and written back; the
        // array is changed in place.
        for (int i = 0; i < Joints.Length; i++)
        {
          var joint = Joints[i];
          joint.Transform(xfm);
          Joints[i] = joint;
        }
      }
    }

    public bool TryGetInteractor(out XRInteractor found)
    {
      return UserUtils.TryGetInteractor(Owner, Handedness, out found);
    }

    public bool TryGetController(out XRController found)
    {
      return UserUtils.TryGetController(Owner, Handedness, out found);
    }

    /// <summary>
    /// Converts a Unity left-handed Y-up position to Rhino right-handed Z-up.
    /// </summary>
    Point3d ConvertPosition(Vector3 x)
    {
      var result = new Point3d(x.X, x.Z, x.Y);
      result.Transform(Owner.TransformToDocumentCoordinates);
      return result;
    }
  }
}
