/*
 * Provides shared helpers for the XR wrapper types. They draw a plane's three axes as arrows,
 * build a cube-shaped box around a point, convert a transform into whichever Rhino or Grasshopper
 * type a cast asks for, and find a user's tracked hand, controller or interactor for one side. The
 * goo classes route their wire preview, bounding box and CastTo through the first three helpers.
 * The object classes call the lookups to reach the input on their own side.
 */
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;

namespace Callaro.RhinoCore
{
  static class UserUtils
  {
    /// <summary>
    /// Each arrow starts at the plane origin and runs along one axis for size units, because the
    /// Line constructor takes a start point and a span vector. A null color gives each axis Rhino's
    /// matching grid axis color, while a given color paints all three the same.
    /// </summary>
    public static void DrawAxis(this DisplayPipeline display, Plane p, double size, Color? color)
    {
      display.DrawArrow(new Line(p.Origin, p.XAxis * size), color ?? ApplicationSettings.AppearanceSettings.GridXAxisLineColor);
      display.DrawArrow(new Line(p.Origin, p.YAxis * size), color ?? ApplicationSettings.AppearanceSettings.GridYAxisLineColor);
      display.DrawArrow(new Line(p.Origin, p.ZAxis * size), color ?? ApplicationSettings.AppearanceSettings.GridZAxisLineColor);
    }

    public static BoundingBox Centerbox(Point3d ctr, double size)
    {
      // Size is already in document units, as the callers scale it like the axes they draw.
      // The box spans the size on each side, e.g. a center at 0 with size 0.1 gives -0.1 to 0.1.
      return new BoundingBox
      (
        ctr.X - size, ctr.Y - size, ctr.Z - size,
        ctr.X + size, ctr.Y + size, ctr.Z + size
      );
    }

    /// <summary>
    /// Only eight exact target types match, and any other Q returns false with a default target.
    /// Plane targets are WorldXY moved by the transform. Point and vector targets are the
    /// transformed world origin, so they keep only the translation part. For example, a translation
    /// by (1,2,3) yields the point (1,2,3) and the vector (1,2,3).
    /// </summary>
    public static bool CastTransform<Q>(Transform xfm, out Q target)
    {
      var qType = typeof(Q);

      if (qType == typeof(Plane))
      {
        var plane = Plane.WorldXY;
        plane.Transform(xfm);

        target = (Q)(object)plane;
        return true;
      }

      if (qType == typeof(GH_Plane))
      {
        var plane = Plane.WorldXY;
        plane.Transform(xfm);

        target = (Q)(object)new GH_Plane(plane);
        return true;
      }

      if (qType == typeof(Point3d))
      {
        var point = new Point3d();
        point.Transform(xfm);

        target = (Q)(object)point;
        return true;
      }

      if (qType == typeof(GH_Point))
      {
        var point = new Point3d();
        point.Transform(xfm);

        target = (Q)(object)new GH_Point(point);
        return true;
      }

      if (qType == typeof(Vector3d))
      {
        var point = new Point3d();
        point.Transform(xfm);

        target = (Q)(object)new Vector3d(point);
        return true;
      }

      if (qType == typeof(GH_Vector))
      {
        var point = new Point3d();
        point.Transform(xfm);

        target = (Q)(object)new GH_Vector(new Vector3d(point));
        return true;
      }

      if (qType == typeof(Transform))
      {
        target = (Q)(object)xfm;
        return true;
      }

      if (qType == typeof(GH_Transform))
      {
        target = (Q)(object)new GH_Transform(xfm);
        return true;
      }

      target = default;
      return false;
    }

    /// <summary>
    /// Returns the first entry in enumeration order that is non-null, tracked and on the requested
    /// side. If none qualifies, found is null and the result is false.
    /// </summary>
    public static bool TryGetHand(this XRUser user, Handedness handedness, out XRHand found)
    {
      foreach (var kv in user.Hands)
      {
        var value = kv.Value;

        if (value is null) continue;
        if (!value.IsTracked) continue;
        if (value.Handedness != handedness) continue;

        found = value;
        return true;
      }

      found = null;
      return false;
    }

    /// <summary>
    /// Applies the same filter and result rules as TryGetHand, over the user's controllers.
    /// </summary>
    public static bool TryGetController(this XRUser user, Handedness handedness, out XRController found)
    {
      foreach (var kv in user.Controllers)
      {
        var value = kv.Value;

        if (value is null) continue;
        if (!value.IsTracked) continue;
        if (value.Handedness != handedness) continue;

        found = value;
        return true;
      }

      found = null;
      return false;
    }

    /// <summary>
    /// Applies the same filter and result rules as TryGetHand, over the user's interactors.
    /// </summary>
    public static bool TryGetInteractor(this XRUser user, Handedness handedness, out XRInteractor found)
    {
      foreach (var kv in user.Interactors)
      {
        var value = kv.Value;

        if (value is null) continue;
        if (!value.IsTracked) continue;
        if (value.Handedness != handedness) continue;

        found = value;
        return true;
      }

      found = null;
      return false;
    }
  }
}
