/*
 * Converts values between Rhino and Grasshopper geometry types and the Callaro schema types in
 * both directions, as extension methods, and compares transforms within a tolerance. Single-value
 * converters copy fields one by one. Each array overload allocates an output of the same length
 * and fills it element by element through the single-value method, so an empty input yields an
 * empty array. Rhino's double-precision points are narrowed to float on the way out and widened
 * back on the way in, so a round trip can lose precision.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Callaro.Schema;

namespace Callaro.RhinoCore
{
  using Color = Schema.Color;
  using Vector3 = Schema.Vector3;
  using TextJustification = Schema.TextJustification;

  /// <summary>
  /// Class containg logic concerning conversion between Rhino/Grasshopper and Callaro schema values.
  /// </summary>
  public static class Extensions
  {

    #region ToCallaro
    public static Vector3 ToCallaro(this Point3f v)
    {
      return new Schema.Vector3
      {
        X = v.X,
        Y = v.Y,
        Z = v.Z
      };
    }
    public static Vector3[] ToCallaro(this IList<Point3f> pts)
    {
      var o = new Vector3[pts.Count];
      for (int i = 0; i < pts.Count; i++)
      {
        o[i] = pts[i].ToCallaro();
      }

      return o;
    }

    /// <summary>
    /// Each coordinate is cast from double to float, so values beyond float precision are rounded;
    /// for example 1.0000000001 becomes 1.
    /// </summary>
    public static Vector3 ToCallaro(this Point3d v)
    {
      return new Schema.Vector3
      {
        X = (float)v.X,
        Y = (float)v.Y,
        Z = (float)v.Z
      };
    }
    public static Vector3[] ToCallaro(this IList<Point3d> pts)
    {
      var o = new Vector3[pts.Count];
      for (int i = 0; i < pts.Count; i++)
      {
        o[i] = pts[i].ToCallaro();
      }

      return o;
    }
    public static Color ToCallaro(this System.Drawing.Color item)
    {
      return new Schema.Color
      {
        A = item.A,
        R = item.R,
        G = item.G,
        B = item.B
      };
    }
    public static Color[] ToCallaro(this IList<System.Drawing.Color> colors)
    {
      var o = new Color[colors.Count];
      for (int i = 0; i < colors.Count; i++)
      {
        o[i] = colors[i].ToCallaro();
      }

      return o;
    }

    public static Vector3 ToCallaro(this Vector3f item)
    {
      return new Schema.Vector3
      {
        X = item.X,
        Y = item.Y,
        Z = item.Z
      };
    }
    public static Vector3[] ToCallaro(this IList<Vector3f> vecs)
    {
      var o = new Vector3[vecs.Count];
      for (int i = 0; i < vecs.Count; i++)
      {
        o[i] = vecs[i].ToCallaro();
      }

      return o;
    }
    /// <summary>
    /// The V coordinate is flipped as 1 - Y, so (0.25, 0.2) becomes (0.25, 0.8); the U coordinate
    /// is copied unchanged.
    /// </summary>
    public static Vector2[] ToCallaroTextureCoordinates(this IList<Point2f> vecs)
    {
      var o = new Vector2[vecs.Count];
      for (int i = 0; i < vecs.Count; i++)
      {
        var pt = vecs[i];
        o[i] = new Vector2
        {
          X = pt.X,
          Y = 1 - pt.Y
        };
      }

      return o;
    }

    public static int[] ToCallaro(this MeshFaceList faces)
    {
      // With true, ToIntArray returns every face as triangles, three indices per triangle, which
      // is why the loop below steps by 3.
      var quadCandidates = faces.ToIntArray(true);
      // Swapping the first and third index of each triple reverses the winding order, so triangle
      // (0, 1, 2) is emitted as (2, 1, 0); the array is changed in place and returned.
      for (int i = 0; i < quadCandidates.Length; i += 3)
      {
        var temp = quadCandidates[i];
        quadCandidates[i] = quadCandidates[i + 2];
        quadCandidates[i + 2] = temp;
      }

      return quadCandidates;
    }

    /// <summary>
    /// Each of the six Rhino flags is tested on its own and OR-ed into the output, so a combined
    /// Rhino value such as bottom-left sets both the Bottom and Left bits; Rhino bits outside these
    /// six are dropped.
    /// </summary>
    public static TextJustification ToCallaro(this Rhino.Geometry.TextJustification textJustification)
    {
      // Starting from zero means an input with none of the tested flags maps to zero.
      TextJustification output = 0;
      if (textJustification.HasFlag(Rhino.Geometry.TextJustification.Top))
      {
        output |= TextJustification.Top;
      }

      if (textJustification.HasFlag(Rhino.Geometry.TextJustification.Bottom))
      {
        output |= TextJustification.Bottom;
      }

      if (textJustification.HasFlag(Rhino.Geometry.TextJustification.Middle))
      {
        output |= TextJustification.Middle;
      }

      if (textJustification.HasFlag(Rhino.Geometry.TextJustification.Left))
      {
        output |= TextJustification.Left;
      }

      if (textJustification.HasFlag(Rhino.Geometry.TextJustification.Right))
      {
        output |= TextJustification.Right;
      }

      if (textJustification.HasFlag(Rhino.Geometry.TextJustification.Center))
      {
        output |= TextJustification.Center;
      }

      return output;
    }
    #endregion

    #region ToRhino
    public static Point3d ToPoint3d(this Vector3 vec)
    {
      return new Point3d(
        vec.X,
        vec.Y,
        vec.Z
      );
    }
    public static Point3d[] ToPoint3d(this Vector3[] vecs)
    {
      var o = new Point3d[vecs.Length];
      for (int i = 0; i < vecs.Length; i++)
      {
        o[i] = vecs[i].ToPoint3d();
      }

      return o;
    }
    public static Vector3d ToVector3d(this Vector3 vec)
    {
      return new Vector3d(
        vec.X,
        vec.Y,
        vec.Z
        );
    }
    public static Vector3d[] ToVector3d(this Vector3[] vecs)
    {
      var o = new Vector3d[vecs.Length];
      for (int i = 0; i < vecs.Length; i++)
      {
        o[i] = vecs[i].ToVector3d();
      }

      return o;
    }
    public static Vector3f ToVector3f(this Vector3 vec)
    {
      return new Vector3f(
        vec.X,
        vec.Y,
        vec.Z
        );
    }
    public static Vector3f[] ToVector3f(this Vector3[] vecs)
    {
      var o = new Vector3f[vecs.Length];
      for (int i = 0; i < vecs.Length; i++)
      {
        o[i] = vecs[i].ToVector3f();
      }

      return o;
    }

    public static Point2f ToPoint2f(this Vector2 vec)
    {
      return new Point2f(vec.X, vec.Y);
    }
    public static Point2f[] ToPoint2f(this Vector2[] vecs)
    {
      var o = new Point2f[vecs.Length];
      for (int i = 0; i < vecs.Length; i++)
      {
        o[i] = vecs[i].ToPoint2f();
      }

      return o;
    }

    /// <summary>
    /// FromArgb takes alpha first, matching the A, R, G, B order of the schema colour's channels.
    /// </summary>
    public static System.Drawing.Color ToColor(this Schema.Color color)
    {
      return System.Drawing.Color.FromArgb(
        color.A,
        color.R,
        color.G,
        color.B
      );
    }
    public static System.Drawing.Color[] ToColor(this Color[] color)
    {
      var o = new System.Drawing.Color[color.Length];
      for (int i = 0; i < color.Length; i++)
      {
        o[i] = color[i].ToColor();
      }

      return o;
    }
    #endregion

    #region Comparison
    /// <summary>
    /// Compares all sixteen matrix entries by absolute difference and returns false at the first
    /// one that exceeds epsilon; a difference exactly equal to epsilon still counts as equal. With
    /// the default 1e-4, entries 1.0 and 1.00005 differ by 5e-5 and pass.
    /// </summary>
    public static bool EpsilonEquals(this Rhino.Geometry.Transform a, Rhino.Geometry.Transform b, double epsilon = 1e-4)
    {
      for (int i = 0; i < 4; i++)
      {
        for (int j = 0; j < 4; j++)
        {
          if (Math.Abs(a[i, j] - b[i, j]) > epsilon)
          {
            return false;
          }
        }
      }
      return true;
    }
    #endregion
  }
}
