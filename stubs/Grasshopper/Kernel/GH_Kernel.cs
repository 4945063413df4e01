// Stands in for Grasshopper's kernel services (Grasshopper.Kernel): plug-in loading (GH_AssemblyInfo,
// GH_AssemblyPriority, GH_ComponentServer), conversions (GH_Convert), preview and bake interfaces and helpers,
// the document and settings servers, fonts and central settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Grasshopper.Kernel
{
    /// <summary>Describes a plug-in library; one subclass per plug-in assembly.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
    }

    public enum GH_LoadingInstruction { Proceed, Abort }

    /// <summary>Runs before the objects of its assembly are loaded; Abort skips the assembly.</summary>
    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    /// <summary>
    /// The object types of the loaded libraries. Loading an assembly runs its GH_AssemblyPriority classes,
    /// records its GH_AssemblyInfo and registers every public document object type it defines.
    /// </summary>
    public class GH_ComponentServer
    {
        private readonly List<Assembly> m_assemblies = new List<Assembly>();
        private readonly List<GH_AssemblyInfo> m_libraries = new List<GH_AssemblyInfo>();
        private readonly List<IGH_DocumentObject> m_proxies = new List<IGH_DocumentObject>();

        internal GH_ComponentServer() => LoadAssembly(typeof(GH_ComponentServer).Assembly);

        public IList<GH_AssemblyInfo> Libraries => m_libraries.AsReadOnly();

        /// <summary>One instance of each registered type, for listing names and categories.</summary>
        public IList<IGH_DocumentObject> ObjectProxies => m_proxies.AsReadOnly();

        public bool LoadAssembly(Assembly assembly)
        {
            if (m_assemblies.Contains(assembly)) return true;
            m_assemblies.Add(assembly);
            Type[] all;
            try { all = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
            var types = all.Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            foreach (var t in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
                if (((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad() == GH_LoadingInstruction.Abort) return false;
            foreach (var t in types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)))
                m_libraries.Add((GH_AssemblyInfo)Activator.CreateInstance(t));
            foreach (var t in types.Where(t => t.IsPublic || t.IsNestedPublic).Where(t => typeof(IGH_DocumentObject).IsAssignableFrom(t)))
            {
                try { m_proxies.Add((IGH_DocumentObject)Activator.CreateInstance(t)); }
                catch (TargetInvocationException) { }
            }
            return true;
        }

        /// <summary>A new object of the type with this component id, or null.</summary>
        public IGH_DocumentObject EmitObject(Guid componentGuid)
        {
            var proxy = m_proxies.FirstOrDefault(p => p.ComponentGuid == componentGuid);
            return proxy == null ? null : (IGH_DocumentObject)Activator.CreateInstance(proxy.GetType());
        }

        /// <summary>
        /// A new object whose name or else nickname matches (ignoring case; current types before obsolete ones).
        /// </summary>
        public IGH_DocumentObject EmitObject(string name)
        {
            bool Same(string a) => string.Equals(a, name, StringComparison.OrdinalIgnoreCase);
            var proxy = m_proxies.Where(p => Same(p.Name) || Same(p.NickName))
                                 .OrderBy(p => Same(p.Name) ? 0 : 1).ThenBy(p => p.Obsolete).FirstOrDefault();
            return proxy == null ? null : (IGH_DocumentObject)Activator.CreateInstance(proxy.GetType());
        }
    }

    /// <summary>The documents the editor has open.</summary>
    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        private readonly List<GH_Document> m_documents = new List<GH_Document>();

        public void AddDocument(GH_Document document)
        {
            if (m_documents.Contains(document)) return;
            m_documents.Add(document);
            if (document.Context == GH_DocumentContext.None) document.Context = GH_DocumentContext.Loaded;
        }

        public IEnumerator<GH_Document> GetEnumerator() => m_documents.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Named settings kept in a file in the user's application data folder.</summary>
    public class GH_SettingsServer
    {
        private readonly string m_path;
        private Dictionary<string, string> m_values;

        internal GH_SettingsServer(string name)
        {
            m_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", name + ".settings");
        }

        private Dictionary<string, string> Values
        {
            get
            {
                if (m_values != null) return m_values;
                m_values = new Dictionary<string, string>();
                if (File.Exists(m_path))
                    foreach (var line in File.ReadAllLines(m_path))
                    {
                        var eq = line.IndexOf('=');
                        if (eq > 0) m_values[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                return m_values;
            }
        }

        public bool GetValue(string key, bool @default)
        {
            lock (this) return Values.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : @default;
        }

        public void SetValue(string key, bool value)
        {
            lock (this)
            {
                Values[key] = value.ToString();
                Directory.CreateDirectory(Path.GetDirectoryName(m_path));
                File.WriteAllLines(m_path, Values.Select(kv => kv.Key + "=" + kv.Value));
            }
        }
    }

    public static class CentralSettings
    {
        /// <summary>
        /// Unlike Grasshopper, whose CentralSettings.PreviewMeshEdges can also be set, this stub
        /// only reads the value and has no setter.
        /// </summary>
        public static bool PreviewMeshEdges => Instances.Settings.GetValue(nameof(PreviewMeshEdges), true);
    }

    public static class GH_FontServer
    {
        private static readonly Graphics s_measure = Graphics.FromImage(new Bitmap(1, 1));
        public static Font Standard { get; } = new Font(FontFamily.GenericSansSerif, 8f);
        public static Font StandardAdjusted { get; } = new Font(FontFamily.GenericSansSerif, 7.5f);

        public static int StringWidth(string text, Font font)
        {
            lock (s_measure) return (int)Math.Ceiling(s_measure.MeasureString(text ?? "", font).Width);
        }
    }

    // ---------------------------------------------------------------------- preview and bake

    public interface IGH_PreviewArgs
    {
        RhinoViewport Viewport { get; }
        DisplayPipeline Display { get; }
        Color WireColour { get; }
        DisplayMaterial ShadeMaterial { get; }
        MeshingParameters MeshingParameters { get; }
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(IGH_PreviewArgs args);
        void DrawViewportMeshes(IGH_PreviewArgs args);
    }

    public interface IGH_PreviewData
    {
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(GH_PreviewWireArgs args);
        void DrawViewportMeshes(GH_PreviewMeshArgs args);
    }

    public interface IGH_BakeAwareObject
    {
        bool IsBakeCapable { get; }
        void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids);
        void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids);
    }

    public interface IGH_BakeAwareData
    {
        bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid);
    }

    public class GH_PreviewWireArgs
    {
        /// <summary>
        /// The viewport argument is dropped in this stub and there is no Viewport property, unlike
        /// Grasshopper's GH_PreviewWireArgs, which keeps the viewport and exposes it.
        /// </summary>
        public GH_PreviewWireArgs(RhinoViewport viewport, DisplayPipeline pipeline, Color color, int thickness)
        {
            Pipeline = pipeline; Color = color; Thickness = thickness;
        }

        public DisplayPipeline Pipeline { get; }
        public Color Color { get; }
        public int Thickness { get; }
    }

    public class GH_PreviewMeshArgs
    {
        /// <summary>
        /// The viewport argument is dropped in this stub and there is no Viewport property, unlike
        /// Grasshopper's GH_PreviewMeshArgs, which keeps the viewport and exposes it.
        /// </summary>
        public GH_PreviewMeshArgs(RhinoViewport viewport, DisplayPipeline pipeline, DisplayMaterial material, MeshingParameters meshingParameters)
        {
            Pipeline = pipeline; Material = material; MeshingParameters = meshingParameters;
        }

        public DisplayPipeline Pipeline { get; }
        public DisplayMaterial Material { get; }
        public MeshingParameters MeshingParameters { get; }
    }

    internal static class GH_PreviewUtil
    {
        public static BoundingBox ClippingBox(IEnumerable<IGH_Goo> data)
        {
            var box = BoundingBox.Unset;
            foreach (var goo in data)
                box.Union(goo is IGH_PreviewData p ? p.ClippingBox : goo is IGH_GeometricGoo g ? g.Boundingbox : BoundingBox.Unset);
            return box;
        }

        public static void Draw(IEnumerable<IGH_Goo> data, IGH_PreviewArgs args, bool wires)
        {
            foreach (var goo in data.OfType<IGH_PreviewData>())
                if (wires) goo.DrawViewportWires(new GH_PreviewWireArgs(args.Viewport, args.Display, args.WireColour, 1));
                else goo.DrawViewportMeshes(new GH_PreviewMeshArgs(args.Viewport, args.Display, args.ShadeMaterial, args.MeshingParameters));
        }
    }

    /// <summary>Adds goo to a Rhino document: bake-aware goo bakes itself, other geometry is added as is.</summary>
    public class GH_BakeUtility
    {
        /// <summary>The document is not needed: what is baked comes with each call.</summary>
        public GH_BakeUtility(GH_Document document) { }

        public List<Guid> BakedIds { get; } = new List<Guid>();

        public void BakeObjects(IGH_Structure data, ObjectAttributes att, RhinoDoc doc)
        {
            foreach (var goo in data.AllData(true))
            {
                if (goo is IGH_BakeAwareData bake)
                {
                    if (bake.BakeGeometry(doc, att, out var id) && id != Guid.Empty) BakedIds.Add(id);
                }
                else if (GH_Convert.ToGeometryBase(goo) is GeometryBase geometry)
                {
                    var id = doc.Objects.Add(geometry, att);
                    if (id != Guid.Empty) BakedIds.Add(id);
                }
            }
        }
    }

    // ---------------------------------------------------------------------- conversions

    public static class GH_Convert
    {
        public static System.Drawing.Point ToPoint(PointF point) => new System.Drawing.Point((int)Math.Round(point.X), (int)Math.Round(point.Y));

        /// <summary>The Rhino geometry held by goo or given directly (points become Point objects); else null.</summary>
        public static GeometryBase ToGeometryBase(object data)
        {
            switch (data)
            {
                case GeometryBase g: return g;
                case Point3d p: return new Rhino.Geometry.Point(p);
                case IGH_Goo goo:
                    var raw = goo.ScriptVariable();
                    return raw is IGH_Goo ? null : ToGeometryBase(raw);
                default: return null;
            }
        }

        /// <summary>Wraps geometry in the matching goo type; geometric goo is returned as is.</summary>
        public static IGH_GeometricGoo ToGeometricGoo(object data)
        {
            switch (data)
            {
                case IGH_GeometricGoo g: return g;
                case Point3d p: return new GH_Point(p);
                case Plane p: return new GH_Plane(p);
                case Rhino.Geometry.Point p: return new GH_Point(p.Location);
                case Mesh m: return new GH_Mesh(m);
                case PointCloud c: return new GH_PointCloud(c);
                case TextDot d: return new GH_TextDot(d);
                case TextEntity t: return new GH_TextEntity(t);
                case Curve c: return new GH_Curve(c);
                case IGH_Goo goo:
                    var raw = goo.ScriptVariable();
                    return raw is IGH_Goo ? null : ToGeometricGoo(raw);
                default: return null;
            }
        }

        /// <summary>Wraps any value in the goo type that fits it best.</summary>
        internal static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case double _: case float _: case decimal _: return new GH_Number(Convert.ToDouble(data, CultureInfo.InvariantCulture));
                case int _: case long _: case short _: return new GH_Integer(Convert.ToInt32(data, CultureInfo.InvariantCulture));
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Color c: return new GH_Colour(c);
                case Vector3d v: return new GH_Vector(v);
                case Line l: return new GH_Line(l);
                case Rectangle3d r: return new GH_Rectangle(r);
                case Transform x: return new GH_Transform(x);
                case DisplayMaterial m: return new GH_Material(m);
                default: return (IGH_Goo)ToGeometricGoo(data) ?? new GH_ObjectWrapper(data);
            }
        }

        /// <summary>Reads goo as Q: Q itself, a new Q goo cast from it, the goo's own cast, or its plain value.</summary>
        internal static bool CastGoo<Q>(IGH_Goo goo, out Q target)
        {
            target = default;
            if (goo is Q same) { target = same; return true; }
            var type = typeof(Q);
            if (typeof(IGH_Goo).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var made = (IGH_Goo)Activator.CreateInstance(type);
                if (made.CastFrom(goo)) { target = (Q)made; return true; }
            }
            if (goo.CastTo(ref target)) return true;
            var raw = goo.ScriptVariable();
            if (raw is Q value) { target = value; return true; }
            if (raw is IConvertible && typeof(IConvertible).IsAssignableFrom(type) && !type.IsEnum)
            {
                try { target = (Q)Convert.ChangeType(raw, type, CultureInfo.InvariantCulture); return true; }
                catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException) { }
            }
            return false;
        }

        public static byte[] CommonObjectToByteArray(CommonObject data)
        {
            if (data == null) return null;
            using (var ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, data);
                return ms.ToArray();
            }
        }

        public static T ByteArrayToCommonObject<T>(byte[] data) where T : CommonObject
        {
            if (data == null || data.Length == 0) return null;
            using (var ms = new MemoryStream(data))
                return new BinaryFormatter().Deserialize(ms) as T;
        }

        /// <summary>Writes a tree: per branch its path and per item its goo type and contents.</summary>
        internal static void WriteTree<T>(GH_Structure<T> tree, GH_IWriter writer) where T : IGH_Goo
        {
            writer.SetInt32("BranchCount", tree.PathCount);
            for (int b = 0; b < tree.PathCount; b++)
            {
                var chunk = writer.CreateChunk("Branch", b);
                var path = tree.Paths[b];
                chunk.SetInt32("PathLength", path.Length);
                for (int i = 0; i < path.Length; i++) chunk.SetInt32("Path", i, path[i]);
                var items = tree.Branches[b];
                chunk.SetInt32("ItemCount", items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    var item = chunk.CreateChunk("Item", i);
                    item.SetString("TypeName", items[i]?.GetType().FullName ?? "");
                    items[i]?.Write(item);
                }
            }
        }

        internal static void ReadTree<T>(GH_Structure<T> tree, GH_IReader reader, Func<T> instantiate) where T : class, IGH_Goo
        {
            tree.Clear();
            for (int b = 0; b < reader.GetInt32("BranchCount"); b++)
            {
                var chunk = reader.FindChunk("Branch", b);
                var path = new GH_Path(Enumerable.Range(0, chunk.GetInt32("PathLength")).Select(i => chunk.GetInt32("Path", i)).ToArray());
                var branch = tree.EnsurePath(path);
                for (int i = 0; i < chunk.GetInt32("ItemCount"); i++)
                {
                    var item = chunk.FindChunk("Item", i);
                    var typeName = item.GetString("TypeName");
                    var type = typeName.Length == 0 ? null : AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
                    var goo = type == null ? null : (Activator.CreateInstance(type) as T ?? instantiate());
                    goo?.Read(item);
                    branch.Add(goo);
                }
            }
        }
    }
}
