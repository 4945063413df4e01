/*
 * Tracks one interactor of an XRUser and turns its per-frame messages into gesture events. Set
 * snapshots the current state with Duplicate and applies the message. UpdateTransientStates then
 * compares snapshot and updated state to fill TransientState with this update's events before
 * Updated is raised with both. Selecting, hovering, dragging and holding persist between updates,
 * while TransientState is rebuilt from None each time. Timings compare Owner.UpdateTime, read as
 * milliseconds, against XRSettings durations in seconds.
 */
using Callaro.Schema;
using Grasshopper.Kernel.Types.Transforms;
using Rhino.Geometry;
using System;
using Transform = Rhino.Geometry.Transform;

namespace Callaro.RhinoCore
{
  public class XRInteractor : IXRUserObject, IXRGooable<XRInteractorGoo>, IXRHanded
  {
    /// <summary>
    /// Raised after each update with the previous state and the updated interactor.
    /// </summary>
    public event Action<XRInteractor, XRInteractor> Updated;

    /// <summary>
    /// If <see cref="IsTracked"/> is true, this records the time at which tracking started.
    /// </summary>
    public DateTime TrackingStartTime { get; private set; }

    public Transform Transform { get; private set; }
    public Handedness Handedness { get; private set; }
    public bool IsLeftHanded => Handedness == Handedness.Left;
    public bool IsRightHanded => Handedness == Handedness.Right;
    public bool IsTracked { get; private set; }
    public bool IsSelecting { get; private set; }
    public int SelectStartTime { get; private set; }
    public bool IsHovering { get; private set; }
    public bool IsRay => Type == InteractorType.ControllerRay || Type == InteractorType.TouchRay || Type == InteractorType.HandRay || Type == InteractorType.Gaze || Type == InteractorType.EyeGaze;
    public bool IsGaze => Type == InteractorType.Gaze || Type == InteractorType.EyeGaze;
    public string TargetId { get; private set; }//happens if raycast intersecting an object
    public string TargetOwnerId { get; private set; }
    public double Length { get; private set; }
    /// <summary>
    /// A segment along the pose's local Y axis, Length long: with an identity Transform and Length
    /// 2 it runs from (0,0,0) to (0,2,0). A zero Length gives a degenerate, invalid line.
    /// </summary>
    public Line Ray
    {
      get
      {
        Line result = new Line(0, 0, 0, 0, Length, 0);
        result.Transform(Transform);
        return result;
      }
    }

    public string Id { get; private set; }
    public InteractorType Type { get; private set; }

    /// <summary>
    /// Pose with the per-axis scale from Conversion.GetScale divided back out; that scale acts
    /// about the world origin after Transform, so the origin is rescaled too. Drag detection
    /// measures distance between these origins.
    /// </summary>
    Plane UnscaledPose
    {
      get
      {
        Vector3d scale = Conversion.GetScale(Transform);
        return (Transform.Scale(Plane.WorldXY, 1 / scale.X, 1 / scale.Y, 1 / scale.Z) * Transform).ToPlane();
      }
    }
    public XRController Controller { get; private set; }
    public bool IsDragging { get; private set; }
    public bool IsHolding { get; private set; }
    public UpdateEvent TransientState { get; private set; }
    /// <summary>True if a drag action was started or restarted this frame.</summary>
    public bool IsDragEnter => TransientState.HasFlag(UpdateEvent.DragStart);
    public bool IsDragExit => TransientState.HasFlag(UpdateEvent.DragStop);
    /// <summary>True if a hold action has started this frame.</summary>
    public bool IsHoldEnter => TransientState.HasFlag(UpdateEvent.HoldStart);
    public bool IsHoldExit => TransientState.HasFlag(UpdateEvent.HoldStop);
    public bool IsTapping => TransientState.HasFlag(UpdateEvent.Tap);
    public bool IsPointerDown => TransientState.HasFlag(UpdateEvent.Press);
    public bool IsPointerUp => TransientState.HasFlag(UpdateEvent.Release);
    public bool IsHoverEnter => TransientState.HasFlag(UpdateEvent.HoverStart);
    public bool IsHoverExit => TransientState.HasFlag(UpdateEvent.HoverStop);
    public XRUser Owner { get; private set; }

