// Stand-in for Rhino's RhinoCommon (Rhino.Geometry.Transform): a real 4x4 matrix with the
// products, inverse, determinant and constructors the suite calls.
using System;

namespace Rhino.Geometry
{
    [Serializable]
    public struct Transform
    {
        public double M00 { get; set; }
        public double M01 { get; set; }
        public double M02 { get; set; }
        public double M03 { get; set; }
        public double M10 { get; set; }
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M20 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M30 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }

        public double this[int row, int column]
        {
            get
            {
                // Only the combined index row * 4 + column is checked here. So an out-of-range
                // pair such as (0, 5) reaches M11 instead of throwing, whereas RhinoCommon rejects
                // a row or a column outside 0 to 3.
                switch (row * 4 + column)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; case 15: return M33;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (row * 4 + column)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        static Transform FromArray(double[,] m)
        {
            var t = new Transform();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    t[r, c] = m[r, c];
            return t;
        }

        double[,] ToArray()
        {
            var m = new double[4, 4];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = this[r, c];
            return m;
        }

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(Vector3d motion)
            => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1, M03 = motion.X, M13 = motion.Y, M23 = motion.Z };

        public static Transform Scale(Point3d anchor, double scaleFactor)
            => Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), scaleFactor, scaleFactor, scaleFactor);

        /// <summary>Scales along the plane's axes about its origin.</summary>
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var s = new Transform { M00 = xScaleFactor, M11 = yScaleFactor, M22 = zScaleFactor, M33 = 1 };
            var frame = FromFrame(plane);
            frame.TryGetInverse(out var toLocal);
            return frame * s * toLocal;
        }

        /// <summary>Right-handed rotation by angle (radians) about axis through center.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            if (!a.Unitize()) return Identity;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            double x = a.X, y = a.Y, z = a.Z;
            var r = new Transform
            {
                M00 = t * x * x + c, M01 = t * x * y - s * z, M02 = t * x * z + s * y,
                M10 = t * x * y + s * z, M11 = t * y * y + c, M12 = t * y * z - s * x,
                M20 = t * x * z - s * y, M21 = t * y * z + s * x, M22 = t * z * z + c,
                M33 = 1,
            };
            var p = (Vector3d)rotationCenter;
            return Translation(p) * r * Translation(-p);
        }

        /// <summary>Rotation about center that turns startDirection onto endDirection.</summary>
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            var a = startDirection; var b = endDirection;
            if (!a.Unitize() || !b.Unitize()) return Identity;
            var axis = Vector3d.CrossProduct(a, b);
            var dot = Math.Max(-1.0, Math.Min(1.0, a * b));
            if (axis.Length < 1e-12)
            {
                if (dot > 0) return Identity;
                // opposite directions: half turn about any axis perpendicular to a
                axis = Vector3d.CrossProduct(a, Math.Abs(a.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis);
                return Rotation(Math.PI, axis, rotationCenter);
            }
            return Rotation(Math.Atan2(axis.Length, dot), axis, rotationCenter);
        }

        /// <summary>Maps the frame of plane0 onto the frame of plane1.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            FromFrame(plane0).TryGetInverse(out var toLocal);
            return FromFrame(plane1) * toLocal;
        }

        static Transform FromFrame(Plane p) => new Transform
        {
            M00 = p.XAxis.X, M01 = p.YAxis.X, M02 = p.ZAxis.X, M03 = p.Origin.X,
            M10 = p.XAxis.Y, M11 = p.YAxis.Y, M12 = p.ZAxis.Y, M13 = p.Origin.Y,
            M20 = p.XAxis.Z, M21 = p.YAxis.Z, M22 = p.ZAxis.Z, M23 = p.Origin.Z,
            M33 = 1,
        };

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                    r[i, j] = sum;
                }
            return r;
        }

        internal Point3d Apply(Point3d p)
        {
            double x = M00 * p.X + M01 * p.Y + M02 * p.Z + M03;
            double y = M10 * p.X + M11 * p.Y + M12 * p.Z + M13;
            double z = M20 * p.X + M21 * p.Y + M22 * p.Z + M23;
            double w = M30 * p.X + M31 * p.Y + M32 * p.Z + M33;
            if (w != 0 && w != 1) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }

        internal Vector3d ApplyLinear(Vector3d v)
            => new Vector3d(M00 * v.X + M01 * v.Y + M02 * v.Z, M10 * v.X + M11 * v.Y + M12 * v.Z, M20 * v.X + M21 * v.Y + M22 * v.Z);

        /// <summary>Determinant of the full 4x4 matrix (Gaussian elimination with partial pivoting).</summary>
        public double Determinant
        {
            get
            {
                var m = ToArray();
                double det = 1;
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
                    if (m[p, c] == 0) return 0;
                    if (p != c) { for (int k = 0; k < 4; k++) (m[c, k], m[p, k]) = (m[p, k], m[c, k]); det = -det; }
                    det *= m[c, c];
                    for (int r = c + 1; r < 4; r++)
                    {
                        var f = m[r, c] / m[c, c];
                        for (int k = c; k < 4; k++) m[r, k] -= f * m[c, k];
                    }
                }
                return det;
            }
        }

        /// <summary>Gauss-Jordan inverse; false (and identity) when the matrix is singular.</summary>
        public bool TryGetInverse(out Transform inverseTransform)
        {
            var m = ToArray();
            var inv = Identity.ToArray();
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
                if (Math.Abs(m[p, c]) < 1e-300 || double.IsNaN(m[p, c])) { inverseTransform = Identity; return false; }
                for (int k = 0; k < 4; k++) { (m[c, k], m[p, k]) = (m[p, k], m[c, k]); (inv[c, k], inv[p, k]) = (inv[p, k], inv[c, k]); }
                var d = m[c, c];
                for (int k = 0; k < 4; k++) { m[c, k] /= d; inv[c, k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    var f = m[r, c];
                    if (f == 0) continue;
                    for (int k = 0; k < 4; k++) { m[r, k] -= f * m[c, k]; inv[r, k] -= f * inv[c, k]; }
                }
            }
            inverseTransform = FromArray(inv);
            return true;
        }

        public static bool operator ==(Transform a, Transform b)
        {
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    if (a[i, j] != b[i, j]) return false;
            return true;
        }

        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public override bool Equals(object obj) => obj is Transform t && t == this;
        public override int GetHashCode() => (M00, M11, M22, M03, M13, M23, M01, M10).GetHashCode();

        public override string ToString() => FormattableString.Invariant(
            $"R0=({M00},{M01},{M02},{M03}) R1=({M10},{M11},{M12},{M13}) R2=({M20},{M21},{M22},{M23}) R3=({M30},{M31},{M32},{M33})");
    }
}
