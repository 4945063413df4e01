// Stand-in for Rhino's RhinoCommon (Rhino.Geometry objects other than Mesh, Rhino.Runtime.CommonObject):
// point clouds, text dots and text, curves (as polylines / B-splines), bilinear-grid surfaces, breps made
// of such faces, extrusions, SubD (control net only), space morphs and a point RTree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Runtime;

namespace Rhino.Runtime
{
    [Serializable]
    public abstract class CommonObject
    {
        public virtual bool IsValid => IsValidWithLog(out _);

        public bool IsValidWithLog(out string log)
        {
            log = CheckValid();
            return log == null;
        }

        /// <summary>Null when valid, otherwise the reason.</summary>
        internal virtual string CheckValid() => null;
    }
}

namespace Rhino.Geometry
{
    [Serializable]
    public abstract class GeometryBase : CommonObject
    {
        /// <summary>The points that define this geometry (used for bounding boxes and validity).</summary>
        internal abstract IEnumerable<Point3d> Points();

        public abstract bool Transform(Transform xform);
        public abstract GeometryBase Duplicate();
        /// <summary>
        /// Gives a full independent copy in this stub. RhinoCommon gives a light copy that shares
        /// its data until one side is changed.
        /// </summary>
        public GeometryBase DuplicateShallow() => Duplicate();
        public bool Scale(double scaleFactor) => Transform(Geometry.Transform.Scale(Point3d.Origin, scaleFactor));

        /// <summary>
        /// The accurate flag is ignored, so the box always surrounds the defining points, which for
        /// a spline are its control points. In RhinoCommon, passing true bounds the geometry
        /// itself.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points());

        public BoundingBox GetBoundingBox(Transform xform) => new BoundingBox(Points().Select(xform.Apply));

        internal override string CheckValid()
        {
            var any = false;
            foreach (var p in Points())
            {
                if (!p.IsValid) return $"{GetType().Name} has an invalid point";
                any = true;
            }
            return any ? null : $"{GetType().Name} is empty";
        }
    }