    public XRInteractorGoo ToGoo()
    {
      return new XRInteractorGoo(Duplicate());
    }

    Plane selectStartUnscaledPose;

    public DateTime CreationTime { get; private set; } = DateTime.Now;

    internal XRInteractor(XRUser owner, string id)
    {
      Id = id;
      Owner = owner;
    }

    /// <summary>
    /// A null message marks the interactor untracked and clears its persistent flags, but transient
    /// events are still computed and Updated still raised, so losing tracking while selecting
    /// reports a release. A null message while already untracked does nothing.
    /// </summary>
    internal void Set(Interactor obj)
    {
      if (!IsTracked && obj == null)
        return;

      var state = Duplicate();
      IsTracked = obj != null;

      if (IsTracked)
      {
        if (state?.IsTracked == false)
        {
          TrackingStartTime = DateTime.Now;
        }

        // pose
        if (obj.Pose != null)
        {
          // The parsed pose is applied first and the owner's document transform after it.
          Transform = Owner.TransformToDocumentCoordinates * Conversion.ParseTransform(obj.Pose);
        }

        // length
        if (obj.Length.HasValue)
          Length = obj.Length.Value;

        // handedness
        if (obj.Handedness.HasValue)
          Handedness = (Handedness)obj.Handedness.Value;

        // hovering
        if (obj.IsHoverActive.HasValue)
        {
          IsHovering = obj.IsHoverActive.Value;
        }

        // selecting
        if (obj.IsSelectActive.HasValue)
        {
          // Start time and start pose are recorded only on a false-to-true change, so they mark
          // the beginning of the current press.
          if (!IsSelecting && obj.IsSelectActive.Value)
          {
            SelectStartTime = Owner.UpdateTime;
            selectStartUnscaledPose = UnscaledPose;
          }

          IsSelecting = obj.IsSelectActive.Value;
        }

        // type
        if (obj.Type.HasValue)
          Type = (InteractorType)obj.Type.Value;

        // controller
        if (obj.ControllerId != null && Owner.Controllers.TryGetValue(obj.ControllerId, out var controller))
        {
          // Reached only when the id resolves in Owner.Controllers; otherwise the previous
          // Controller is kept.
          Controller = controller;
        }

        // Target ids are overwritten on every tracked update, becoming null when the message lacks
        // them.
        TargetOwnerId = obj.TargetOwnerId;
        TargetId = obj.TargetId;
      }
      else
      {
        ClearPersistentState();
      }

      UpdateTransientStates(state, this);
      Action<XRInteractor, XRInteractor> updated = Updated;
      updated?.Invoke(state, this);
    }

    void ClearTransientState()
    {
      TransientState = UpdateEvent.None;
    }

    void ClearPersistentState()
    {
      IsSelecting = false;
      IsHovering = false;
      IsDragging = false;
      IsHolding = false;
    }

    /// <summary>
    /// newState is this interactor, so setting IsDragging or IsHolding here changes newState.
    /// Nothing is inferred on a press's first frame, since oldState was not yet selecting. A drag
    /// starts once the unscaled origin has moved more than XRSettings.HoldThreshold from the press
    /// start and cancels any hold. A hold needs no drag and a press longer than
    /// XRSettings.HoldDuration; both last until selection ends.
    /// </summary>
    void InferDragHold(XRInteractor oldState, XRInteractor newState)
    {
      if (newState?.IsSelecting != true)
      {
        IsHolding = false;
        IsDragging = false;
      }
      else if (oldState.IsSelecting && newState.IsSelecting)
      {


        // drag ?
        if (!IsDragging)
        {
          if ((newState.selectStartUnscaledPose.Origin - newState.UnscaledPose.Origin).Length > XRSettings.HoldThreshold)
          {
            IsDragging = true;
            IsHolding = false;
          }
        }

        // hold ?
        if (!IsHolding && !IsDragging && TimeSpan.FromMilliseconds(Owner.UpdateTime - newState.SelectStartTime) > TimeSpan.FromSeconds(XRSettings.HoldDuration))
        {
          // A press recorded at UpdateTime 1000 and checked at 1600 has lasted 600 ms, so it holds
          // if HoldDuration is under 0.6 seconds.
          IsHolding = true;
        }
      }

      // Drag is flagged on every update while dragging, not only when it starts.
      if (IsDragging)
        TransientState |= UpdateEvent.Drag;
    }

