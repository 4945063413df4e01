// Stand-in for Rhino's RhinoCommon (Rhino.Geometry.Mesh and its collections): real mesh storage
// (vertices, triangle/quad faces, normals, colours, texture coordinates) and the operations the
// suite calls (normals, transform, duplicate, append, closed test, texture mapping, reduction).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry.Collections;
using Rhino.Render;

namespace Rhino.Geometry
{
    [Serializable]
    public struct MeshFace
    {
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsQuad => C != D;
    }

    /// <summary>Meshing settings; the stand-in's surfaces are bilinear grids, so they mesh exactly whatever these say.</summary>
    public class MeshingParameters
    {
        /// <summary>
        /// Default and FastRenderMesh both return a fresh object with every setting left at zero
        /// here, whereas RhinoCommon gives them distinct preset values.
        /// </summary>
        public static MeshingParameters Default => new MeshingParameters();
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
        public double RelativeTolerance { get; set; }
        public bool RefineGrid { get; set; }
        public double Tolerance { get; set; }
        public double GridAngle { get; set; }
        public double GridAspectRatio { get; set; }
        public double MinimumEdgeLength { get; set; }
    }

    [Serializable]
    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList();
            Faces = new MeshFaceList();
            Normals = new MeshVertexNormalList(this);
            VertexColors = new MeshVertexColorList();
            TextureCoordinates = new MeshTextureCoordinateList();
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshVertexColorList VertexColors { get; }
        public MeshTextureCoordinateList TextureCoordinates { get; }

        /// <summary>True when every edge is shared by exactly two faces.</summary>
        public bool IsClosed
        {
            get
            {
                if (Faces.Count == 0) return false;
                var edges = new Dictionary<(int, int), int>();
                foreach (var f in Faces)
                    foreach (var (a, b) in FaceEdges(f))
                    {
                        var k = a < b ? (a, b) : (b, a);
                        edges[k] = edges.TryGetValue(k, out var n) ? n + 1 : 1;
                    }
                return edges.Values.All(n => n == 2);
            }
        }

