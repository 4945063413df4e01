// Stand-in for Rhino's RhinoCommon (Rhino.FileIO, Rhino.Collections.ArchivableDictionary): binary
// archives that round-trip strings and dictionaries, and the stand-in's own document file format
// (read by File3dm and by opening a document). It is not the real .3dm format.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino.Collections
{
    /// <summary>Named values that can be written to and read from an archive.</summary>
    public class ArchivableDictionary
    {
        internal readonly Dictionary<string, object> items = new Dictionary<string, object>();

        public int Count => items.Count;
        /// <summary>
        /// Only string and Transform values can be set in this stub; Rhino's ArchivableDictionary
        /// also takes numbers, booleans, points, vectors, geometry, nested dictionaries and more,
        /// each with its own Set and TryGet methods.
        /// </summary>
        public bool Set(string key, string val) { items[key] = val; return true; }
        public bool Set(string key, Transform val) { items[key] = val; return true; }
        public bool Remove(string key) => items.Remove(key);
        public bool TryGetValue(string key, out object value) => items.TryGetValue(key, out value);
        public bool TryGetString(string key, out string value)
        {
            var ok = items.TryGetValue(key, out var v) && v is string;
            value = ok ? (string)v : null;
            return ok;
        }

        internal ArchivableDictionary Clone()
        {
            var d = new ArchivableDictionary();
            foreach (var kv in items) d.items[kv.Key] = kv.Value;
            return d;
        }
    }
}

namespace Rhino.FileIO
{
    public class FileWriteOptions { }

    public class FileReadOptions
    {
        /// <summary>True when the file is opened as the document (not imported or merged).</summary>
        public bool OpenMode { get; internal set; } = true;
    }

    /// <summary>
    /// This writer offers only strings and dictionaries, written as plain BinaryWriter data;
    /// Rhino's BinaryArchiveWriter has many more Write methods (numbers, points, transforms,
    /// geometry) and writes the 3dm chunk format.
    /// </summary>
    public class BinaryArchiveWriter
    {
        internal readonly BinaryWriter w;
        internal BinaryArchiveWriter(Stream s) { w = new BinaryWriter(s); }

        public void WriteString(string value) { w.Write(value != null); if (value != null) w.Write(value); }

        public void WriteDictionary(ArchivableDictionary dictionary)
        {
            w.Write(dictionary.Count);
            foreach (var kv in dictionary.items)
            {
                w.Write(kv.Key);
                switch (kv.Value)
                {
                    case string s: w.Write((byte)1); w.Write(s); break;
                    case Transform t: w.Write((byte)2); for (int i = 0; i < 16; i++) w.Write(t[i / 4, i % 4]); break;
                    default: throw new NotSupportedException($"Cannot archive a {kv.Value?.GetType().Name}");
                }
            }
        }
    }

    /// <summary>
    /// This reader mirrors the writer above, so it reads only strings and dictionaries, unlike
    /// Rhino's BinaryArchiveReader with its many Read methods over the 3dm chunk format.
    /// </summary>
    public class BinaryArchiveReader
    {
        internal readonly BinaryReader r;
        internal BinaryArchiveReader(Stream s) { r = new BinaryReader(s); }

        public string ReadString() => r.ReadBoolean() ? r.ReadString() : null;

