/*
 * Holds one user's tracked marker: its id, type, label, side length and a pose built from two
 * transforms. Set applies a partial TrackableNode update and raises Updated with a
 * before-and-after pair. Duplicate makes the snapshots used for that pair and for Grasshopper
 * wrapping through ToGoo.
 */
using System;
using Newtonsoft.Json;

using Rhino;
using Rhino.Geometry;

using Callaro.Schema;
using Transform = Rhino.Geometry.Transform;

namespace Callaro.RhinoCore
{
    public class XRTrackable : IXRUserObject, IXRGooable<XRTrackableGoo>
    {


        public string Id { get; private set; }
        public TrackableType Type { get; private set; }
        public string Label { get; private set; }
        public Transform Transform
        {
            get
            {
                // Rhino multiplies right to left, so the pose applies the unscaled transform first
                // and then the relative origin set by SetRelativeOrigin.
                return m_origin * m_unscaledXfm;
            }
        }

        public double SideLength
        {
            get
            {
                return sideLengthMeters * Conversion.ScaleToRhino;
            }
        }

        public Rectangle3d Rectangle
        {
            get
            {
                // The square has one corner at the world origin and runs sideLengthMeters along +X
                // and +Y before the pose moves it.
                var rect = new Rectangle3d(Plane.WorldXY, sideLengthMeters, sideLengthMeters);
                rect.Transform(Transform);
                return rect;
            }
        }

        public DateTime CreationTime { get; private set; } = DateTime.Now;
        public DateTime UpdateTime { get; private set; } = DateTime.Now;

        public XRUser Owner { get; private set; }

        public XRTrackableGoo ToGoo()
        {
            return new XRTrackableGoo(Duplicate());
        }
        
        Transform m_unscaledXfm = Transform.Identity;
        Transform m_origin = Transform.Identity;

        internal XRTrackable() { }
        internal XRTrackable(XRUser owner, string id)
        {
            Id = id;
            Owner = owner;
        }

        public void SetRelativeOrigin(Transform xfm)
        {
            m_origin = xfm;
        }

        public event Action<XRTrackable, XRTrackable> Updated;

        internal void Set(TrackableNode obj)
        {
            // The snapshot is taken before any field changes, so Updated receives the old state
            // first and this live object second; null fields in obj leave the current value as it
            // is.
            var original = Duplicate();
            if (obj.Transform != null) m_unscaledXfm = Conversion.ParseTransform(obj.Transform);
            if (obj.SideLength != null) sideLengthMeters = obj.SideLength.Value;
            if (obj.TrackableType != null) Type = (TrackableType)obj.TrackableType.Value;
            if (obj.Label != null) Label = obj.Label;
            UpdateTime = DateTime.Now;

            Updated?.Invoke(original, this);
        }

        double sideLengthMeters;

        public XRTrackable Duplicate()
        {
            // UpdateTime is not copied, so the copy's value is the time of duplication; Updated
            // handlers are not carried over either.
            return new XRTrackable(Owner, Id)
            { m_origin = m_origin, m_unscaledXfm = m_unscaledXfm, Type = Type, CreationTime = CreationTime, Label = Label, sideLengthMeters = sideLengthMeters };
        }

        public void TransformGeometry(Transform xfm)
        {
            // Left-multiplying applies xfm after the current unscaled transform but still before
            // the origin in Transform.
            m_unscaledXfm = xfm * m_unscaledXfm;
        }
    }

}
