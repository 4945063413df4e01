using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Callaro.RhinoCore.GrasshopperPlugin;

/// <summary>
/// Goo type for transform parameters that also accepts vectors, points, numbers and planes and
/// turns each into a transform.
/// </summary>
public class DynamicTransformGoo : GH_Transform
{
    public override bool CastFrom(object source)
    {
        // base.CastFrom(source) is still needed to fall back on when a cast fails.
        if (CastToTransform(source, out Transform xfm))
        {
            Value = xfm;
            return true;
        }

        // Falls back on the base transform casts when none of the recognized inputs matched.
        return base.CastFrom(source);
    }

    public override bool CastTo<Q>(ref Q target)
    {
        // Casts out of the transform are tried through the user helper first, then the base.
        if (UserUtils.CastTransform(Value, out target))
            return true;
        return base.CastTo(ref target);
    }

    /// <summary>
    /// A helper function to cast values from any of the recognized types to a transform.
    /// </summary>
    public static bool CastToTransform(object source, out Transform xfm)
    {
        // first check for a few straightforward cases: anything that can trivially be
        // converted into a transform without any additional context
        switch (source)
        {
            // point or number are handled as straight translations/scalings from the origin
            case GH_Vector num:
                // A vector becomes a pure translation, so (1,2,3) moves geometry by 1 in X, 2 in Y
                // and 3 in Z.
                xfm = Transform.Translation(num.Value);
                return true;
            case Vector3d point:
                xfm = Transform.Translation(point);
                return true;
            case GH_Point pt:
                xfm = Transform.Translation(new Vector3d(pt.Value));
                return true;
            case Point3d point:
                xfm = Transform.Translation(new Vector3d(point));
                return true;
            case GH_Number num:
                // A number is a uniform scale about the world origin, so 2 doubles sizes and 0
                // collapses everything onto the origin.
                xfm = Transform.Scale(Point3d.Origin, num.Value);
                return true;
            case double num:
                xfm = Transform.Scale(Point3d.Origin, num);
                return true;
            case GH_Plane pl:
                // A plane maps world XY onto it, combining the rotation into the plane's axes with
                // the move to its origin.
                xfm = Transform.PlaneToPlane(Plane.WorldXY, pl.Value);
                return true;
            case Plane pl:
                xfm = Transform.PlaneToPlane(Plane.WorldXY, pl);
                return true;
            case Transform trans:
                xfm = trans;
                return true;
            case GH_Transform trans:
                xfm = trans.Value;
                return true;
            default:
                // Unrecognized input leaves xfm at its default, which is all zeros rather than
                // identity, so callers must check the return value.
                xfm = default;
                return false;
        }
    }
}