    [Serializable]
    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        internal override IEnumerable<Point3d> Points() { yield return Location; }
        public override bool Transform(Transform xform) { Location = xform.Apply(Location); return true; }
        public override GeometryBase Duplicate() => new Point(Location);
    }

    [Serializable]
    public class PointCloud : GeometryBase, IEnumerable<PointCloudItem>
    {
        internal readonly List<Point3d> points = new List<Point3d>();
        internal readonly List<Vector3d> normals = new List<Vector3d>();
        internal readonly List<Color> colors = new List<Color>();

        public PointCloud() { }
        public PointCloud(IEnumerable<Point3d> points) { foreach (var p in points) Add(p); }

        public int Count => points.Count;
        public bool ContainsColors => colors.Count > 0 && colors.Count == points.Count;
        internal bool ContainsNormals => normals.Count > 0 && normals.Count == points.Count;
        public PointCloudItem this[int index] => index >= 0 && index < points.Count ? new PointCloudItem(this, index) : throw new IndexOutOfRangeException();

        public void Add(Point3d point) => AddItem(point, null, null);
        public void Add(Point3d point, Vector3d normal) => AddItem(point, normal, null);
        public void Add(Point3d point, Color color) => AddItem(point, null, color);
        public void Add(Point3d point, Vector3d normal, Color color) => AddItem(point, normal, color);

        void AddItem(Point3d p, Vector3d? n, Color? c)
        {
            // A normal or colour given for some points only gets defaults for the others.
            if (n.HasValue && normals.Count < points.Count) normals.AddRange(Enumerable.Repeat(new Vector3d(), points.Count - normals.Count));
            if (c.HasValue && colors.Count < points.Count) colors.AddRange(Enumerable.Repeat(Color.Black, points.Count - colors.Count));
            points.Add(p);
            if (n.HasValue || normals.Count > 0) normals.Add(n ?? new Vector3d());
            if (c.HasValue || colors.Count > 0) colors.Add(c ?? Color.Black);
        }

        internal override IEnumerable<Point3d> Points() => points;

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < points.Count; i++) points[i] = xform.Apply(points[i]);
            for (int i = 0; i < normals.Count; i++) { var n = xform.ApplyLinear(normals[i]); n.Unitize(); normals[i] = n; }
            return true;
        }

        public override GeometryBase Duplicate()
        {
            var c = new PointCloud();
            c.points.AddRange(points); c.normals.AddRange(normals); c.colors.AddRange(colors);
            return c;
        }

        public IEnumerator<PointCloudItem> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A view of one point of a cloud; setting its members writes into the cloud.</summary>
    public class PointCloudItem
    {
        readonly PointCloud cloud;
        readonly int index;
        internal PointCloudItem(PointCloud cloud, int index) { this.cloud = cloud; this.index = index; }
        public Point3d Location { get => cloud.points[index]; set => cloud.points[index] = value; }
        public Color Color => cloud.ContainsColors ? cloud.colors[index] : Color.Empty;
    }

    [Serializable]
    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public Point3d Point { get; set; }
        public int FontHeight { get; set; } = 14;
        internal override IEnumerable<Point3d> Points() { yield return Point; }
        public override bool Transform(Transform xform) { Point = xform.Apply(Point); return true; }
        public override GeometryBase Duplicate() => new TextDot(Text, Point) { FontHeight = FontHeight };
    }

    [Flags]
    public enum TextJustification
    {
        None = 0, Left = 1, Center = 2, Right = 4, Bottom = 65536, Middle = 131072, Top = 262144,
    }

    public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2 }
    public enum TextVerticalAlignment { Top = 0, Middle = 3, Bottom = 5 }
    public enum TextOrientation { InPlane = 0, InView = 1 }
}

namespace Rhino.DocObjects
{
    /// <summary>Text style values; fields marked with SetFieldOverride win over a parent style.</summary>
    [Serializable]
    public class DimensionStyle
    {
        public enum Field
        {
            TextHeight, TextHorizontalAlignment, TextVerticalAlignment, TextOrientation, DimensionScale,
            TextAlignmentForAnnotationOrientation,
        }

        internal readonly HashSet<Field> overrides = new HashSet<Field>();
        public double TextHeight { get; set; } = 1.0;
        public double DimensionScale { get; set; } = 1.0;
        public Geometry.TextHorizontalAlignment TextHorizontalAlignment { get; set; }
        public Geometry.TextVerticalAlignment TextVerticalAlignment { get; set; }
        public Geometry.TextOrientation TextOrientation { get; set; }
        public bool DrawForward { get; set; } = true;

        public void SetFieldOverride(Field field) => overrides.Add(field);

        internal DimensionStyle Copy()
        {
            var d = (DimensionStyle)MemberwiseClone();
            return d;
        }

        /// <summary>This style with the overridden fields of o copied in.</summary>
        internal DimensionStyle With(DimensionStyle o)
        {
            var d = Copy();
            if (o == null) return d;
            if (o.overrides.Contains(Field.TextHeight)) d.TextHeight = o.TextHeight;
            if (o.overrides.Contains(Field.DimensionScale)) d.DimensionScale = o.DimensionScale;
            if (o.overrides.Contains(Field.TextHorizontalAlignment)) d.TextHorizontalAlignment = o.TextHorizontalAlignment;
            if (o.overrides.Contains(Field.TextVerticalAlignment)) d.TextVerticalAlignment = o.TextVerticalAlignment;
            if (o.overrides.Contains(Field.TextOrientation)) d.TextOrientation = o.TextOrientation;
            return d;
        }
    }
}

namespace Rhino.Geometry
{
    using Rhino.DocObjects;

