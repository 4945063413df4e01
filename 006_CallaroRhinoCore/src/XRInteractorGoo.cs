/*
 * Wraps an XRInteractor as Grasshopper goo that previews its ray, or only its pose point when the
 * ray has zero length, with heavier styles for selecting and hovering. The bounding box follows
 * the same split. Casts turn the ray into lines, vectors, curves, polylines or its end point, and
 * any other type goes to UserUtils.CastTransform on the pose. Transform changes the wrapped
 * interactor in place, while DuplicateGeometry wraps a duplicate.
 */
using Grasshopper.Kernel.Data;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Callaro.RhinoCore
{
  public class XRInteractorGoo : Grasshopper.Kernel.Types.GH_GeometricGoo<XRInteractor>, Grasshopper.Kernel.IGH_PreviewData
  {
    public override BoundingBox Boundingbox
    {
      get
      {
        if (!m_value.Ray.IsValid)
        {
          // A zero-length ray has no usable box, so a box from UserUtils.Centerbox around the pose
          // point, sized by 0.1 * Conversion.ScaleToRhino, is used instead.
          return UserUtils.Centerbox(m_value.Transform.ToPoint(), 0.1 * Conversion.ScaleToRhino);
        }
        return m_value.Ray.BoundingBox;
      }
    }

    public override string TypeName => $"XR Interactor ({ m_value?.Type})";
    public override string TypeDescription => "An XR Interactor.";
    public BoundingBox ClippingBox => Boundingbox;

    public XRInteractorGoo()
    {
    }

    public XRInteractorGoo(XRInteractor interactor)
    {
      m_value = interactor;
    }

    public void DrawViewportMeshes(GH_PreviewMeshArgs args)
    {
    }

    /// <summary>
    /// Selecting draws a double-thickness line with a size 8 control point at the ray end, hovering
    /// a normal line with a size 6 point, and idle a dotted line with a size 3 point; without a
    /// valid ray only the point is drawn, at the pose.
    /// </summary>
    public void DrawViewportWires(GH_PreviewWireArgs args)
    {
      if (m_value.IsSelecting)
      {
        if (m_value.Ray.IsValid)
        {
          args.Pipeline.DrawLine(m_value.Ray, args.Color, args.Thickness * 2);
          args.Pipeline.DrawPoint(m_value.Ray.To, PointStyle.RoundControlPoint, 8, args.Color);
        }
        else
        {
          args.Pipeline.DrawPoint(m_value.Transform.ToPoint(), PointStyle.RoundControlPoint, 8, args.Color);
        }
      }
      else if (m_value.IsHovering)
      {
        if (m_value.Ray.IsValid)
        {
          args.Pipeline.DrawLine(m_value.Ray, args.Color, args.Thickness);
          args.Pipeline.DrawPoint(m_value.Ray.To, PointStyle.RoundSimple, 6, args.Color);
        }
        else
        {
          args.Pipeline.DrawPoint(m_value.Transform.ToPoint(), PointStyle.RoundSimple, 6, args.Color);
        }
      }
      else
      {
        if (m_value.Ray.IsValid)
        {
          args.Pipeline.DrawDottedLine(m_value.Ray, args.Color);
          args.Pipeline.DrawPoint(m_value.Ray.To, PointStyle.RoundSimple, 3, args.Color);
        }
        else
        {
          args.Pipeline.DrawPoint(m_value.Transform.ToPoint(), PointStyle.RoundControlPoint, 3, args.Color);
        }
      }
    }

    public override IGH_GeometricGoo DuplicateGeometry()
    {
      return new XRInteractorGoo(m_value.Duplicate());
    }

    public override BoundingBox GetBoundingBox(Transform xform)
    {
      // Transforms the corners of the current box, so the result may be larger than the box of the
      // transformed ray.
      BoundingBox b = Boundingbox;
      BoundingBox result = new BoundingBox(b.Min, b.Max);
      result.Transform(xform);
      return result;
    }

    public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
    {
      return new GH_Plane(m_value.Transform.ToPlane());
    }

    public override string ToString()
    {
      return $"XR Interactor ({ m_value?.Type})";
    }

    public override IGH_GeometricGoo Transform(Transform xform)
    {
      m_value.TransformGeometry(xform);
      return this;
    }

    public override bool CastTo<Q>(ref Q target)
    {
      // A non-null target's runtime type takes precedence over Q.
      Type type = target == null ? typeof(Q) : target.GetType();

      if (type == typeof(Line))
      {
        target = (Q)(object)m_value.Ray;
        return true;
      }
      if (type == typeof(GH_Line))
      {
        target = (Q)(object)new GH_Line(m_value.Ray);
        return true;
      }

      if (type == typeof(Vector3d))
      {
        // The vector runs from the ray's start to its end and keeps the ray's length; it is not
        // unitized.
        target = (Q)(object)(m_value.Ray.To - m_value.Ray.From);
        return true;
      }
      if (type == typeof(GH_Vector))
      {
        target = (Q)(object)new GH_Vector((m_value.Ray.To - m_value.Ray.From));
        return true;
      }

      if (type == typeof(Curve))
      {
        target = (Q)(object)new PolylineCurve(new List<Point3d>() { m_value.Ray.From, m_value.Ray.To });
        return true;
      }
      if (type == typeof(GH_Curve))
      {
        target = (Q)(object)new GH_Curve(new PolylineCurve(new List<Point3d>() { m_value.Ray.From, m_value.Ray.To }));
        return true;
      }

      if (type == typeof(Polyline))
      {
        target = (Q)(object)new Polyline(new List<Point3d>() { m_value.Ray.From, m_value.Ray.To });
        return true;
      }

      // A point cast gives the ray's end, not the pose origin.
      if (type == typeof(Point3d))
      {
        target = (Q)(object)m_value.Ray.To;
        return true;
      }

      if (type == typeof(GH_Point))
      {
        target = (Q)(object)new GH_Point(m_value.Ray.To);
        return true;
      }
            
      return UserUtils.CastTransform<Q>(m_value.Transform, out target);
    }
  }
}
