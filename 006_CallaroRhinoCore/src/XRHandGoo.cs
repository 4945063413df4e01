/*
 * Wraps an XRHand as Grasshopper goo whose preview draws the joints as round points, whose
 * bounding box encloses the joints, and which casts to a point or point cloud. Transform and Morph
 * change the wrapped hand's joints in place and return this goo, while DuplicateGeometry wraps a
 * duplicated hand.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Linq;

namespace Callaro.RhinoCore
{
  public class XRHandGoo : GH_GeometricGoo<XRHand>, IGH_PreviewData
  {
    public override BoundingBox Boundingbox
    {
      get
      {
        // A hand that has never received joints gives BoundingBox.Unset.
        if (m_value.Joints != null)
        {
          return new BoundingBox(m_value.Joints);
        }
        else
        {
          return BoundingBox.Unset;
        }
      }
    }

    public override string TypeName => $"XR Hand ({ m_value?.Type})";
    public override string TypeDescription => "An XR Hand.";
    public BoundingBox ClippingBox => Boundingbox;

    public XRHandGoo()
    {
    }

    public XRHandGoo(XRHand hand)
    {
      m_value = hand;
    }

    public void DrawViewportMeshes(GH_PreviewMeshArgs args)
    {
    }

    public void DrawViewportWires(GH_PreviewWireArgs args)
    {
      if (m_value.Joints == null)
        return;

      args.Pipeline.DrawPoints(m_value.Joints, PointStyle.RoundSimple, args.Thickness * 2, args.Color);
    }

    public override IGH_GeometricGoo DuplicateGeometry()
    {
      return new XRHandGoo(m_value.Duplicate());
    }

    public override BoundingBox GetBoundingBox(Transform xform)
    {
      // Transforms the corners of the joint box rather than the joints, so the result can be
      // larger than a box fitted to the transformed joints.
      BoundingBox b = Boundingbox;
      BoundingBox result = new BoundingBox(b.Min, b.Max);
      result.Transform(xform);
      return result;
    }

    public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
    {
      if (m_value.Joints != null)
      {
        for (int i = 0; i < m_value.Joints.Length; i++)
        {
          var joint = m_value.Joints[i];
          joint = xmorph.MorphPoint(joint);
          m_value.Joints[i] = joint;
        }
      }

      return this;
    }

    public override string ToString()
    {
      return $"XR Hand ({ m_value?.Type})";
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

      if (type == typeof(Point3d))
      {
        // The first joint stands for the whole hand; with no joints the cast still succeeds,
        // giving Point3d.Unset.
        if ((m_value.Joints?.Length ?? 0) > 0)
        {
          target = (Q)(object)m_value.Joints[0];
        }
        else
        {
          target = (Q)(object)Point3d.Unset;
        }

        return true;
      }

      if (type == typeof(GH_Point))
      {
        if ((m_value.Joints?.Length ?? 0) > 0)
        {
          target = (Q)(object)new GH_Point(m_value.Joints[0]);
        }
        else
        {
          target = (Q)(object)new GH_Point(Point3d.Unset);
        }

        return true;
      }

      if (type == typeof(PointCloud))
      {
        // With no joints this yields an empty cloud instead of failing; types not handled here
        // return false without trying the base cast.
        var result = new PointCloud(m_value.Joints ?? new Point3d[0]);
        target = (Q)(object)result;
        return true;
      }

      return false;
    }
  }
}
