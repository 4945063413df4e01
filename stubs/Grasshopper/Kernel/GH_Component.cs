// Stands in for Grasshopper's components (Grasshopper.Kernel): GH_Component with its parameter managers and
// parameter server, and IGH_DataAccess, which runs SolveInstance once per item (longest list) or list in each
// branch, or once for whole trees.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    /// <summary>Components whose parameter lists can grow and shrink.</summary>
    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    public class GH_ParamServerEventArgs : EventArgs { }

    public class GH_ComponentParamServer
    {
        private readonly GH_Component m_owner;
        internal GH_ComponentParamServer(GH_Component owner) { m_owner = owner; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        /// <summary>Raised when a parameter of the component changes (for example its nickname).</summary>
        public event EventHandler<GH_ParamServerEventArgs> ParameterChanged;

        /// <summary>Adds a parameter on one side; a negative index appends.</summary>
        internal int RegisterParam(GH_ParameterSide side, IGH_Param param, int index = -1)
        {
            var list = side == GH_ParameterSide.Input ? Input : Output;
            ((IGH_ParamInternals)param).Owner = m_owner;
            if (index < 0 || index > list.Count) index = list.Count;
            list.Insert(index, param);
            param.ObjectChanged += (s, e) => ParameterChanged?.Invoke(m_owner, new GH_ParamServerEventArgs());
            return index;
        }
    }

    /// <summary>
    /// This access offers only these getters and setters. Grasshopper's IGH_DataAccess also has
    /// name-based GetData and GetDataList, the current Iteration, and more.
    /// </summary>
    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        bool SetData(string name, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataList(string name, IEnumerable data);
        bool SetDataTree(int index, IGH_Structure tree);
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject, IGH_BakeAwareObject
    {
        private bool m_hidden;

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }

        /// <summary>Short text shown under the component.</summary>
        public string Message { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        public bool Hidden
        {
            get => m_hidden;
            set
            {
                if (m_hidden == value) return;
                m_hidden = value;
                OnObjectChanged();
                OnAttributesChanged();
            }
        }

        private IEnumerable<IGH_Goo> OutputData => Params.Output.SelectMany(p => p.VolatileData.AllData(true));
        public bool IsPreviewCapable => OutputData.Any(g => g is IGH_PreviewData);
        public BoundingBox ClippingBox => GH_PreviewUtil.ClippingBox(OutputData);
        public void DrawViewportWires(IGH_PreviewArgs args) => GH_PreviewUtil.Draw(OutputData, args, true);
        public void DrawViewportMeshes(IGH_PreviewArgs args) => GH_PreviewUtil.Draw(OutputData, args, false);
        public bool IsBakeCapable => OutputData.Any();
        public void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids) => BakeGeometry(doc, null, obj_ids);

        public void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            var util = new GH_BakeUtility(OnPingDocument());
            foreach (var p in Params.Output) util.BakeObjects(p.VolatileData, att, doc);
            obj_ids.AddRange(util.BakedIds);
        }

        public override void ClearData()
        {
            base.ClearData();
            foreach (var p in Params.Input.Concat(Params.Output))
                if (p.Phase != GH_SolutionPhase.Blank || !p.VolatileData.IsEmpty)
                {
                    p.ClearData();
                    ((GH_ActiveObject)p).Phase = GH_SolutionPhase.Blank;
                }
        }

        internal override void ExpireDownstreamObjects()
        {
            foreach (var p in Params.Output)
                foreach (var r in p.Recipients.ToArray()) r.ExpireSolution(false);
        }

        internal override IEnumerable<IGH_Param> InputParams() => Params.Input;

        internal override void Solve()
        {
            Phase = GH_SolutionPhase.Collecting;
            foreach (var p in Params.Input)
            {
                ((IGH_ParamInternals)p).CollectData();
                ((GH_ActiveObject)p).Phase = GH_SolutionPhase.Collected;
            }
            Phase = GH_SolutionPhase.Computing;
            var missing = Params.Input.FirstOrDefault(p => !p.Optional && p.VolatileData.IsEmpty);
            if (missing != null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {missing.NickName} failed to collect data");
            else
                ComputeData();
            foreach (var p in Params.Input.Concat(Params.Output)) ((GH_ActiveObject)p).Phase = GH_SolutionPhase.Computed;
            Phase = RuntimeMessageLevel == GH_RuntimeMessageLevel.Error ? GH_SolutionPhase.Failed : GH_SolutionPhase.Computed;
        }

        /// <summary>
        /// Branches of item and list inputs are matched by index (the last branch repeats); within a branch,
        /// item inputs are matched by index with the last item repeating (longest list). Tree inputs are
        /// handed over whole. Item and list outputs go to the path of the branch being solved.
        /// </summary>
        private void ComputeData()
        {
            var drivers = Params.Input.Where(p => p.Access != GH_ParamAccess.tree).ToList();
            var master = drivers.OrderByDescending(p => p.VolatileData.PathCount).FirstOrDefault();
            int branchCount = master == null ? 1 : Math.Max(1, master.VolatileData.PathCount);
            var access = new GH_ComponentDataAccess(this);
            BeforeSolveInstance();
            for (int b = 0; b < branchCount; b++)
            {
                var paths = master?.VolatileData.Paths;
                access.Path = paths == null || paths.Count == 0 ? new GH_Path(0) : paths[Math.Min(b, paths.Count - 1)];
                access.Branches = Params.Input.Select(p => p.Access == GH_ParamAccess.tree ? null : Branch(p.VolatileData, b)).ToArray();
                int iterations = Math.Max(1, Enumerable.Range(0, Params.Input.Count)
                    .Where(i => Params.Input[i].Access == GH_ParamAccess.item)
                    .Select(i => access.Branches[i].Count).DefaultIfEmpty(1).Max());
                for (access.Item = 0; access.Item < iterations; access.Item++)
                {
                    try { SolveInstance(access); }
                    catch (Exception e) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception: " + e.Message); }
                }
            }
            foreach (var p in Params.Output) ((IGH_ParamInternals)p).PostProcessData();
            AfterSolveInstance();
        }

        private static IList Branch(IGH_Structure data, int index)
        {
            if (data.PathCount == 0) return new object[0];
            return data.get_Branch(data.Paths[Math.Min(index, data.PathCount - 1)]);
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("Hidden", Hidden);
            WriteParams(writer, "param_input", Params.Input);
            WriteParams(writer, "param_output", Params.Output);
            return base.Write(writer);
        }

        private static void WriteParams(GH_IWriter writer, string name, List<IGH_Param> list)
        {
            writer.SetInt32(name + "_count", list.Count);
            for (int i = 0; i < list.Count; i++) list[i].Write(writer.CreateChunk(name, i));
        }

        public override bool Read(GH_IReader reader)
        {
            var hidden = false;
            if (reader.TryGetBoolean("Hidden", ref hidden)) m_hidden = hidden;
            ReadParams(reader, "param_input", GH_ParameterSide.Input);
            ReadParams(reader, "param_output", GH_ParameterSide.Output);
            return base.Read(reader);
        }

        /// <summary>Reads saved parameters by index; variable components get the extra ones created first.</summary>
        private void ReadParams(GH_IReader reader, string name, GH_ParameterSide side)
        {
            var list = side == GH_ParameterSide.Input ? Params.Input : Params.Output;
            var count = list.Count;
            reader.TryGetInt32(name + "_count", ref count);
            for (int i = list.Count; i < count && this is IGH_VariableParameterComponent variable; i++)
                Params.RegisterParam(side, variable.CreateParameter(side, i), i);
            for (int i = 0; i < Math.Min(count, list.Count); i++)
            {
                var chunk = reader.FindChunk(name, i);
                if (chunk != null) list[i].Read(chunk);
            }
        }

        /// <summary>
        /// Only number parameters take a default value in this manager, and only the kinds listed
        /// below can be added. Grasshopper's manager has default overloads for most kinds and many
        /// more kinds, such as curves and breps.
        /// </summary>
        public abstract class GH_ParamManager
        {
            private readonly GH_Component m_owner;
            private readonly GH_ParameterSide m_side;
            internal GH_ParamManager(GH_Component owner, GH_ParameterSide side) { m_owner = owner; m_side = side; }

            private List<IGH_Param> List => m_side == GH_ParameterSide.Input ? m_owner.Params.Input : m_owner.Params.Output;
            public int ParamCount => List.Count;
            public IGH_Param this[int index] => List[index];

            public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
            {
                param.Name = name;
                param.NickName = nickname;
                param.Description = description;
                param.Access = access;
                return m_owner.Params.RegisterParam(m_side, param);
            }

            private int Add(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access, object[] defaults)
            {
                var index = AddParameter(param, name, nickname, description, access);
                if (defaults.Length > 0) ((IGH_PersistentParam)param).SetPersistentData(defaults);
                return index;
            }

            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access, new object[0]);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Geometry(), name, nickname, description, access, new object[0]);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Boolean(), name, nickname, description, access, new object[0]);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(), name, nickname, description, access, new object[0]);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access, new object[0]);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new Param_Number(), name, nickname, description, access, new object[] { @default });
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access, new object[0]);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Colour(), name, nickname, description, access, new object[0]);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(), name, nickname, description, access, new object[0]);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Vector(), name, nickname, description, access, new object[0]);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Plane(), name, nickname, description, access, new object[0]);
            public int AddRectangleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Rectangle(), name, nickname, description, access, new object[0]);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Mesh(), name, nickname, description, access, new object[0]);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner, GH_ParameterSide.Input) { }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner, GH_ParameterSide.Output) { }
        }
    }

    /// <summary>The data of one SolveInstance call: the current branch of each input and the current item.</summary>
    internal sealed class GH_ComponentDataAccess : IGH_DataAccess
    {
        private readonly GH_Component m_owner;
        internal GH_Path Path;
        internal IList[] Branches;
        internal int Item;

        internal GH_ComponentDataAccess(GH_Component owner) { m_owner = owner; }

        private int Index(List<IGH_Param> list, string name) => list.FindIndex(p => p.Name == name || p.NickName == name);

        private bool Fail(IGH_Goo goo, Type target)
        {
            m_owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {goo.TypeName} to {target.Name}");
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= Branches.Length || Branches[index] == null || Branches[index].Count == 0) return false;
            var branch = Branches[index];
            var goo = branch[Math.Min(Item, branch.Count - 1)] as IGH_Goo;
            if (goo == null) return false;
            if (GH_Convert.CastGoo(goo, out T value)) { destination = value; return true; }
            return Fail(goo, typeof(T));
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= Branches.Length || Branches[index] == null || Branches[index].Count == 0) return false;
            foreach (IGH_Goo goo in Branches[index])
            {
                if (goo == null) continue;
                if (GH_Convert.CastGoo(goo, out T value)) list.Add(value);
                else Fail(goo, typeof(T));
            }
            return true;
        }

        public bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo => GetDataTree(Index(m_owner.Params.Input, name), out tree);

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = null;
            if (index < 0 || index >= m_owner.Params.Input.Count) return false;
            var data = m_owner.Params.Input[index].VolatileData;
            tree = data as GH_Structure<T>;
            if (tree != null) return true;
            tree = new GH_Structure<T>();
            foreach (var path in data.Paths)
            {
                var branch = tree.EnsurePath(path);
                foreach (IGH_Goo goo in data.get_Branch(path))
                {
                    if (goo == null) branch.Add(default);
                    else if (GH_Convert.CastGoo(goo, out T value)) branch.Add(value);
                    else return Fail(goo, typeof(T));
                }
            }
            return true;
        }

        private bool Add(int index, object data, GH_Path path)
        {
            if (index < 0 || index >= m_owner.Params.Output.Count) return false;
            if (((IGH_ParamInternals)m_owner.Params.Output[index]).AddData(data, path, out var error)) return true;
            m_owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
            return false;
        }

        private IList EnsurePath(int index, GH_Path path, IList items)
        {
            ((IGH_ParamInternals)m_owner.Params.Output[index]).EnsurePath(path);
            return items;
        }

        public bool SetData(int index, object data) => Add(index, data, Path);
        public bool SetData(string name, object data) => SetData(Index(m_owner.Params.Output, name), data);

        public bool SetDataList(int index, IEnumerable data)
        {
            if (index < 0 || index >= m_owner.Params.Output.Count) return false;
            var ok = true;
            var output = (IGH_ParamInternals)m_owner.Params.Output[index];
            output.EnsurePath(Path);
            if (data == null) return true;
            foreach (var item in data)
                if (!output.AddData(item, Path, out var error)) { m_owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error); ok = false; }
            return ok;
        }

        public bool SetDataList(string name, IEnumerable data) => SetDataList(Index(m_owner.Params.Output, name), data);

        public bool SetDataTree(int index, IGH_Structure tree)
        {
            if (index < 0 || index >= m_owner.Params.Output.Count || tree == null) return false;
            var ok = true;
            foreach (var path in tree.Paths.ToArray())
                foreach (var item in EnsurePath(index, path, tree.get_Branch(path)))
                    ok &= Add(index, item, path);
            return ok;
        }
    }
}
