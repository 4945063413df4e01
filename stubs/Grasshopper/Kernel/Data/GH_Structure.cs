// Stands in for Grasshopper's data trees (Grasshopper.Kernel.Data): GH_Path branch addresses and
// GH_Structure<T>, branches of goo kept in path order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>A branch address such as {0;2;1}; compared element by element.</summary>
    public sealed class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        private readonly int[] m_indices;

        public GH_Path(params int[] indices) { m_indices = indices == null || indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone(); }

        public int Length => m_indices.Length;
        public int this[int index] => m_indices[index];

        public GH_Path AppendElement(int index) => new GH_Path(m_indices.Concat(new[] { index }).ToArray());

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (m_indices[i] != other.m_indices[i]) return m_indices[i].CompareTo(other.m_indices[i]);
            return Length.CompareTo(other.Length);
        }

        public bool Equals(GH_Path other) => !(other is null) && CompareTo(other) == 0;
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => m_indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", m_indices) + "}";
        public static bool operator ==(GH_Path a, GH_Path b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(GH_Path a, GH_Path b) => !(a == b);
    }

    /// <summary>Type-less view of a data tree.</summary>
    public interface IGH_Structure
    {
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        void Clear();
    }

    /// <summary>
    /// This tree only adds, looks up, flattens and duplicates branches. Grasshopper's GH_Structure
    /// can also graft, simplify and flatten itself in place, among much else.
    /// </summary>
    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedList<GH_Path, List<T>> m_branches = new SortedList<GH_Path, List<T>>();

        public GH_Structure() { }

        public int PathCount => m_branches.Count;
        public int DataCount => m_branches.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;
        public IList<GH_Path> Paths => m_branches.Keys;
        public IList<List<T>> Branches => m_branches.Values;

        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));

        public List<T> EnsurePath(GH_Path path)
        {
            if (!m_branches.TryGetValue(path, out var branch))
                m_branches.Add(path, branch = new List<T>());
            return branch;
        }

        /// <summary>The branch at the path, or null when there is none.</summary>
        public List<T> get_DataList(GH_Path path) => m_branches.TryGetValue(path, out var b) ? b : null;
        IList IGH_Structure.get_Branch(GH_Path path) => get_DataList(path);

        /// <summary>Appends to the last branch (or {0} when the tree has none).</summary>
        public void Append(T data) => Append(data, PathCount == 0 ? new GH_Path(0) : Paths[PathCount - 1]);
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public void Clear() => m_branches.Clear();

        public IEnumerable<IGH_Goo> AllData(bool skipNulls)
        {
            foreach (var branch in m_branches.Values)
                foreach (var item in branch)
                    if (!skipNulls || item != null) yield return item;
        }

        public List<T> FlattenData() => m_branches.Values.SelectMany(b => b).ToList();

        /// <summary>A new tree with the same paths holding the same item instances.</summary>
        public GH_Structure<T> ShallowDuplicate()
        {
            var dup = new GH_Structure<T>();
            foreach (var kv in m_branches) dup.m_branches.Add(kv.Key, new List<T>(kv.Value));
            return dup;
        }

        public override string ToString() => $"tree ({PathCount} branches, {DataCount} items)";
    }
}
