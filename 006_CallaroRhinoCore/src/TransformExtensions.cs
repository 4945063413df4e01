/*
 * Stores a per-object transform in the object's attribute user dictionary and derives a point, a
 * plane and a rotation-translation-scale transform from a Transform. GetXRTransform returns the
 * identity when the key is missing or holds something other than a Transform.
 */
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Callaro.RhinoCore
{
  /// <summary>
  /// Collection of easily accesible functions related to XR transformations.
  /// </summary>
  static class TransformExtensions
  {
    const string XR_TRANSFORM_KEY = "XR_TRANSFORM";

    public static bool SetXRTransform(this RhinoObject obj, Transform xfm)
    {
      return obj.Attributes.UserDictionary.Set(XR_TRANSFORM_KEY, xfm);
    }

    public static bool ClearXRTransform(this RhinoObject obj)
    {
      return obj.Attributes.UserDictionary.Remove(XR_TRANSFORM_KEY);
    }

    public static Transform GetXRTransform(this RhinoObject obj)
    {
      if (obj.Attributes.UserDictionary.TryGetValue(XR_TRANSFORM_KEY, out var o) && o is Transform xfm)
      {
        return xfm;
      }
      else
      {
        return Transform.Identity;
      }
    }

    /// <summary>
    /// The world XY plane is moved by the input to capture rotation and translation, then combined
    /// with the per-axis scale; the product applies its right operand first, so scaling happens
    /// before the plane mapping. If the plane transform fails, a message is printed and the plane
    /// is used as it stands.
    /// </summary>
    public static Transform ToTRS(this Transform xfm)
    {
      var returnValue = Plane.WorldXY;

      if (!returnValue.Transform(xfm))
      {
        RhinoApp.WriteLine("Failed to get Plane2Plane transform");
      }

      var toPlane = Transform.PlaneToPlane(Plane.WorldXY, returnValue);

      var scale = xfm.GetScale();

      var scaleTransform = Transform.Scale(Plane.WorldXY, scale.X, scale.Y, scale.Z );

      var elementTransform = toPlane * scaleTransform;

      return elementTransform;
    }

    public static Point3d ToPoint(this Transform xfm)
    {
      // The image of the origin is the translation part of the transform.
      var x = Point3d.Origin;
      x.Transform(xfm);
      return x;
    }

    public static Plane ToPlane(this Transform xfm)
    {
      var pln = Plane.WorldXY;
      pln.Transform(xfm);
      return pln;
    }
  }
}