    /// <summary>Plain text laid out on a plane; its size is estimated from character count and height.</summary>
    [Serializable]
    public class TextEntity : GeometryBase
    {
        DimensionStyle baseStyle = new DimensionStyle();
        DimensionStyle overrideStyle;

        public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
            => new TextEntity
            {
                PlainText = text, Plane = plane, baseStyle = (style ?? new DimensionStyle()).Copy(),
                TextIsWrapped = wrapped, FormatWidth = rectWidth, TextRotationRadians = rotationRadians,
            };

        public string PlainText { get; set; }
        public Plane Plane { get; set; }
        public bool TextIsWrapped { get; set; }
        public double FormatWidth { get; set; }
        public double TextRotationRadians { get; set; }

        public DimensionStyle ParentDimensionStyle { get => baseStyle; set => baseStyle = value?.Copy() ?? new DimensionStyle(); }
        public bool SetOverrideDimStyle(DimensionStyle overrides) { overrideStyle = overrides?.Copy(); if (overrideStyle != null) overrideStyle.overrides.UnionWith(overrides.overrides); return true; }

        /// <summary>The effective style: parent values with the overrides applied.</summary>
        public DimensionStyle DimensionStyle => baseStyle.With(overrideStyle);
        public double TextHeight => DimensionStyle.TextHeight;
        public double DimensionScale => DimensionStyle.DimensionScale;
        public TextHorizontalAlignment TextHorizontalAlignment => DimensionStyle.TextHorizontalAlignment;
        public TextVerticalAlignment TextVerticalAlignment => DimensionStyle.TextVerticalAlignment;
        public TextOrientation TextOrientation => DimensionStyle.TextOrientation;

        public TextJustification Justification
        {
            get
            {
                var s = DimensionStyle;
                var h = s.TextHorizontalAlignment == TextHorizontalAlignment.Center ? TextJustification.Center
                    : s.TextHorizontalAlignment == TextHorizontalAlignment.Right ? TextJustification.Right : TextJustification.Left;
                var v = s.TextVerticalAlignment == TextVerticalAlignment.Top ? TextJustification.Top
                    : s.TextVerticalAlignment == TextVerticalAlignment.Middle ? TextJustification.Middle : TextJustification.Bottom;
                return h | v;
            }
        }

        /// <summary>Places world-XY text of unit height on the plane at height * scale.</summary>
        public Transform GetTextTransform(double textscale, DimensionStyle dimstyle)
        {
            var h = (dimstyle ?? DimensionStyle).TextHeight * textscale;
            return Geometry.Transform.PlaneToPlane(Plane.WorldXY, Plane) * Geometry.Transform.Scale(Point3d.Origin, h);
        }

        internal override IEnumerable<Point3d> Points()
        {
            // estimated layout box: 0.6 * height per character, one line per text line
            var lines = (PlainText ?? "").Split('\n');
            // Text size is estimated here rather than measured from font glyphs as in Rhino. For
            // "ab\ncde" with height 1 and scale 1, the longest line gives w = 3 * 0.6 = 1.8 and
            // two lines give t = 2 * 1.6 = 3.2.
            double h = TextHeight * DimensionScale, w = lines.Max(l => l.Length) * 0.6 * h, t = lines.Length * h * 1.6;
            double x0 = Justification.HasFlag(TextJustification.Center) ? -w / 2 : Justification.HasFlag(TextJustification.Right) ? -w : 0;
            double y0 = Justification.HasFlag(TextJustification.Top) ? -t : Justification.HasFlag(TextJustification.Middle) ? -t / 2 : 0;
            yield return Plane.PointAt(x0, y0);
            yield return Plane.PointAt(x0 + w, y0);
            yield return Plane.PointAt(x0 + w, y0 + t);
            yield return Plane.PointAt(x0, y0 + t);
        }

        public override bool Transform(Transform xform) { var p = Plane; var ok = p.Transform(xform); Plane = p; return ok; }

