// Stands in for Grasshopper's parameters (Grasshopper.Kernel): IGH_Param, GH_Param<T> (sources, recipients,
// data collection with type conversion and data mapping) and GH_PersistentParam<T> (data kept in the
// parameter itself and used when nothing is wired in).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public interface IGH_Param : IGH_ActiveObject
    {
        Type Type { get; }
        GH_ParamKind Kind { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        GH_DataMapping DataMapping { get; set; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        IGH_Structure VolatileData { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
    }

    /// <summary>Parameters that keep their own data when nothing is wired in.</summary>
    public interface IGH_PersistentParam : IGH_Param
    {
        /// <summary>Replaces the kept data with the values (converted to the parameter type) and expires.</summary>
        void SetPersistentData(params object[] values);
    }

    /// <summary>What the component, the document and the archive need from any GH_Param.</summary>
    internal interface IGH_ParamInternals
    {
        GH_Component Owner { get; set; }
        List<IGH_Param> RecipientList { get; }
        void CollectData();
        void PostProcessData();
        bool AddData(object data, GH_Path path, out string error);
        void EnsurePath(GH_Path path);
        void ResolveSources(GH_Document document);
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_ParamInternals where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new GH_Structure<T>();
        private readonly List<IGH_Param> m_sources = new List<IGH_Param>();
        private readonly List<IGH_Param> m_recipients = new List<IGH_Param>();
        private GH_Component m_owner;
        private List<Guid> m_pendingSources;

        protected GH_Param(GH_InstanceDescription tag) : base(tag) { }

        public Type Type => typeof(T);
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public bool MutableNickName { get; set; } = true;
        public GH_DataMapping DataMapping { get; set; }
        public GH_ParamKind Kind => m_owner == null ? GH_ParamKind.floating : m_owner.Params.Input.Contains(this) ? GH_ParamKind.input : GH_ParamKind.output;
        public IList<IGH_Param> Sources => m_sources.AsReadOnly();
        public IList<IGH_Param> Recipients => m_recipients.AsReadOnly();
        public int SourceCount => m_sources.Count;
        public IGH_Structure VolatileData => m_data;

        GH_Component IGH_ParamInternals.Owner { get => m_owner; set => m_owner = value; }
        List<IGH_Param> IGH_ParamInternals.RecipientList => m_recipients;

        /// <summary>Wires source into this parameter and expires this parameter (and what depends on it).</summary>
        public void AddSource(IGH_Param source)
        {
            if (source == null || source == this || m_sources.Contains(source)) return;
            m_sources.Add(source);
            (source as IGH_ParamInternals)?.RecipientList.Add(this);
            ExpireSolution(false);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (!m_sources.Remove(source)) return;
            (source as IGH_ParamInternals)?.RecipientList.Remove(this);
            ExpireSolution(false);
        }

        public override GH_Document OnPingDocument() => m_owner?.OnPingDocument() ?? base.OnPingDocument();

        public override void CreateAttributes()
        {
            m_attributes = m_owner == null ? (IGH_Attributes)new GH_FloatingParamAttributes(this) : new GH_LinkedParamAttributes(this, m_owner.Attributes);
        }

        /// <summary>A new, empty instance of the parameter type.</summary>
        protected virtual T InstantiateT() => typeof(T).IsAbstract || typeof(T).IsInterface ? null : Activator.CreateInstance<T>();

        public override void ClearData()
        {
            base.ClearData();
            m_data.Clear();
        }

        /// <summary>Runs after the data has been collected (for inputs) or computed (for outputs).</summary>
        protected virtual void OnVolatileDataCollected() { }

        /// <summary>Supplies the data when no source is wired in; plain parameters have none.</summary>
        protected virtual void CollectVolatileData_Custom() { }

        internal override IEnumerable<IGH_Param> InputParams() => Kind == GH_ParamKind.output ? Enumerable.Empty<IGH_Param>() : new[] { this };

        internal override void ExpireDownstreamObjects()
        {
            foreach (var r in m_recipients.ToArray()) r.ExpireSolution(false);
            m_owner?.ExpireSolution(false);
        }

        internal override void Solve()
        {
            Phase = GH_SolutionPhase.Collecting;
            ((IGH_ParamInternals)this).CollectData();
            Phase = RuntimeMessageLevel == GH_RuntimeMessageLevel.Error ? GH_SolutionPhase.Failed : GH_SolutionPhase.Computed;
        }

        void IGH_ParamInternals.CollectData()
        {
            m_data.Clear();
            if (m_sources.Count == 0)
                CollectVolatileData_Custom();
            foreach (var source in m_sources)
            {
                var tree = source.VolatileData;
                foreach (var path in tree.Paths.ToArray())
                {
                    var branch = m_data.EnsurePath(path);
                    foreach (var item in tree.get_Branch(path))
                    {
                        if (TryConvert(item, out var goo, out var error)) branch.Add(goo);
                        else AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                    }
                }
            }
            ApplyDataMapping();
            OnVolatileDataCollected();
        }

        void IGH_ParamInternals.PostProcessData() => OnVolatileDataCollected();

        bool IGH_ParamInternals.AddData(object data, GH_Path path, out string error)
        {
            var ok = TryConvert(data, out var goo, out error);
            m_data.Append(ok ? goo : null, path);
            return ok;
        }

        void IGH_ParamInternals.EnsurePath(GH_Path path) => m_data.EnsurePath(path);

        private void ApplyDataMapping()
        {
            if (DataMapping == GH_DataMapping.None) return;
            var all = m_data.Paths.Select(p => new { Path = p, Items = m_data.get_DataList(p).ToList() }).ToList();
            m_data.Clear();
            foreach (var branch in all)
                for (int i = 0; i < branch.Items.Count; i++)
                    m_data.Append(branch.Items[i], DataMapping == GH_DataMapping.Flatten ? new GH_Path(0) : branch.Path.AppendElement(i));
        }

        /// <summary>Converts data (goo or a plain value) to the parameter type; null stays null.</summary>
        internal bool TryConvert(object data, out T goo, out string error)
        {
            goo = null;
            error = null;
            if (data == null || data is T) { goo = (T)data; return true; }
            if (typeof(T) == typeof(IGH_GeometricGoo)) goo = GH_Convert.ToGeometricGoo(data) as T;
            else if (typeof(T) == typeof(IGH_Goo)) goo = GH_Convert.ToGoo(data) as T;
            else
            {
                var target = InstantiateT();
                if (target != null && target.CastFrom(data)) goo = target;
                else if (data is IGH_Goo source && source.CastTo(ref goo) && goo != null) { }
                else goo = null;
            }
            if (goo != null) return true;
            error = $"Data conversion failed from {(data as IGH_Goo)?.TypeName ?? data.GetType().Name} to {InstantiateT()?.TypeName ?? typeof(T).Name}";
            return false;
        }

        public BoundingBox Preview_ComputeClippingBox() => GH_PreviewUtil.ClippingBox(m_data.AllData(true));
        public void Preview_DrawWires(IGH_PreviewArgs args) => GH_PreviewUtil.Draw(m_data.AllData(true), args, true);
        public void Preview_DrawMeshes(IGH_PreviewArgs args) => GH_PreviewUtil.Draw(m_data.AllData(true), args, false);

        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("Mapping", (int)DataMapping);
            writer.SetInt32("SourceCount", m_sources.Count);
            for (int i = 0; i < m_sources.Count; i++) writer.SetGuid("Source", i, m_sources[i].InstanceGuid);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            var mapping = 0;
            if (reader.TryGetInt32("Mapping", ref mapping)) DataMapping = (GH_DataMapping)mapping;
            var count = 0;
            reader.TryGetInt32("SourceCount", ref count);
            m_pendingSources = Enumerable.Range(0, count).Select(i => reader.GetGuid("Source", i)).ToList();
            return base.Read(reader);
        }

        /// <summary>Wires the sources read from an archive once every object is in the document.</summary>
        void IGH_ParamInternals.ResolveSources(GH_Document document)
        {
            if (m_pendingSources == null) return;
            foreach (var id in m_pendingSources)
            {
                var source = document.FindParameter(id);
                if (source != null) AddSource(source);
            }
            m_pendingSources = null;
        }
    }

    public abstract class GH_PersistentParam<T> : GH_Param<T>, IGH_PersistentParam where T : class, IGH_Goo
    {
        private readonly GH_Structure<T> m_persistentData = new GH_Structure<T>();

        protected GH_PersistentParam(GH_InstanceDescription tag) : base(tag) { }

        public GH_Structure<T> PersistentData => m_persistentData;

        public void SetPersistentData(params object[] values)
        {
            m_persistentData.Clear();
            foreach (var value in values ?? new object[0])
                if (TryConvert(value, out var goo, out var error)) m_persistentData.Append(goo, new GH_Path(0));
                else throw new InvalidCastException(error);
            ExpireSolution(false);
        }

        protected override void CollectVolatileData_Custom()
        {
            foreach (var path in m_persistentData.Paths)
                m_data.AppendRange(m_persistentData.get_DataList(path), path);
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            if (Kind == GH_ParamKind.output) return;
            menu.Items.Add(Menu_CustomSingleValueItem() ?? new ToolStripMenuItem("Set one " + InstantiateT()?.TypeName, null, (s, e) =>
            {
                T value = null;
                if (Prompt_Singular(ref value) == GH_GetterResult.success) SetPersistentData(value);
            }));
            Menu_AppendPromptMore(menu);
            Menu_AppendManageCollection(menu);
        }

        /// <summary>A custom item replacing "Set one value"; null keeps the default item.</summary>
        protected virtual ToolStripMenuItem Menu_CustomSingleValueItem() => null;

        protected virtual void Menu_AppendPromptMore(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Set multiple values", (s, e) =>
            {
                var values = new List<T>();
                if (Prompt_Plural(ref values) == GH_GetterResult.success) SetPersistentData(values.Cast<object>().ToArray());
            });
        }

        protected virtual void Menu_AppendManageCollection(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Manage collection", (s, e) =>
            {
                if (Prompt_ManageCollection(m_persistentData)) ExpireSolution(true);
            });
        }

        /// <summary>The stand-in has no interactive value getters, so the prompts cancel.</summary>
        protected virtual bool Prompt_ManageCollection(GH_Structure<T> values) => false;
        /// <summary>
        /// Grasshopper declares Prompt_Plural and Prompt_Singular abstract, so every persistent
        /// parameter there must override them; in this stub both are virtual and return cancel, so
        /// a subclass compiles without them.
        /// </summary>
        protected virtual GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;
        protected virtual GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;

        public override bool Write(GH_IWriter writer)
        {
            GH_Convert.WriteTree(m_persistentData, writer.CreateChunk("PersistentData"));
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            var chunk = reader.FindChunk("PersistentData");
            if (chunk != null) GH_Convert.ReadTree(m_persistentData, chunk, InstantiateT);
            return base.Read(reader);
        }
    }
}
