/*
 * Wraps an XRTrackable as Grasshopper geometric data, so it can pass through Grasshopper
 * parameters and preview as a square outline in the viewport. Every geometric query, drawing and
 * cast is rebuilt on each call from the wrapped trackable's Rectangle or Transform. Those paths
 * don't check m_value for null, though the name and text members do. Copies go through
 * XRTrackable.Duplicate, while Transform edits the wrapped trackable in place.
 */
using System;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Display;

using RhinoBox = Rhino.Geometry.BoundingBox;
using GHGoo = Grasshopper.Kernel.Types.IGH_GeometricGoo;


namespace Callaro.RhinoCore
{
    public class XRTrackableGoo : GH_GeometricGoo<XRTrackable>, IGH_PreviewData
    {
        public XRUser Owner
        {
            get { return m_value?.Owner; }
        }

        public override RhinoBox Boundingbox
        {
            // Recomputed from the transformed square on each access, so it follows any later Set
            // or Transform.
            get { return m_value.Rectangle.BoundingBox; }
        }
        public override string TypeName
        {
            get
            {
                return $"XR Trackable ({m_value?.Type}) [{m_value?.Label}]";
            }
        }
        public override string TypeDescription
        {
            get
            {
                return "An XR Trackable.";
            }
        }

        public RhinoBox ClippingBox
        {
            get
            {
                return Boundingbox;
            }
        }

        public XRTrackableGoo() { }
        public XRTrackableGoo(XRTrackableGoo other)
        {
            // Copies the other goo's trackable, so the two no longer share state; a null value
            // stays null.
            m_value = other.Value?.Duplicate();
        }
        public XRTrackableGoo(XRTrackable trackable)
        {
            m_value = trackable;
        }

        /// <summary>
        /// Draws nothing, so the trackable previews only as the wire outline below.
        /// </summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
        }

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            args.Pipeline.DrawPolyline(m_value.Rectangle.ToPolyline(), args.Color, args.Thickness);
        }

        public override IGH_GeometricGoo DuplicateGeometry()
        {
            return new XRTrackableGoo(m_value.Duplicate());
        }

        public override RhinoBox GetBoundingBox(Transform xform)
        {
            var bb = Boundingbox;
            // The box is copied and then transformed, which leaves the trackable itself unchanged.
            var result = new RhinoBox(bb.Min, bb.Max);
            result.Transform(xform);
            return result;
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            // Returns a plane built from the trackable's current transform in place of a
            // trackable.
            return new GH_Plane(m_value.Transform.ToPlane());
        }

        public override string ToString()
        {
            // QR code trackables show only their label; other types show both type and label.
            if (m_value?.Type == TrackableType.QRCode)
                return m_value.Label;

            return $"XR Trackable ({m_value?.Type}) [{m_value?.Label}]";
        }

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            // Changes the wrapped trackable in place and returns this same goo, unlike
            // DuplicateGeometry, which returns a separate copy.
            m_value.TransformGeometry(xform);
            return this;
        }

        public override bool CastTo<Q>(ref Q target)
        {
            // A non-null target is matched by its runtime type, otherwise Q is used. For example,
            // a null GH_Curve target yields a new GH_Curve around the square's closed polyline.
            Type type = target?.GetType() ?? typeof(Q);

            if (type == typeof(Rectangle3d))
            {
                target = (Q)(object)m_value.Rectangle;
                return true;
            }
            else if (type == typeof(GH_Rectangle))
            {
                target = (Q)(object)new GH_Rectangle(m_value.Rectangle);
                return true;
            }
            else if (type == typeof(Curve))
            {
                target = (Q)(object)new PolylineCurve(m_value.Rectangle.ToPolyline());
                return true;
            }
            else if (type == typeof(GH_Curve))
            {
                target = (Q)(object)new GH_Curve(new PolylineCurve(m_value.Rectangle.ToPolyline()));
                return true;
            }
            else if (type == typeof(Polyline))
            {
                target = (Q)(object)new Polyline(m_value.Rectangle.ToPolyline());
                return true;
            }
            else if (type == typeof(Mesh))
            {
                target = (Q)(object)Mesh.CreateFromClosedPolyline(new Polyline(m_value.Rectangle.ToPolyline()));
                return true;
            }
            else if (type == typeof(GH_Mesh))
            {
                target = (Q)(object)new GH_Mesh(Mesh.CreateFromClosedPolyline(new Polyline(m_value.Rectangle.ToPolyline())));
                return true;
            }
            // Any other target type is handed to UserUtils.CastTransform together with the
            // trackable's transform.
            return UserUtils.CastTransform(m_value.Transform, out target);
        }
    }
}
