/*
 * Wraps an XRDevice for Grasshopper. The preview shades the device's transformed model mesh when
 * one exists, and otherwise draws axes at the device pose. The bounding box and the mesh casts
 * follow the same choice, while the remaining casts come from the pose through
 * UserUtils.CastTransform.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Callaro.RhinoCore
{
  public class XRDeviceGoo : GH_GeometricGoo<XRDevice>, IGH_PreviewData
  {
    /// <summary>
    /// With a mesh this is the mesh's fast, non-accurate box. Without one it is a box of half-size
    /// 0.1 metres, in document units, around the pose origin.
    /// </summary>
    public override BoundingBox Boundingbox => Value.Geometry?.GetBoundingBox(false) ?? UserUtils.Centerbox(Value.Transform.ToPoint(), 0.1 * Conversion.ScaleToRhino);

    public override string TypeName => $"XR Device ({Value?.DeviceType})";

    public override string TypeDescription => "An XR Device.";

    public BoundingBox ClippingBox => Boundingbox;

    #region Constructors

    public XRDeviceGoo()
    {
    }

    public XRDeviceGoo(XRDevice device)
    {
      m_value = device;
    }

    #endregion

    public void DrawViewportMeshes(GH_PreviewMeshArgs args)
    {
      if (Value.Geometry != null)
      {
        args.Pipeline.DrawMeshShaded(Value.Geometry, args.Material);
      }
    }

    /// <inheritdoc />
    public void DrawViewportWires(GH_PreviewWireArgs args)
    {
      // Axes are drawn only when no mesh is shaded, so exactly one of the two previews shows.
      if (Value.Geometry == null)
      {
        args.Pipeline.DrawAxis(
          Value.Transform.ToPlane(),
          0.1 * Conversion.ScaleToRhino,
          args.Color);
      }
    }

    /// <summary>
    /// Deep-copies the device, though the copy still shares the untransformed model mesh.
    /// </summary>
    public override IGH_GeometricGoo DuplicateGeometry() => new XRDeviceGoo(Value.Duplicate());

    public override BoundingBox GetBoundingBox(Transform xform)
    {
      var temp = Boundingbox;
      var bb = new BoundingBox(temp.Min, temp.Max);
      bb.Transform(xform);

      return bb;
    }

    public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => new GH_Plane(Value.Transform.ToPlane());

    public override string ToString() => $"XR Device ({Value?.DeviceType})";

    public override IGH_GeometricGoo Transform(Transform xform)
    {
      Value.TransformGeometry(xform);
      return this;
    }

    public override bool CastTo<Q>(ref Q target)
    {
      var qType = typeof(Q);

      // A device type without a model mesh has no Geometry, so its mesh casts fail.
      if (qType == typeof(Mesh) && Value.Geometry != null)
      {
        // A shallow duplicate is handed out instead of the cached transformed mesh itself.
        target = (Q)(object)Value.Geometry.DuplicateShallow();
        return true;
      }

      if (qType == typeof(GH_Mesh) && Value.Geometry != null)
      {
        target = (Q)(object)new GH_Mesh(Value.Geometry.DuplicateShallow() as Mesh);
        return true;
      }

      // Any other target, or a mesh target with no geometry, falls back to the pose-based casts.
      return UserUtils.CastTransform(Value.Transform, out target);
    }
  }
}