        public ArchivableDictionary ReadDictionary()
        {
            var d = new ArchivableDictionary();
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var key = r.ReadString();
                switch (r.ReadByte())
                {
                    case 1: d.items[key] = r.ReadString(); break;
                    case 2: var t = new Transform(); for (int k = 0; k < 16; k++) t[k / 4, k % 4] = r.ReadDouble(); d.items[key] = t; break;
                    default: throw new InvalidDataException("Unknown archived value type");
                }
            }
            return d;
        }
    }

    public class File3dmSettings
    {
        public UnitSystem ModelUnitSystem { get; internal set; }
    }

    public class File3dmObject
    {
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
    }

    /// <summary>A document file read without opening it (stand-in format, see <see cref="DocFile"/>).</summary>
    public class File3dm
    {
        public File3dmSettings Settings { get; } = new File3dmSettings();
        public List<File3dmObject> Objects { get; } = new List<File3dmObject>();

        public static File3dm Read(string path)
        {
            var doc = new RhinoDoc();
            using (var s = File.OpenRead(path)) DocFile.Read(s, doc, false);
            var f = new File3dm();
            f.Settings.ModelUnitSystem = doc.ModelUnitSystem;
            foreach (var o in doc.Objects.list) f.Objects.Add(new File3dmObject { Geometry = o.Geometry, Attributes = o.Attributes });
            return f;
        }
    }

    /// <summary>The stand-in's document file: tables, objects with their attributes and user data, and plug-in data.</summary>
    internal static class DocFile
    {
        const string Magic = "RhinoCommon stand-in document 1";

        static byte[] Block(Action<BinaryArchiveWriter> write)
        {
            using (var ms = new MemoryStream())
            {
                var a = new BinaryArchiveWriter(ms);
                write(a);
                a.w.Flush();
                return ms.ToArray();
            }
        }

        static void WriteBlock(BinaryWriter w, byte[] b) { w.Write(b.Length); w.Write(b); }
        static BinaryArchiveReader ReadBlock(BinaryReader r) => new BinaryArchiveReader(new MemoryStream(r.ReadBytes(r.ReadInt32())));
        static void Obj(BinaryWriter w, object o) { using (var ms = new MemoryStream()) { new BinaryFormatter().Serialize(ms, o); WriteBlock(w, ms.ToArray()); } }
        static T Obj<T>(BinaryReader r) { var b = r.ReadBytes(r.ReadInt32()); using (var ms = new MemoryStream(b)) return (T)new BinaryFormatter().Deserialize(ms); }

        internal static void Write(Stream s, RhinoDoc doc)
        {
            var a = new BinaryArchiveWriter(s);
            var w = a.w;
            w.Write(Magic);
            w.Write((int)doc.ModelUnitSystem);
            w.Write(doc.Layers.Count);
            foreach (var l in doc.Layers)
            {
                w.Write(l.Name); w.Write(l.Id.ToByteArray()); w.Write(l.Color.ToArgb()); w.Write(l.ParentLayerId.ToByteArray());
                w.Write(l.IsVisible); w.Write(l.IsLocked); w.Write(l.GetPersistentVisibility()); w.Write(l.GetPersistentLocking());
                w.Write(l.RenderMaterialIndex); w.Write(l.IsDeleted);
            }
            w.Write(doc.Layers.CurrentLayerIndex);
            w.Write(doc.Materials.Count);
            foreach (var m in doc.Materials)
            {
                w.Write(m.Name); w.Write(m.DiffuseColor.ToArgb()); w.Write(m.SpecularColor.ToArgb());
                w.Write(m.Shine); w.Write(m.Transparency); w.Write(m.Reflectivity);
                a.WriteString(m.bitmap?.FileReference?.FullPath); w.Write(m.bitmap?.Enabled ?? false);
                w.Write(m.RenderMaterial.TypeName);
                Obj(w, m.RenderMaterial.Fields.values);
            }
            var sun = doc.Lights.Sun;
            w.Write(sun.Enabled); w.Write(sun.Vector.X); w.Write(sun.Vector.Y); w.Write(sun.Vector.Z); w.Write(sun.Intensity);
            w.Write(doc.InstanceDefinitions.Count);
            foreach (var d in doc.InstanceDefinitions)
            {
                w.Write(d.Name);
                WriteObjects(a, d.objects);
            }
            WriteObjects(a, doc.Objects.list.Where(o => !o.IsDeleted).ToList());
            var blocks = new List<(Guid, byte[])>();
            foreach (var p in PlugIn.Loaded)
            {
                bool called = false;
                var b = Block(pa => called = p.CallWrite(doc, pa, new FileWriteOptions()));
                if (called) blocks.Add((p.Id, b));
            }
            w.Write(blocks.Count);
            foreach (var (id, b) in blocks) { w.Write(id.ToByteArray()); WriteBlock(w, b); }
            w.Flush();
        }

        static void WriteObjects(BinaryArchiveWriter a, List<RhinoObject> objects)
        {
            var w = a.w;
            w.Write(objects.Count);
            foreach (var o in objects)
            {
                w.Write(o.Id.ToByteArray());
                if (o is InstanceObject io)
                {
                    w.Write(io.InstanceDefinition.Index);
                    for (int i = 0; i < 16; i++) w.Write(io.InstanceXform[i / 4, i % 4]);
                }
                else { w.Write(-1); Obj(w, o.Geometry); }
                var at = o.Attributes;
                w.Write((int)at.Mode); w.Write((int)at.ColorSource); w.Write(at.ObjectColor.ToArgb()); w.Write(at.LayerIndex);
                w.Write((int)at.MaterialSource); w.Write(at.MaterialIndex);
                var strings = at.UserStrings.ToList();
                w.Write(strings.Count);
                foreach (var kv in strings) { w.Write(kv.Key); w.Write(kv.Value); }
                a.WriteDictionary(at.UserDictionary);
                var data = at.UserData.Where(d => d.ShouldWrite).ToList();
                w.Write(data.Count);
                foreach (var d in data)
                {
                    w.Write(d.GetType().FullName);
                    WriteBlock(w, Block(ua => d.WriteTo(ua)));
                }
            }
        }

        internal static void Read(Stream s, RhinoDoc doc, bool callPlugIns)
        {
            var a = new BinaryArchiveReader(s);
            var r = a.r;
            if (r.ReadString() != Magic) throw new InvalidDataException("Not a RhinoCommon stand-in document");
            doc.loading = true;
            try
            {
                doc.ModelUnitSystem = (UnitSystem)r.ReadInt32();
                int layers = r.ReadInt32();
                doc.Layers.Clear();
                for (int i = 0; i < layers; i++)
                {
                    var l = new Layer { Name = r.ReadString(), Id = new Guid(r.ReadBytes(16)), Color = Color.FromArgb(r.ReadInt32()), ParentLayerId = new Guid(r.ReadBytes(16)), IsVisible = r.ReadBoolean(), IsLocked = r.ReadBoolean() };
                    l.SetPersistentVisibility(r.ReadBoolean()); l.SetPersistentLocking(r.ReadBoolean());
                    l.RenderMaterialIndex = r.ReadInt32(); l.IsDeleted = r.ReadBoolean();
                    doc.Layers.AddQuiet(l);
                }
                var current = r.ReadInt32();
                doc.Layers.SetCurrentLayerIndex(current, true);
                int materials = r.ReadInt32();
                for (int i = 0; i < materials; i++)
                {
                    var m = new Material { Name = r.ReadString(), DiffuseColor = Color.FromArgb(r.ReadInt32()), SpecularColor = Color.FromArgb(r.ReadInt32()), Shine = r.ReadDouble(), Transparency = r.ReadDouble(), Reflectivity = r.ReadDouble() };
                    var bitmap = a.ReadString(); var enabled = r.ReadBoolean();
                    if (bitmap != null) { m.SetBitmapTexture(bitmap); m.bitmap.Enabled = enabled; }
                    var added = doc.Materials[doc.Materials.Add(m)];
                    added.RenderMaterial.TypeName = r.ReadString();
                    foreach (var kv in Obj<Dictionary<string, object>>(r)) added.RenderMaterial.Fields.Set(kv.Key, kv.Value);
                }
                var sun = doc.Lights.Sun;
                sun.Set(r.ReadBoolean(), new Vector3d(r.ReadDouble(), r.ReadDouble(), r.ReadDouble()), r.ReadDouble());
                int defs = r.ReadInt32();
                for (int i = 0; i < defs; i++)
                {
                    var name = r.ReadString();
                    var objs = ReadObjects(a, doc);
                    doc.InstanceDefinitions.Add(name, "", Point3d.Origin, objs.Select(o => o.Geometry), objs.Select(o => o.Attributes));
                }
                foreach (var o in ReadObjects(a, doc)) doc.Objects.list.Add(o);
                int blocks = r.ReadInt32();
                for (int i = 0; i < blocks; i++)
                {
                    var id = new Guid(r.ReadBytes(16));
                    var block = ReadBlock(r);
                    var p = PlugIn.Loaded.FirstOrDefault(x => x.Id == id);
                    if (callPlugIns && p != null) p.CallRead(doc, block, new FileReadOptions());
                }
            }
            finally { doc.loading = false; }
        }

        static List<RhinoObject> ReadObjects(BinaryArchiveReader a, RhinoDoc doc)
        {
            var r = a.r;
            var list = new List<RhinoObject>();
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var id = new Guid(r.ReadBytes(16));
                int def = r.ReadInt32();
                Transform xf = default;
                GeometryBase g = null;
                if (def >= 0) for (int k = 0; k < 16; k++) xf[k / 4, k % 4] = r.ReadDouble();
                else g = Obj<GeometryBase>(r);
                var at = new ObjectAttributes
                {
                    Mode = (ObjectMode)r.ReadInt32(), ColorSource = (ObjectColorSource)r.ReadInt32(), ObjectColor = Color.FromArgb(r.ReadInt32()),
                    LayerIndex = r.ReadInt32(), MaterialSource = (ObjectMaterialSource)r.ReadInt32(), MaterialIndex = r.ReadInt32(),
                };
                int strings = r.ReadInt32();
                for (int k = 0; k < strings; k++) at.SetUserString(r.ReadString(), r.ReadString());
                foreach (var kv in a.ReadDictionary().items) at.UserDictionary.items[kv.Key] = kv.Value;
                int data = r.ReadInt32();
                for (int k = 0; k < data; k++)
                {
                    var typeName = r.ReadString();
                    var block = ReadBlock(r);
                    var type = AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType(typeName)).FirstOrDefault(t => t != null);
                    if (type == null) continue; // data of a plug-in that is not loaded is dropped
                    var ud = (UserData)Activator.CreateInstance(type, true);
                    if (ud.ReadFrom(block)) at.UserData.Add(ud);
                }
                list.Add(def >= 0 ? new InstanceObject(doc, doc.InstanceDefinitions[def], xf, at, id) : RhinoObject.Create(doc, g, at, id));
            }
            return list;
        }
    }
}
