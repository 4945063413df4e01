// Stand-in for Rhino's RhinoCommon (Rhino.Display, Rhino.ApplicationSettings): display conduits run by
// a redraw, a pipeline whose draw calls draw nothing but are kept in a list (the "frame"), views,
// a view capture that draws a plain top-view wireframe of the document, display materials and colours.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    public static class ApplicationSettings
    {
        public static class AppearanceSettings
        {
            public static Color GridXAxisLineColor { get; set; } = Color.FromArgb(150, 75, 75);
            public static Color GridYAxisLineColor { get; set; } = Color.FromArgb(75, 150, 75);
            public static Color GridZAxisLineColor { get; set; } = Color.FromArgb(0, 0, 150);
        }
    }
}

namespace Rhino.Display
{
    public enum PointStyle { Simple = 1, ControlPoint = 2, RoundControlPoint = 3, RoundSimple = 4 }

    [Serializable]
    public struct Color4f
    {
        public Color4f(Color color) { R = color.R / 255f; G = color.G / 255f; B = color.B / 255f; A = color.A / 255f; }
        public Color4f(float red, float green, float blue, float alpha) { R = red; G = green; B = blue; A = alpha; }
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }

        static int Byte(float f) => Math.Max(0, Math.Min(255, (int)Math.Round(f * 255)));
        public Color AsSystemColor() => Color.FromArgb(Byte(A), Byte(R), Byte(G), Byte(B));
    }

    public class DisplayMaterial
    {
        DocObjects.Texture bitmap, transparencyTexture;

        public DisplayMaterial() { }
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public DisplayMaterial(DisplayMaterial other)
        {
            if (other == null) return;
            Diffuse = other.Diffuse; Specular = other.Specular; Shine = other.Shine; Transparency = other.Transparency;
            bitmap = other.bitmap; transparencyTexture = other.transparencyTexture;
        }
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
        public DisplayMaterial(Material material)
        {
            if (material == null) return;
            Diffuse = material.DiffuseColor; Specular = material.SpecularColor; Shine = material.Shine; Transparency = material.Transparency;
            bitmap = material.GetBitmapTexture(); transparencyTexture = material.GetTransparencyTexture();
        }

        public Color Diffuse { get; set; } = Color.White;
        public Color Specular { get; set; } = Color.White;
        public double Shine { get; set; }
        public double Transparency { get; set; }

        /// <summary>
        /// The front argument is ignored here: front and back share one bitmap texture and one
        /// transparency texture. Rhino's DisplayMaterial keeps separate front and back materials.
        /// </summary>
        public DocObjects.Texture GetBitmapTexture(bool front) => bitmap;
        public bool SetBitmapTexture(DocObjects.Texture texture, bool front) { bitmap = texture; return true; }
        public bool SetTransparencyTexture(DocObjects.Texture texture, bool front) { transparencyTexture = texture; return true; }
        public override string ToString() => $"DisplayMaterial({Diffuse.Name}, transparency {Transparency})";
    }

    /// <summary>
    /// This viewport has no members. Rhino's RhinoViewport carries the camera, the projection and
    /// the view extents that conduits read.
    /// </summary>
    public class RhinoViewport { }

    public class RhinoView
    {
        readonly RhinoDoc doc;
        internal RhinoView(RhinoDoc doc) { this.doc = doc; }
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
        internal RhinoDoc Document => doc;
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoDoc doc, RhinoView view, DisplayPipeline display) { RhinoDoc = doc; Viewport = view.ActiveViewport; Display = display; }
        public RhinoDoc RhinoDoc { get; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(RhinoDoc doc, RhinoView view, DisplayPipeline display) : base(doc, view, display) { }
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Unset;
        public void IncludeBoundingBox(BoundingBox box) { var b = BoundingBox; b.Union(box); BoundingBox = b; }
    }

    /// <summary>Code that draws into the viewports; enabled conduits run on every redraw.</summary>
    public class DisplayConduit
    {
        static readonly List<DisplayConduit> enabled = new List<DisplayConduit>();
        /// <summary>Draw calls of the last redraw, in order.</summary>
        internal static List<string> LastFrame = new List<string>();
        internal static int RedrawCount;

        bool on;
        public bool Enabled
        {
            get => on;
            set
            {
                on = value;
                lock (enabled) { enabled.Remove(this); if (value) enabled.Add(this); }
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }

        internal static void DrawFrame(RhinoDoc doc, RhinoView view)
        {
            var pipeline = new DisplayPipeline();
            DisplayConduit[] conduits;
            lock (enabled) conduits = enabled.ToArray();
            // Each redraw runs every enabled conduit once, on one pipeline and one view. Rhino
            // runs these channels for each viewport, among other drawing stages not offered here.
            foreach (var c in conduits)
            {
                try
                {
                    // The box a conduit adds is dropped after this call. In Rhino it widens the
                    // view's drawing bounds, so geometry outside the document's own extents is not
                    // clipped.
                    c.CalculateBoundingBox(new CalculateBoundingBoxEventArgs(doc, view, pipeline));
                    c.PostDrawObjects(new DrawEventArgs(doc, view, pipeline));
                    c.DrawOverlay(new DrawEventArgs(doc, view, pipeline));
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Display conduit {c.GetType().Name} failed: {ex}");
                }
            }
            LastFrame = pipeline.drawn;
            RedrawCount++;
        }
    }

    /// <summary>Records each draw call as one line of text; nothing is rasterised.</summary>
    public class DisplayPipeline
    {
        internal readonly List<string> drawn = new List<string>();
        /// <summary>
        /// Always true here. In Rhino it is false in display modes that draw no shading, such as
        /// wireframe.
        /// </summary>
        public bool SupportsShading => true;

        void Log(string what) => drawn.Add(what);
        static string C(Color c) => c.IsNamedColor ? c.Name : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

        public void DrawPointCloud(PointCloud cloud, int size) => Log($"PointCloud {cloud?.Count ?? 0} points, own colours, size {size}");
        public void DrawPointCloud(PointCloud cloud, int size, Color color) => Log($"PointCloud {cloud?.Count ?? 0} points, {C(color)}, size {size}");
        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int radius, Color color) => Log($"Points {points?.Count() ?? 0} {style} {radius} {C(color)}");
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Log($"Point {point} {style} {radius} {C(color)}");
        public void DrawLine(Line line, Color color, int thickness) => Log($"Line {line} {C(color)} {thickness}");
        public void DrawDottedLine(Line line, Color color) => Log($"DottedLine {line} {C(color)}");
        public void DrawArrow(Line line, Color color) => Log($"Arrow {line} {C(color)}");
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) => Log($"Polyline {polyline?.Count() ?? 0} points {C(color)} {thickness}");
        public void DrawCurve(Curve curve, Color color, int thickness) => Log($"Curve {curve?.GetType().Name} {C(color)} {thickness}");
        public void DrawMeshWires(Mesh mesh, Color color) => Log($"MeshWires {mesh?.Faces.Count ?? 0} faces {C(color)}");
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Log($"MeshShaded {mesh?.Vertices.Count ?? 0} vertices {mesh?.Faces.Count ?? 0} faces {(material == null ? "" : C(material.Diffuse))}");
        /// <summary>
        /// The border colour goes unrecorded, so a frame line cannot show it.
        /// </summary>
        public void DrawDot(TextDot dot, Color fillColor, Color textColor, Color borderColor) => Log($"Dot \"{dot?.Text}\" at {dot?.Point} fill {C(fillColor)} text {C(textColor)}");
        public void DrawText(TextEntity text, Color color) => Log($"Text \"{text?.PlainText}\" at {text?.Plane.Origin} {C(color)}");
        /// <summary>
        /// The transform is not applied or recorded, so the logged origin is the text's own
        /// untransformed plane origin, whereas Rhino draws the text at its transformed position.
        /// </summary>
        public void DrawText(TextEntity text, Color color, Transform xform) => Log($"Text \"{text?.PlainText}\" at {text?.Plane.Origin} {C(color)}");
    }

    /// <summary>Makes an image of a view: a top (XY) wireframe of the visible document objects.</summary>
    public class ViewCapture
    {
        public bool TransparentBackground { get; set; }
        /// <summary>
        /// DrawAxes, DrawGridAxes, DrawGrid and ScaleScreenItems are stored but never read by
        /// CaptureToBitmap, so the image never shows axes or a grid, whatever Rhino would draw for
        /// them.
        /// </summary>
        public bool DrawAxes { get; set; }
        public bool DrawGridAxes { get; set; }
        public bool DrawGrid { get; set; }
        public int Width { get; set; } = 640;
        public int Height { get; set; } = 480;
        public bool ScaleScreenItems { get; set; }

        public Bitmap CaptureToBitmap(RhinoView sourceView)
        {
            if (sourceView == null) return null;
            var doc = sourceView.Document;
            doc.Views.Redraw();
            var bmp = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(TransparentBackground ? Color.Transparent : Color.White);
                var objs = doc.Objects.GetObjectList(new ObjectEnumeratorSettings { VisibleFilter = true }).ToList();
                var box = BoundingBox.Unset;
                foreach (var o in objs) box.Union(o.Geometry.GetBoundingBox(true));
                if (!box.IsValid) return bmp;
                double w = Math.Max(box.Max.X - box.Min.X, 1e-9), h = Math.Max(box.Max.Y - box.Min.Y, 1e-9);
                double s = Math.Min((bmp.Width - 20) / w, (bmp.Height - 20) / h);
                PointF P(Point3d p) => new PointF((float)(10 + (p.X - box.Min.X) * s), (float)(bmp.Height - 10 - (p.Y - box.Min.Y) * s));
                foreach (var o in objs)
                {
                    // Only layer colour is honoured as a colour source. Any other source, such as
                    // colour from material or from parent, falls back to the object colour, where
                    // Rhino would use that material or parent colour.
                    var color = o.Attributes.ColorSource == ObjectColorSource.ColorFromLayer ? doc.Layers[o.Attributes.LayerIndex].Color : o.Attributes.ObjectColor;
                    using (var pen = new Pen(color))
                    using (var brush = new SolidBrush(color))
                    {
                        var mesh = o.Geometry as Mesh ?? (o.Geometry as Surface)?.ToMesh() ?? (o.Geometry as SubD)?.ControlNet;
                        if (o.Geometry is Brep b) { mesh = new Mesh(); foreach (var f in b.Faces) mesh.Append(f.ToMesh()); }
                        if (mesh != null)
                            foreach (var f in mesh.Faces)
                                foreach (var (a, c) in Mesh.FaceEdges(f))
                                    g.DrawLine(pen, P(new Point3d(mesh.Vertices[a].X, mesh.Vertices[a].Y, 0)), P(new Point3d(mesh.Vertices[c].X, mesh.Vertices[c].Y, 0)));
                        else if (o.Geometry is Curve curve)
                        {
                            if (!curve.TryGetPolyline(out var pl)) curve.ToNurbsCurve().ToPolyline(0, 0, 0, 0).TryGetPolyline(out pl);
                            if (pl.Count > 1) g.DrawLines(pen, pl.Select(P).ToArray());
                        }
                        else foreach (var p in o.Geometry.Points()) g.FillEllipse(brush, P(p).X - 2, P(p).Y - 2, 4, 4);
                    }
                }
            }
            return bmp;
        }
    }
}
