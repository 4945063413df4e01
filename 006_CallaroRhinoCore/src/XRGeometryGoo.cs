/*
 * Wraps geometry received from a device as Grasshopper goo, keeping the received geometry apart
 * from the result that is previewed and handed on. The result, m_value, is built lazily by
 * EnsureGeometry from m_source and two transforms. Invalidate clears it whenever the source or
 * either transform changes, so the next read of Value, a bounding box or a preview rebuilds it.
 * Casts hand out shallow duplicates of that result, and copies keep the Id, owner and detection
 * time of the goo they came from.
 */
using System;
using System.Timers;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Runtime;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Callaro.RhinoCore
{
  public class XRGeometryGoo : GH_GeometricGoo<GeometryBase>, IGH_PreviewData, IXRUserObject, IXRGooable<XRGeometryGoo>
  {
    /// <summary>
    /// Geometry as received or last set; the origin and node transforms are never baked into it,
    /// only into the cached m_value.
    /// </summary>
    private GeometryBase m_source;
    /// <summary>
    /// Both transforms start as identity, and while both stay identity EnsureGeometry uses m_source
    /// itself as the value without copying it.
    /// </summary>
    private Transform m_origin;
    private Transform m_nodeTransform;

    public XRUser Owner { get; }

    public XRGeometryGoo ToGoo()
    {
      return new XRGeometryGoo(this);
    }

    public string Id { get; }
    public GeometryBase Source => m_source;
    public override GeometryBase Value
    {
      get
      {
        EnsureGeometry();
        return m_value;
      }
    }
    public DateTime Detected { get; private set; } = DateTime.Now;

    internal XRGeometryGoo() { }

    internal XRGeometryGoo(XRUser owner, string id, GeometryBase geometry)
    {
      Id = id;
      Owner = owner;
      m_source = geometry;

      m_origin = Rhino.Geometry.Transform.Identity;
      m_nodeTransform = Rhino.Geometry.Transform.Identity;
    }

    /// <summary>
    /// The cached value is not copied, so the new goo rebuilds it on first read; the source is a
    /// shallow duplicate, so transforming one copy's source leaves the other's alone.
    /// </summary>
    internal XRGeometryGoo(XRGeometryGoo other)
    {
      Id = other.Id;
      Owner = other.Owner;
      m_source = other.m_source.DuplicateShallow();

      m_origin = other.m_origin;
      Detected = other.Detected;
      m_nodeTransform = other.m_nodeTransform;
    }

    public override BoundingBox Boundingbox
    {
      get
      {
        EnsureGeometry();
        return m_value.GetBoundingBox(false);
      }
    }

    public override string TypeName
    {
      get
      {
        return "XR Geometry";
      }
    }

    public override string TypeDescription
    {
      get
      {
        return "Geometry received from a connected device";
      }
    }

    public BoundingBox ClippingBox => Boundingbox;

    public override IGH_GeometricGoo DuplicateGeometry()
    {
      return new XRGeometryGoo(this);
    }

    public override BoundingBox GetBoundingBox(Transform xform)
    {
      EnsureGeometry();
      return m_value.GetBoundingBox(xform);
    }

    public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
    {
      return null;
    }

    public override string ToString()
    {
      return "XR Geometry (" + m_source.GetType().Name + ")";
    }

    /// <summary>
    /// Bakes xfm into the source, beneath the origin and node transforms that EnsureGeometry
    /// applies later. The source is shallow-duplicated first so the geometry it came from is left
    /// unchanged. This goo itself is changed and returned, and identity returns early without
    /// clearing the cache.
    /// </summary>
    public override IGH_GeometricGoo Transform(Transform xfm)
    {
      if (xfm == Rhino.Geometry.Transform.Identity)
        return this;

      m_source = m_source.DuplicateShallow();
      m_source.Transform(xfm);
      Invalidate();

      return this;
    }

    public void SetGeometry(GeometryBase geometry)
    {
      m_source = geometry;
      Invalidate();
    }

    public void SetRelativeOrigin(Transform xfm)
    {
      // Changes within Conversion.ScaleToRhino * 0.001 in every matrix entry are ignored, so small
      // jitter between updates does not clear the cache and force a rebuild; SetNodeTransform uses
      // the same tolerance.
      if (!xfm.EpsilonEquals(m_origin, Conversion.ScaleToRhino * 0.001))
      {
        m_origin = xfm;
        Invalidate();
      }
    }

    public void SetNodeTransform(Transform xfm)
    {
      if (!xfm.EpsilonEquals(m_nodeTransform, Conversion.ScaleToRhino * 0.001))
      {
        m_nodeTransform = xfm;
        Invalidate();
      }
    }

    private void Invalidate()
    {
      m_value = null;
    }

    public void EnsureGeometry()
    {
      if (m_value != null)
        return;

      // In the product m_origin * m_nodeTransform the node transform acts on the geometry first
      // and the origin second; working on a copy keeps m_source untouched.
      if (m_origin != Rhino.Geometry.Transform.Identity || m_nodeTransform != Rhino.Geometry.Transform.Identity)
      {
        m_value = m_source.DuplicateShallow();
        m_value.Transform(m_origin * m_nodeTransform);
      }
      else
      {
        m_value = m_source;
      }
    }

    public void DrawViewportWires(GH_PreviewWireArgs args)
    {
      // Call this method to ensure geometry is valid before use in methods
      EnsureGeometry();

      // For Point Cloud geometry
      if (Value is PointCloud pointCloud)
      {
        // Clouds with per-point colours keep those colours, others take the single preview colour;
        // geometry other than a point cloud draws no wires.
        if (pointCloud.ContainsColors)
        {
          args.Pipeline.DrawPointCloud(pointCloud, args.Thickness);
        }
        else
        {
          args.Pipeline.DrawPointCloud(pointCloud, args.Thickness, args.Color);
        }
      }
    }

    public void DrawViewportMeshes(GH_PreviewMeshArgs args)
    {
      // Call this method to ensure geometry is valid before use in methods
      EnsureGeometry();

      // For Mesh geometry
      if (args.Pipeline.SupportsShading)
      {
        if (Value is Mesh mesh)
        {
          args.Pipeline.DrawMeshShaded(mesh, args.Material);
        }
      }
    }

    /// <summary>
    /// Each case matches Q exactly and hands out a shallow duplicate, so a receiver that edits its
    /// copy does not change the cached value; other types, or a value of the wrong kind, fall
    /// through to the base cast.
    /// </summary>
    public override bool CastTo<Q>(ref Q target)
    {
      if (typeof(Q) == typeof(Rhino.Geometry.PointCloud))
      {
        var geo = Value as PointCloud;
        if (geo != null)
        {
          target = (Q)(object)(geo.DuplicateShallow() as PointCloud);
          return true;
        }
      }

      if (typeof(Q) == typeof(GH_PointCloud))
      {
        var geo = Value as PointCloud;
        if (geo != null)
        {
          target = (Q)(object)(new GH_PointCloud(geo.DuplicateShallow() as PointCloud));
          return true;
        }
      }

      if (typeof(Q) == typeof(Rhino.Geometry.Mesh))
      {
        var geo = (Value as Mesh);
        if (geo != null)
        {
          target = (Q)(object)(geo.DuplicateShallow() as Mesh);
          return true;
        }
      }

      if (typeof(Q) == typeof(Grasshopper.Kernel.Types.GH_Mesh))
      {
        var geo = Value as Mesh;
        if (geo != null)
        {
          target = (Q)(object)(new Grasshopper.Kernel.Types.GH_Mesh(geo.DuplicateShallow() as Mesh));
          return true;
        }
      }

      return base.CastTo(ref target);
    }
  }
}
