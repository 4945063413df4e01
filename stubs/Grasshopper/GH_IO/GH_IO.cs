// Stands in for Grasshopper's GH_IO library (namespaces GH_IO and GH_IO.Serialization): chunks of named,
// indexed items (GH_IWriter/GH_IReader) and GH_Archive, which stores a chunk tree as bytes or in a file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace GH_IO
{
    /// <summary>Anything that writes itself into a chunk and reads itself back.</summary>
    public interface GH_ISerializable
    {
        bool Write(Serialization.GH_IWriter writer);
        bool Read(Serialization.GH_IReader reader);
    }
}

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetBoolean(string name, bool value);
        void SetInt32(string name, int value);
        void SetInt32(string name, int index, int value);
        void SetInt64(string name, long value);
        void SetDouble(string name, double value);
        void SetDouble(string name, int index, double value);
        void SetString(string name, string value);
        void SetGuid(string name, Guid value);
        void SetGuid(string name, int index, Guid value);
        void SetByteArray(string name, byte[] value);
        void SetDrawingColor(string name, Color value);
        GH_IWriter CreateChunk(string name);
        GH_IWriter CreateChunk(string name, int index);
    }

    public interface GH_IReader
    {
        bool ItemExists(string name);
        bool ItemExists(string name, int index);
        bool GetBoolean(string name);
        int GetInt32(string name);
        int GetInt32(string name, int index);
        double GetDouble(string name);
        double GetDouble(string name, int index);
        string GetString(string name);
        Guid GetGuid(string name);
        Guid GetGuid(string name, int index);
        byte[] GetByteArray(string name);
        bool TryGetBoolean(string name, ref bool value);
        bool TryGetInt32(string name, ref int value);
        bool TryGetInt64(string name, ref long value);
        bool TryGetString(string name, ref string value);
        bool TryGetGuid(string name, ref Guid value);
        bool TryGetGuid(string name, int index, ref Guid value);
        bool TryGetDrawingColor(string name, ref Color value);
        GH_IReader FindChunk(string name);
        GH_IReader FindChunk(string name, int index);
    }

    /// <summary>One node of an archive: typed items and child chunks, each keyed by name and index.</summary>
    public sealed class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> m_items = new Dictionary<string, object>();
        private readonly List<KeyValuePair<string, GH_Chunk>> m_chunks = new List<KeyValuePair<string, GH_Chunk>>();

        private static string Key(string name, int index) => index < 0 ? name : name + "\u0001" + index;
        private void Set(string name, int index, object value) => m_items[Key(name, index)] = value;

        private T Get<T>(string name, int index)
        {
            if (!m_items.TryGetValue(Key(name, index), out var v))
                throw new KeyNotFoundException($"Item '{name}'{(index < 0 ? "" : "(" + index + ")")} does not exist in this chunk");
            return (T)v;
        }

        private bool TryGet<T>(string name, int index, ref T value)
        {
            if (!(m_items.TryGetValue(Key(name, index), out var v) && v is T t)) return false;
            value = t;
            return true;
        }

        public void SetBoolean(string name, bool value) => Set(name, -1, value);
        public void SetInt32(string name, int value) => Set(name, -1, value);
        public void SetInt32(string name, int index, int value) => Set(name, index, value);
        public void SetInt64(string name, long value) => Set(name, -1, value);
        public void SetDouble(string name, double value) => Set(name, -1, value);
        public void SetDouble(string name, int index, double value) => Set(name, index, value);
        public void SetString(string name, string value) => Set(name, -1, value ?? "");
        public void SetGuid(string name, Guid value) => Set(name, -1, value);
        public void SetGuid(string name, int index, Guid value) => Set(name, index, value);
        public void SetByteArray(string name, byte[] value) => Set(name, -1, value ?? new byte[0]);
        public void SetDrawingColor(string name, Color value) => Set(name, -1, value);

        public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);
        public GH_IWriter CreateChunk(string name, int index)
        {
            var chunk = new GH_Chunk();
            m_chunks.Add(new KeyValuePair<string, GH_Chunk>(Key(name, index), chunk));
            return chunk;
        }

        public bool ItemExists(string name) => m_items.ContainsKey(Key(name, -1));
        public bool ItemExists(string name, int index) => m_items.ContainsKey(Key(name, index));
        public bool GetBoolean(string name) => Get<bool>(name, -1);
        public int GetInt32(string name) => Get<int>(name, -1);
        public int GetInt32(string name, int index) => Get<int>(name, index);
        public double GetDouble(string name) => Get<double>(name, -1);
        public double GetDouble(string name, int index) => Get<double>(name, index);
        public string GetString(string name) => Get<string>(name, -1);
        public Guid GetGuid(string name) => Get<Guid>(name, -1);
        public Guid GetGuid(string name, int index) => Get<Guid>(name, index);
        public byte[] GetByteArray(string name) => Get<byte[]>(name, -1);
        public bool TryGetBoolean(string name, ref bool value) => TryGet(name, -1, ref value);
        public bool TryGetInt32(string name, ref int value) => TryGet(name, -1, ref value);
        public bool TryGetInt64(string name, ref long value) => TryGet(name, -1, ref value);
        public bool TryGetString(string name, ref string value) => TryGet(name, -1, ref value);
        public bool TryGetGuid(string name, ref Guid value) => TryGet(name, -1, ref value);
        public bool TryGetGuid(string name, int index, ref Guid value) => TryGet(name, index, ref value);
        public bool TryGetDrawingColor(string name, ref Color value) => TryGet(name, -1, ref value);

        public GH_IReader FindChunk(string name) => FindChunk(name, -1);
        public GH_IReader FindChunk(string name, int index)
        {
            var key = Key(name, index);
            foreach (var c in m_chunks)
                if (c.Key == key) return c.Value;
            return null;
        }

        // Binary layout: item count, then per item key, type code and value; chunk count, then per chunk key and chunk.
        internal void Write(BinaryWriter w)
        {
            w.Write(m_items.Count);
            foreach (var item in m_items)
            {
                w.Write(item.Key);
                switch (item.Value)
                {
                    case bool b: w.Write((byte)1); w.Write(b); break;
                    case int i: w.Write((byte)2); w.Write(i); break;
                    case long l: w.Write((byte)3); w.Write(l); break;
                    case double d: w.Write((byte)4); w.Write(d); break;
                    case string s: w.Write((byte)5); w.Write(s); break;
                    case Guid g: w.Write((byte)6); w.Write(g.ToByteArray()); break;
                    case byte[] a: w.Write((byte)7); w.Write(a.Length); w.Write(a); break;
                    case Color c: w.Write((byte)8); w.Write(c.ToArgb()); break;
                }
            }
            w.Write(m_chunks.Count);
            foreach (var c in m_chunks)
            {
                w.Write(c.Key);
                c.Value.Write(w);
            }
        }

        internal static GH_Chunk Read(BinaryReader r)
        {
            var chunk = new GH_Chunk();
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                var key = r.ReadString();
                object value;
                switch (r.ReadByte())
                {
                    case 1: value = r.ReadBoolean(); break;
                    case 2: value = r.ReadInt32(); break;
                    case 3: value = r.ReadInt64(); break;
                    case 4: value = r.ReadDouble(); break;
                    case 5: value = r.ReadString(); break;
                    case 6: value = new Guid(r.ReadBytes(16)); break;
                    case 7: value = r.ReadBytes(r.ReadInt32()); break;
                    case 8: value = Color.FromArgb(r.ReadInt32()); break;
                    default: throw new InvalidDataException("Unknown item type in archive");
                }
                chunk.m_items[key] = value;
            }
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                var key = r.ReadString();
                chunk.m_chunks.Add(new KeyValuePair<string, GH_Chunk>(key, Read(r)));
            }
            return chunk;
        }
    }

    /// <summary>A tree of chunks that objects write into and read from, stored as bytes or as a file.</summary>
    public class GH_Archive
    {
        private static readonly byte[] Magic = { (byte)'G', (byte)'H', (byte)'A', 1 };
        private GH_Chunk m_root = new GH_Chunk();

        public bool AppendObject(GH_ISerializable obj, string name) => obj.Write(m_root.CreateChunk(name));

        public bool ExtractObject(GH_ISerializable obj, string name)
        {
            var chunk = m_root.FindChunk(name);
            return chunk != null && obj.Read(chunk);
        }

        public byte[] Serialize_Binary()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Magic);
                m_root.Write(w);
                w.Flush();
                return ms.ToArray();
            }
        }

        public bool Deserialize_Binary(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                var head = r.ReadBytes(Magic.Length);
                for (int i = 0; i < Magic.Length; i++)
                    if (head.Length != Magic.Length || head[i] != Magic[i]) return false;
                m_root = GH_Chunk.Read(r);
                return true;
            }
        }

        public bool WriteToFile(string path)
        {
            File.WriteAllBytes(path, Serialize_Binary());
            return true;
        }

        public bool ReadFromFile(string path) => File.Exists(path) && Deserialize_Binary(File.ReadAllBytes(path));
    }
}