        internal static IEnumerable<(int, int)> FaceEdges(MeshFace f)
        {
            yield return (f.A, f.B);
            yield return (f.B, f.C);
            if (f.IsQuad) { yield return (f.C, f.D); yield return (f.D, f.A); }
            else yield return (f.C, f.A);
        }

        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.Append(this);
            return m;
        }

        public override GeometryBase Duplicate() => DuplicateMesh();

        public void Append(Mesh other)
        {
            if (other == null) return;
            int offset = Vertices.Count;
            bool keepNormals = Normals.Count == Vertices.Count && other.Normals.Count == other.Vertices.Count;
            bool keepColors = VertexColors.Count == Vertices.Count && other.VertexColors.Count == other.Vertices.Count;
            bool keepUv = TextureCoordinates.Count == Vertices.Count && other.TextureCoordinates.Count == other.Vertices.Count;
            Vertices.AddVertices(other.Vertices.ToList());
            foreach (var f in other.Faces) Faces.AddFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset);
            if (keepNormals) Normals.AddRange(other.Normals.ToList()); else Normals.Clear();
            if (keepColors) VertexColors.SetColors(VertexColors.Concat(other.VertexColors).ToArray()); else VertexColors.Clear();
            if (keepUv) TextureCoordinates.SetTextureCoordinates(TextureCoordinates.Concat(other.TextureCoordinates).ToArray()); else TextureCoordinates.Clear();
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                var v = Vertices[i];
                var p = xform.Apply(new Point3d(v.X, v.Y, v.Z));
                Vertices[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            }
            if (Normals.Count > 0)
            {
                // normals follow the inverse transpose of the linear part
                if (xform.TryGetInverse(out var inv))
                {
                    for (int i = 0; i < Normals.Count; i++)
                    {
                        var n = Normals[i];
                        var t = new Vector3d(inv.M00 * n.X + inv.M10 * n.Y + inv.M20 * n.Z,
                                             inv.M01 * n.X + inv.M11 * n.Y + inv.M21 * n.Z,
                                             inv.M02 * n.X + inv.M12 * n.Y + inv.M22 * n.Z);
                        t.Unitize();
                        Normals[i] = new Vector3f((float)t.X, (float)t.Y, (float)t.Z);
                    }
                }
                else Normals.ComputeNormals();
            }
            return true;
        }

        internal override IEnumerable<Point3d> Points() => Vertices.Select(v => new Point3d(v.X, v.Y, v.Z));

        /// <summary>Sets texture coordinates from a mapping applied to the vertices moved by xform.</summary>
        public bool SetTextureCoordinates(DocObjects.TextureMapping tm, Transform xf, bool lazy)
        {
            if (tm == null) return false;
            TextureCoordinates.SetTextureCoordinates(Vertices.Select(v => tm.Evaluate(xf.Apply(new Point3d(v.X, v.Y, v.Z)))).ToArray());
            return true;
        }

        public static Mesh CreateFromSurface(Surface surface, MeshingParameters meshingParameters) => surface?.ToMesh();

        /// <summary>One mesh per brep face.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
            => brep?.Faces.Select(f => f.ToMesh()).ToArray();

        /// <summary>The stand-in's SubD is not smoothed: its control net is the mesh.</summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => subd?.ControlNet.DuplicateMesh();

        /// <summary>Fan triangulation of a closed polyline around its centre.</summary>
        public static Mesh CreateFromClosedPolyline(Polyline polyline)
        {
            if (polyline == null || !polyline.IsClosed || polyline.Count < 4) return null;
            var m = new Mesh();
            int n = polyline.Count - 1;
            double cx = 0, cy = 0, cz = 0;
            for (int i = 0; i < n; i++) { cx += polyline[i].X; cy += polyline[i].Y; cz += polyline[i].Z; }
            for (int i = 0; i < n; i++) m.Vertices.Add(polyline[i].X, polyline[i].Y, polyline[i].Z);
            if (n == 3) m.Faces.AddFace(0, 1, 2);
            else if (n == 4) m.Faces.AddFace(0, 1, 2, 3);
            else
            {
                m.Vertices.Add(cx / n, cy / n, cz / n);
                for (int i = 0; i < n; i++) m.Faces.AddFace(n, i, (i + 1) % n);
            }
            m.Normals.ComputeNormals();
            return m;
        }

        /// <summary>
        /// Shortest-edge-collapse decimation down to at most desiredPolygonCount triangles (quads are
        /// split first). Colours, normals and texture coordinates of a kept vertex are kept.
        /// </summary>
        public bool Reduce(int desiredPolygonCount, bool allowDistortion, int accuracy, bool normalizeSize, bool threaded)
        {
            // The allowDistortion, accuracy, normalizeSize and threaded arguments are ignored in
            // this stub, whereas RhinoCommon's Reduce takes them into account.
            var tris = new List<int[]>();
            var arr = Faces.ToIntArray(true);
            for (int i = 0; i < arr.Length; i += 3) tris.Add(new[] { arr[i], arr[i + 1], arr[i + 2] });
            if (tris.Count <= desiredPolygonCount) return false;
            var pos = Vertices.Select(v => new Point3d(v.X, v.Y, v.Z)).ToArray();
            var parent = Enumerable.Range(0, pos.Length).ToArray();
            int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }

            while (tris.Count > desiredPolygonCount)
            {
                int bestA = -1, bestB = -1; double best = double.MaxValue;
                foreach (var t in tris)
                    for (int e = 0; e < 3; e++)
                    {
                        int a = t[e], b = t[(e + 1) % 3];
                        var d = pos[a].DistanceToSquared(pos[b]);
                        if (d < best) { best = d; bestA = a; bestB = b; }
                    }
                if (bestA < 0) break;
                var mid = new Point3d((pos[bestA].X + pos[bestB].X) / 2, (pos[bestA].Y + pos[bestB].Y) / 2, (pos[bestA].Z + pos[bestB].Z) / 2);
                pos[bestA] = mid;
                parent[bestB] = bestA;
                foreach (var t in tris) for (int k = 0; k < 3; k++) t[k] = Find(t[k]);
                tris.RemoveAll(t => t[0] == t[1] || t[1] == t[2] || t[2] == t[0]);
            }

            var used = tris.SelectMany(t => t).Distinct().OrderBy(i => i).ToList();
            var remap = new Dictionary<int, int>();
            for (int i = 0; i < used.Count; i++) remap[used[i]] = i;
            bool hasN = Normals.Count == Vertices.Count, hasC = VertexColors.Count == Vertices.Count, hasUv = TextureCoordinates.Count == Vertices.Count;
            var colors = hasC ? used.Select(i => VertexColors[i]).ToArray() : null;
            var uv = hasUv ? used.Select(i => TextureCoordinates[i]).ToArray() : null;
            Vertices.Clear(); Faces.Clear(); Normals.Clear(); VertexColors.Clear(); TextureCoordinates.Clear();
            foreach (var i in used) Vertices.Add(pos[i].X, pos[i].Y, pos[i].Z);
            foreach (var t in tris) Faces.AddFace(remap[t[0]], remap[t[1]], remap[t[2]]);
            if (hasN) Normals.ComputeNormals();
            if (colors != null) VertexColors.SetColors(colors);
            if (uv != null) TextureCoordinates.SetTextureCoordinates(uv);
            return true;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    /// <summary>Shared list plumbing for the mesh collections.</summary>
    [Serializable]
    public abstract class MeshList<T> : IList<T>
    {
        internal readonly List<T> items = new List<T>();
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public int Count => items.Count;
        public bool IsReadOnly => false;
        public void Add(T item) => items.Add(item);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public int IndexOf(T item) => items.IndexOf(item);
        public void Insert(int index, T item) => items.Insert(index, item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
    }

    [Serializable]
    public class MeshVertexList : MeshList<Point3f>
    {
        public int Add(double x, double y, double z) { items.Add(new Point3f((float)x, (float)y, (float)z)); return items.Count - 1; }
        public bool AddVertices(IEnumerable<Point3f> vertices) { items.AddRange(vertices); return true; }
    }

    [Serializable]
    public class MeshFaceList : MeshList<MeshFace>
    {
        public int AddFace(int vertex1, int vertex2, int vertex3) { items.Add(new MeshFace(vertex1, vertex2, vertex3)); return items.Count - 1; }
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) { items.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4)); return items.Count - 1; }

        /// <summary>Flat vertex indices; with asTriangles each quad ABCD becomes ABC and ACD, otherwise 4 per face.</summary>
        public int[] ToIntArray(bool asTriangles)
        {
            var r = new List<int>();
            foreach (var f in items)
            {
                if (asTriangles)
                {
                    r.Add(f.A); r.Add(f.B); r.Add(f.C);
                    if (f.IsQuad) { r.Add(f.A); r.Add(f.C); r.Add(f.D); }
                }
                else { r.Add(f.A); r.Add(f.B); r.Add(f.C); r.Add(f.D); }
            }
            return r.ToArray();
        }
    }

    [Serializable]
    public class MeshVertexNormalList : MeshList<Vector3f>
    {
        readonly Mesh owner;
        internal MeshVertexNormalList(Mesh owner) { this.owner = owner; }
        public bool AddRange(IEnumerable<Vector3f> normals) { items.AddRange(normals); return true; }

        /// <summary>Area-weighted vertex normals from the faces.</summary>
        public bool ComputeNormals()
        {
            var v = owner.Vertices;
            var acc = new Vector3d[v.Count];
            foreach (var f in owner.Faces)
            {
                var idx = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                var n = new Vector3d();
                for (int i = 0; i < idx.Length; i++)
                {
                    Point3f p = v[idx[i]], q = v[idx[(i + 1) % idx.Length]];
                    n += new Vector3d((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
                }
                foreach (var i in idx) acc[i] += n;
            }
            items.Clear();
            foreach (var n in acc)
            {
                var u = n;
                u.Unitize();
                items.Add(new Vector3f((float)u.X, (float)u.Y, (float)u.Z));
            }
            return v.Count > 0;
        }
    }

    [Serializable]
    public class MeshVertexColorList : MeshList<Color>
    {
        public bool SetColors(Color[] colors) { items.Clear(); items.AddRange(colors); return true; }
    }

    [Serializable]
    public class MeshTextureCoordinateList : MeshList<Point2f>
    {
        public bool SetTextureCoordinates(Point2f[] textureCoordinates) { items.Clear(); items.AddRange(textureCoordinates); return true; }
    }
}