    void UpdateTransientStates(XRInteractor oldState, XRInteractor newState)
    {
      ClearTransientState();

      // states
      InferDragHold(oldState, newState);

      // transitions
      if ((oldState?.IsDragging ?? false) != (newState?.IsDragging ?? false))
      {
        // Each persistent flag that differs between snapshot and updated state sets a start or
        // stop event; a hold turning into a drag sets HoldStop and DragStart together.
        if (newState?.IsDragging == true)
          TransientState |= UpdateEvent.DragStart;
        else
          TransientState |= UpdateEvent.DragStop;
      }
      if ((oldState?.IsHolding ?? false) != (newState?.IsHolding ?? false))
      {
        if (newState?.IsHolding == true)
          TransientState |= UpdateEvent.HoldStart;
        else
          TransientState |= UpdateEvent.HoldStop;
      }
      if ((oldState?.IsHovering ?? false) != (newState?.IsHovering ?? false))
      {
        if (newState?.IsHovering == true)
          TransientState |= UpdateEvent.HoverStart;
        else
          TransientState |= UpdateEvent.HoverStop;
      }
      if ((oldState?.IsSelecting ?? false) != (newState?.IsSelecting ?? false))
      {
        if (newState?.IsSelecting == true)
          TransientState |= UpdateEvent.Press;
        else
          TransientState |= UpdateEvent.Release;
      }

      // A release counts as a tap when the press, timed from oldState.SelectStartTime, was shorter
      // than XRSettings.TapDuration: press at 1000 and release at 1200 is 200 ms, a tap if
      // TapDuration exceeds 0.2 seconds. Release and Tap are then both set.
      if (TransientState.HasFlag(UpdateEvent.Release))
      {
        if (TimeSpan.FromMilliseconds(Owner.UpdateTime - oldState.SelectStartTime) < TimeSpan.FromSeconds(XRSettings.TapDuration))
          TransientState |= UpdateEvent.Tap;
      }
    }

    /// <summary>
    /// Copies the state but not Updated subscribers or the select start pose.
    /// </summary>
    public XRInteractor Duplicate()
    {
      return new XRInteractor(Owner, Id)
      {
        Transform = Transform,
        Length = Length,
        Handedness = Handedness,
        Type = Type,
        IsTracked = IsTracked,
        SelectStartTime = SelectStartTime,
        IsSelecting = IsSelecting,
        IsHovering = IsHovering,
        CreationTime = CreationTime,
        TrackingStartTime = TrackingStartTime,
        IsDragging = IsDragging,
        IsHolding = IsHolding,
        TransientState = TransientState,
        TargetId = TargetId,
        TargetOwnerId = TargetOwnerId,
        Controller = Controller
      };
    }

    /// <summary>
    /// xfm is applied after the current pose, changing this interactor in place.
    /// </summary>
    public void TransformGeometry(Transform xfm)
    {
      Transform = xfm * Transform;
    }

    public bool TryGetHand(out XRHand found)
    {
      return UserUtils.TryGetHand(Owner, Handedness, out found);
    }

    public bool TryGetController(out XRController found)
    {
      return UserUtils.TryGetController(Owner, Handedness, out found);
    }
  }
}