        public override GeometryBase Duplicate()
        {
            var t = (TextEntity)MemberwiseClone();
            t.baseStyle = baseStyle.Copy();
            t.overrideStyle = overrideStyle?.Copy();
            if (t.overrideStyle != null) t.overrideStyle.overrides.UnionWith(overrideStyle.overrides);
            return t;
        }
    }

    public abstract class SpaceMorph
    {
        public abstract Point3d MorphPoint(Point3d point);

        /// <summary>Morphs the origin and the axis tips, then rebuilds the frame.</summary>
        public bool Morph(ref Plane plane)
        {
            var o = MorphPoint(plane.Origin);
            var x = MorphPoint(plane.Origin + plane.XAxis) - o;
            var y = MorphPoint(plane.Origin + plane.YAxis) - o;
            if (x.Length == 0 || y.Length == 0) return false;
            plane = new Plane(o, x, y);
            return true;
        }
    }

    // ---------------------------------------------------------------- curves

    [Serializable]
    public abstract class Curve : GeometryBase
    {
        /// <summary>True (with the points) when the curve is made of straight segments.</summary>
        public abstract bool TryGetPolyline(out Polyline polyline);
        public abstract NurbsCurve ToNurbsCurve();
    }

    [Serializable]
    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) { Line = new Line(from, to); }
        LineCurve(Line line) { Line = line; }
        internal Line Line { get; set; }
        internal override IEnumerable<Point3d> Points() { yield return Line.From; yield return Line.To; }
        public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(Points()); return true; }
        public override NurbsCurve ToNurbsCurve() => NurbsCurve.Create(false, 1, Points());
        public override bool Transform(Transform xform) { var l = Line; l.Transform(xform); Line = l; return true; }
        public override GeometryBase Duplicate() => new LineCurve(Line);
    }

    [Serializable]
    public class PolylineCurve : Curve
    {
        readonly Polyline points;
        public PolylineCurve(IEnumerable<Point3d> points) { this.points = new Polyline(points); }
        internal override IEnumerable<Point3d> Points() => points;
        public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(points); return true; }
        public override NurbsCurve ToNurbsCurve() => NurbsCurve.Create(false, 1, points);
        public override bool Transform(Transform xform) => points.Transform(xform);
        public override GeometryBase Duplicate() => new PolylineCurve(points);
        internal override string CheckValid() => points.Count < 2 ? "Polyline needs two points" : base.CheckValid();
    }

    /// <summary>A clamped uniform B-spline (non-rational) of its control points.</summary>
    [Serializable]
    public class NurbsCurve : Curve
    {
        readonly List<Point3d> cvs;
        internal int Degree { get; }

        NurbsCurve(int degree, IEnumerable<Point3d> points) { cvs = points.ToList(); Degree = Math.Max(1, Math.Min(degree, cvs.Count - 1)); }

        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var pts = points.ToList();
            if (pts.Count < 2) return null;
            // A periodic request only appends the first degree points and keeps clamped uniform
            // knots. RhinoCommon builds a periodic, unclamped knot vector instead.
            if (periodic) pts.AddRange(pts.Take(Math.Max(1, degree)));
            return new NurbsCurve(degree, pts);
        }

        internal override IEnumerable<Point3d> Points() => cvs;

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = Degree == 1 ? new Polyline(cvs) : null;
            return polyline != null;
        }

        public override NurbsCurve ToNurbsCurve() => new NurbsCurve(Degree, cvs);

        /// <summary>Samples the spline, 8 segments per span (the tolerances are not used).</summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            if (Degree == 1) return new PolylineCurve(cvs);
            int spans = cvs.Count - Degree, samples = spans * 8;
            var pts = new List<Point3d>();
            for (int i = 0; i <= samples; i++) pts.Add(PointAt((double)i / samples * spans));
            return new PolylineCurve(pts);
        }

        // de Boor evaluation on the clamped uniform knot vector 0..spans
        Point3d PointAt(double t)
        {
            int p = Degree, n = cvs.Count, spans = n - p;
            double Knot(int i) => i <= p ? 0 : i >= n ? spans : i - p;
            int k = Math.Min(Math.Max((int)Math.Floor(t), 0), spans - 1) + p;
            var d = new Point3d[p + 1];
            for (int j = 0; j <= p; j++) d[j] = cvs[j + k - p];
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    double den = Knot(j + 1 + k - r) - Knot(j + k - p), a = den == 0 ? 0 : (t - Knot(j + k - p)) / den;
                    d[j] = new Point3d((1 - a) * d[j - 1].X + a * d[j].X, (1 - a) * d[j - 1].Y + a * d[j].Y, (1 - a) * d[j - 1].Z + a * d[j].Z);
                }
            return d[p];
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < cvs.Count; i++) cvs[i] = xform.Apply(cvs[i]);
            return true;
        }

        public override GeometryBase Duplicate() => new NurbsCurve(Degree, cvs);
    }

    // ---------------------------------------------------------------- surfaces, breps, SubD

    /// <summary>A bilinear surface through a grid of points (rows along v, columns along u).</summary>
    [Serializable]
    public class Surface : GeometryBase
    {
        internal Point3d[,] grid;
        internal Surface(Point3d[,] grid) { this.grid = grid; }

        internal override IEnumerable<Point3d> Points() => grid.Cast<Point3d>();

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < grid.GetLength(0); i++)
                for (int j = 0; j < grid.GetLength(1); j++)
                    grid[i, j] = xform.Apply(grid[i, j]);
            return true;
        }

        public override GeometryBase Duplicate() => new Surface((Point3d[,])grid.Clone());
        public virtual Brep ToBrep() => new Brep(new[] { (Surface)Duplicate() });

        /// <summary>One quad per grid cell; a cell with two coincident corners becomes a triangle.</summary>
        internal virtual Mesh ToMesh()
        {
            int rows = grid.GetLength(0), cols = grid.GetLength(1);
            var m = new Mesh();
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    m.Vertices.Add(grid[i, j].X, grid[i, j].Y, grid[i, j].Z);
            for (int i = 0; i + 1 < rows; i++)
                for (int j = 0; j + 1 < cols; j++)
                {
                    var q = new[] { i * cols + j, i * cols + j + 1, (i + 1) * cols + j + 1, (i + 1) * cols + j };
                    var distinct = new List<int>();
                    foreach (var k in q)
                        if (!distinct.Any(d => m.Vertices[d].Equals(m.Vertices[k]))) distinct.Add(k);
                    if (distinct.Count == 4) m.Faces.AddFace(q[0], q[1], q[2], q[3]);
                    else if (distinct.Count == 3) m.Faces.AddFace(distinct[0], distinct[1], distinct[2]);
                }
            m.Normals.ComputeNormals();
            return m;
        }

        /// <summary>The four border polylines of the grid.</summary>
        internal IEnumerable<Point3d[]> Borders()
        {
            int rows = grid.GetLength(0), cols = grid.GetLength(1);
            yield return Enumerable.Range(0, cols).Select(j => grid[0, j]).ToArray();
            yield return Enumerable.Range(0, rows).Select(i => grid[i, cols - 1]).ToArray();
            yield return Enumerable.Range(0, cols).Select(j => grid[rows - 1, cols - 1 - j]).ToArray();
            yield return Enumerable.Range(0, rows).Select(i => grid[rows - 1 - i, 0]).ToArray();
        }
    }

    [Serializable]
    public class NurbsSurface : Surface
    {
        NurbsSurface(Point3d[,] grid) : base(grid) { }

        /// <summary>The bilinear patch a-b-c-d.</summary>
        public static NurbsSurface CreateFromCorners(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4)
            => new NurbsSurface(new[,] { { corner1, corner2 }, { corner4, corner3 } });
    }

    /// <summary>A profile swept straight up by a height; capped ends when the profile is closed and caps are asked for.</summary>
    [Serializable]
    public class Extrusion : Surface
    {
        internal bool capped;
        Extrusion(Point3d[,] grid, bool capped) : base(grid) { this.capped = capped; }

        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            Polyline pl = null;
            if (planarCurve == null) return null;
            if (!planarCurve.TryGetPolyline(out pl)) planarCurve.ToNurbsCurve().ToPolyline(0, 0, 0, 0).TryGetPolyline(out pl);
            if (pl == null || pl.Count < 2) return null;
            var g = new Point3d[2, pl.Count];
            // The profile is always lifted along world Z, whatever plane the curve lies in.
            // RhinoCommon extrudes along the normal of the curve's plane. A non-polyline profile
            // is first sampled at 8 segments per span.
            for (int j = 0; j < pl.Count; j++) { g[0, j] = pl[j]; g[1, j] = pl[j] + Vector3d.ZAxis * height; }
            return new Extrusion(g, cap && pl.IsClosed);
        }

        public override GeometryBase Duplicate() => new Extrusion((Point3d[,])grid.Clone(), capped);

        internal override Mesh ToMesh()
        {
            var m = new Mesh();
            foreach (var f in ToBrep().Faces) m.Append(f.ToMesh());
            return m;
        }

        public override Brep ToBrep()
        {
            var faces = new List<Surface> { new Surface((Point3d[,])grid.Clone()) };
            // Each cap is a degenerate grid running from the border to the average of the border
            // points, and it meshes as a fan of triangles. RhinoCommon uses a planar cap face.
            if (capped)
                for (int r = 0; r < 2; r++)
                {
                    int n = grid.GetLength(1) - 1;
                    var c = new Point3d(Enumerable.Range(0, n).Average(j => grid[r, j].X), Enumerable.Range(0, n).Average(j => grid[r, j].Y), Enumerable.Range(0, n).Average(j => grid[r, j].Z));
                    var g = new Point3d[2, n + 1];
                    for (int j = 0; j <= n; j++) { g[0, j] = grid[r, r == 0 ? n - j : j]; g[1, j] = c; }
                    faces.Add(new Surface(g));
                }
            return new Brep(faces);
        }
    }

    [Serializable]
    public class Brep : GeometryBase
    {
        internal readonly List<Surface> Faces;
        internal Brep(IEnumerable<Surface> faces) { Faces = faces.ToList(); }

        /// <summary>The six faces of a box.</summary>
        public static Brep CreateFromBox(BoundingBox box)
        {
            var c = box.GetCorners(); // bit 0: x, bit 1: y, bit 2: z
            Surface F(int a, int b, int d, int e) => new Surface(new[,] { { c[a], c[b] }, { c[e], c[d] } });
            return new Brep(new[] { F(0, 2, 3, 1), F(4, 5, 7, 6), F(0, 1, 5, 4), F(2, 6, 7, 3), F(0, 4, 6, 2), F(1, 3, 7, 5) });
        }

        internal override IEnumerable<Point3d> Points() => Faces.SelectMany(f => f.Points());
        public override bool Transform(Transform xform) { foreach (var f in Faces) f.Transform(xform); return true; }
        public override GeometryBase Duplicate() => new Brep(Faces.Select(f => (Surface)f.Duplicate()));

        /// <summary>Face borders, each shared border once.</summary>
        public BrepEdgeList Edges
        {
            get
            {
                var edges = new List<BrepEdge>();
                var seen = new HashSet<string>();
                foreach (var f in Faces)
                    foreach (var b in f.Borders())
                    {
                        if (b.Distinct().Count() < 2) continue;
                        var key = string.Join(";", b.OrderBy(p => p.X).ThenBy(p => p.Y).ThenBy(p => p.Z));
                        if (seen.Add(key)) edges.Add(new BrepEdge(b));
                    }
                return new BrepEdgeList(edges);
            }
        }

        public Curve[] DuplicateEdgeCurves() => Edges.Select(e => (Curve)new PolylineCurve(e.Points())).ToArray();
    }

    [Serializable]
    public class BrepEdge : PolylineCurve
    {
        internal BrepEdge(IEnumerable<Point3d> points) : base(points) { }
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly List<BrepEdge> edges;
        internal BrepEdgeList(List<BrepEdge> edges) { this.edges = edges; }
        public int Count => edges.Count;
        public IEnumerator<BrepEdge> GetEnumerator() => edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => edges.GetEnumerator();
    }

    /// <summary>A subdivision object kept as its control net (no smoothing in the stand-in).</summary>
    [Serializable]
    public class SubD : GeometryBase
    {
        internal Mesh ControlNet;
        public static SubD CreateFromMesh(Mesh mesh) => mesh == null ? null : new SubD { ControlNet = mesh.DuplicateMesh() };
        internal override IEnumerable<Point3d> Points() => ControlNet.Vertices.Select(v => new Point3d(v.X, v.Y, v.Z));
        public override bool Transform(Transform xform) => ControlNet.Transform(xform);
        public override GeometryBase Duplicate() => CreateFromMesh(ControlNet);

        public IEnumerable<SubDEdge> Edges
        {
            get
            {
                var seen = new HashSet<(int, int)>();
                foreach (var f in ControlNet.Faces)
                    foreach (var (a, b) in Mesh.FaceEdges(f))
                        if (seen.Add(a < b ? (a, b) : (b, a)))
                        {
                            var p = ControlNet.Vertices[a]; var q = ControlNet.Vertices[b];
                            yield return new SubDEdge(new Point3d(p.X, p.Y, p.Z), new Point3d(q.X, q.Y, q.Z));
                        }
            }
        }
    }

    public class SubDEdge
    {
        readonly Point3d from, to;
        internal SubDEdge(Point3d from, Point3d to) { this.from = from; this.to = to; }
        /// <summary>
        /// The curve is the straight control-net segment between the two vertices, and clampEnds is
        /// ignored. In RhinoCommon the result follows the edge of the subdivided limit surface.
        /// </summary>
        public NurbsCurve ToNurbsCurve(bool clampEnds) => NurbsCurve.Create(false, 1, new[] { from, to });
    }

    // ---------------------------------------------------------------- RTree

    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs(int id) { Id = id; }
        public int Id { get; }
    }

    /// <summary>Point search structure: items sorted by X, range-searched by binary search then filtered on Y and Z.</summary>
    public class RTree
    {
        readonly List<(Point3d P, int Id)> items = new List<(Point3d, int)>();
        (Point3d P, int Id)[] sorted;
        readonly object sync = new object();

        public bool Insert(Point3d point, int elementId)
        {
            lock (sync) { items.Add((point, elementId)); sorted = null; }
            return true;
        }

        public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
        {
            (Point3d P, int Id)[] s;
            lock (sync) s = sorted ??= items.OrderBy(i => i.P.X).ToArray();
            int lo = 0, hi = s.Length;
            while (lo < hi) { int mid = (lo + hi) / 2; if (s[mid].P.X < box.Min.X) lo = mid + 1; else hi = mid; }
            bool found = false;
            for (int i = lo; i < s.Length && s[i].P.X <= box.Max.X; i++)
            {
                var p = s[i].P;
                if (p.Y < box.Min.Y || p.Y > box.Max.Y || p.Z < box.Min.Z || p.Z > box.Max.Z) continue;
                found = true;
                callback?.Invoke(this, new RTreeEventArgs(s[i].Id));
            }
            // Returns whether any item matched the box. RhinoCommon's Search reports whether the
            // whole tree was searched, so it can be true with no hits.
            return found;
        }
    }
}
