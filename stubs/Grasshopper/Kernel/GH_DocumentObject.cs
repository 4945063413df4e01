// Stands in for Grasshopper's document object layer (Grasshopper.Kernel): object interfaces, enums and event
// arguments, GH_InstanceDescription, GH_DocumentObject and GH_ActiveObject (lock state, solution phase,
// runtime messages, expiry).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Gives document objects their identity, nickname, attributes and change events, and gives
    /// active objects a lock flag, a solution phase and runtime messages. Attributes are created on
    /// first read when none are set, so Write and Read can use the pivot. Runtime messages sit in
    /// one locked list, a repeated pair of level and text is stored once, and the overall level is
    /// the highest one present. ExpireSolution acts only on a non-blank object, so downstream
    /// expiry stops at objects that are already blank. Read keeps current values when items are
    /// missing, and it sets the lock flag without raising ObjectChanged.
    /// </summary>
    [Flags]
    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8 }
    public enum GH_SolutionPhase { Blank, Collecting, Collected, Computing, Computed, Failed }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_ParamKind { floating, input, output }
    public enum GH_DataMapping { None, Flatten, Graft }
    public enum GH_ParameterSide { Input, Output }
    public enum GH_GetterResult { success, cancel }

    public class GH_ObjectChangedEventArgs : EventArgs { }
    public class GH_AttributesChangedEventArgs : EventArgs { }
    public delegate void GH_ObjectChangedEventHandler(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e);
    public delegate void GH_AttributesChangedEventHandler(IGH_DocumentObject sender, GH_AttributesChangedEventArgs e);

    public interface IGH_DocumentObject : GH_ISerializable
    {
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        bool Obsolete { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        bool AppendMenuItems(ToolStripDropDown menu);
        void RecordUndoEvent(string name);
        event GH_ObjectChangedEventHandler ObjectChanged;
        event GH_AttributesChangedEventHandler AttributesChanged;
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_SolutionPhase Phase { get; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ClearRuntimeMessages();
        void ClearData();
    }

    /// <summary>Objects whose ids must follow when instance ids are remapped (for example on paste).</summary>
    public interface IGH_InstanceGuidDependent
    {
        void InstanceGuidsChanged(SortedDictionary<Guid, Guid> map);
    }

    /// <summary>Ids of Rhino objects that document objects depend on.</summary>
    public class GH_GuidTable
    {
        private readonly Dictionary<Guid, List<IGH_DocumentObject>> m_table = new Dictionary<Guid, List<IGH_DocumentObject>>();

        public void Add(Guid id, IGH_DocumentObject obj)
        {
            if (!m_table.TryGetValue(id, out var list)) m_table[id] = list = new List<IGH_DocumentObject>();
            if (!list.Contains(obj)) list.Add(obj);
        }
    }

    public class GH_InstanceDescription
    {
        public GH_InstanceDescription() { }

        public GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }

        public GH_InstanceDescription(GH_InstanceDescription other)
            : this(other.Name, other.NickName, other.Description, other.Category, other.SubCategory) { }

        public virtual string Name { get; set; }
        public virtual string NickName { get; set; }
        public virtual string Description { get; set; }
        public virtual string Category { get; set; }
        public virtual string SubCategory { get; set; }
    }

    public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        internal GH_Document m_document;
        private string m_nickName;

        protected GH_DocumentObject(GH_InstanceDescription tag) : base(tag) { }
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        public virtual bool Obsolete => false;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;

        /// <summary>Whether the canvas may draw the icon instead of the nickname.</summary>
        public virtual bool IconCapableUI => true;

        public override string NickName
        {
            get => m_nickName;
            set
            {
                if (m_nickName == value) return;
                m_nickName = value;
                OnObjectChanged();
            }
        }

        public IGH_Attributes Attributes
        {
            get
            {
                if (m_attributes == null) CreateAttributes();
                return m_attributes;
            }
            set
            {
                m_attributes = value;
                OnAttributesChanged();
            }
        }

        public abstract void CreateAttributes();

        public virtual GH_Document OnPingDocument() => m_document;

        public virtual void ExpireSolution(bool recompute)
        {
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void MovedBetweenDocuments(GH_Document oldDocument, GH_Document newDocument) { }
        public virtual void RegisterRemoteIDs(GH_GuidTable id_list) { }

        /// <summary>The stand-in keeps no undo history, so the record is dropped.</summary>
        public void RecordUndoEvent(string name) { }

        public event GH_ObjectChangedEventHandler ObjectChanged;
        public event GH_AttributesChangedEventHandler AttributesChanged;
        protected void OnObjectChanged() => ObjectChanged?.Invoke(this, new GH_ObjectChangedEventArgs());
        protected void OnAttributesChanged() => AttributesChanged?.Invoke(this, new GH_AttributesChangedEventArgs());

        /// <summary>Fills a context menu: the name, then the object's own items.</summary>
        public virtual bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, NickName, null, false);
            menu.Items.Add(new ToolStripSeparator());
            AppendAdditionalMenuItems(menu);
            return true;
        }

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click = null, bool enabled = true, bool @checked = false)
        {
            var item = new ToolStripMenuItem(text, null, click) { Enabled = enabled, Checked = @checked };
            menu.Items.Add(item);
            return item;
        }

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            writer.SetDouble("Pivot", 0, Attributes.Pivot.X);
            writer.SetDouble("Pivot", 1, Attributes.Pivot.Y);
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            var id = InstanceGuid;
            if (reader.TryGetGuid("InstanceGuid", ref id)) InstanceGuid = id;
            var text = Name;
            if (reader.TryGetString("Name", ref text)) Name = text;
            text = NickName;
            if (reader.TryGetString("NickName", ref text)) NickName = text;
            if (reader.ItemExists("Pivot", 0))
                Attributes.Pivot = new PointF((float)reader.GetDouble("Pivot", 0), (float)reader.GetDouble("Pivot", 1));
            return true;
        }

        public override string ToString() => $"{Name} ({NickName})";
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private bool m_locked;
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> m_messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_ActiveObject(GH_InstanceDescription tag) : base(tag) { }
        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        /// <summary>Locked objects are skipped by solutions and hold no data.</summary>
        public virtual bool Locked
        {
            get => m_locked;
            set
            {
                if (m_locked == value) return;
                m_locked = value;
                OnObjectChanged();
            }
        }

        public GH_SolutionPhase Phase { get; internal set; } = GH_SolutionPhase.Blank;

        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get { lock (m_messages) return m_messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : m_messages.Max(m => m.Key); }
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (m_messages) return m_messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (m_messages)
                if (!m_messages.Any(m => m.Key == level && m.Value == text))
                    m_messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }

        public void ClearRuntimeMessages()
        {
            lock (m_messages) m_messages.Clear();
        }

        /// <summary>Drops computed data (and the messages that came with it).</summary>
        public virtual void ClearData() => ClearRuntimeMessages();

        /// <summary>Clears the data, marks the object blank and expires everything downstream.</summary>
        public override void ExpireSolution(bool recompute)
        {
            if (Phase != GH_SolutionPhase.Blank)
            {
                ClearData();
                Phase = GH_SolutionPhase.Blank;
                ExpireDownstreamObjects();
            }
            base.ExpireSolution(recompute);
        }

        internal abstract void ExpireDownstreamObjects();

        /// <summary>The parameters whose sources feed this object.</summary>
        internal abstract IEnumerable<IGH_Param> InputParams();

        /// <summary>Collects the inputs and computes this object; upstream objects are already solved.</summary>
        internal abstract void Solve();

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("Locked", Locked);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            var locked = false;
            if (reader.TryGetBoolean("Locked", ref locked)) m_locked = locked;
            return base.Read(reader);
        }
    }
}
