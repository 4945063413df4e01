// Stands in for Grasshopper's GH_Document (Grasshopper.Kernel): the objects of a definition, their events,
// the solution (every expired object is solved after the objects it depends on), scheduled solutions,
// look-ups, and writing to / reading from an archive.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper.Kernel.Special;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Keeps the object list and drives solutions. AddObject links an object to the document,
    /// RemoveObject also cuts its wires, and either may request a solution. NewSolution gathers the
    /// blank GH_ActiveObjects, and SolveObject solves each one's sources first by recursion,
    /// sending a parameter on to its owning component and using the busy set to stop at cycles;
    /// reruns requested during a solution stop after ten rounds. ScheduleSolution merges requests
    /// under m_scheduleLock, and its timer hands RunScheduledSolution to Instances.Dispatch. Read
    /// builds the objects before adding them, with m_loading holding back solutions, then resolves
    /// the wires once every object is present.
    /// </summary>
    public enum GH_ProcessStep { PreProcess, Process, PostProcess }
    public enum GH_DocumentContext { None, Loaded, Open }
    public enum GH_RelevantObjectFilter { Groups }

    /// <summary>Something that owns a (nested) document.</summary>
    public interface IGH_DocumentOwner
    {
        GH_Document OwnerDocument();
    }

    public class GH_SolutionEventArgs : EventArgs
    {
        public GH_SolutionEventArgs(GH_Document document) { Document = document; }
        public GH_Document Document { get; }
    }

    public class GH_DocObjectEventArgs : EventArgs
    {
        public GH_DocObjectEventArgs(GH_Document document, IList<IGH_DocumentObject> objects) { Document = document; Objects = objects; }
        public GH_Document Document { get; }
        public IList<IGH_DocumentObject> Objects { get; }
    }

    public class GH_DocEnabledEventArgs : EventArgs
    {
        public GH_DocEnabledEventArgs(GH_Document document, bool enabled) { Document = document; Enabled = enabled; }
        public GH_Document Document { get; }
        public bool Enabled { get; }
    }

    public class GH_DocContextEventArgs : EventArgs
    {
        public GH_DocContextEventArgs(GH_Document document, GH_DocumentContext context) { Document = document; Context = context; }
        public GH_Document Document { get; }
        public GH_DocumentContext Context { get; }
    }

    public class GH_RelevantObjectData
    {
        internal GH_RelevantObjectData(GH_Group group) { Group = group; }
        public GH_Group Group { get; }
    }

    public delegate void GH_ScheduleDelegate(GH_Document document);

    public class GH_Document : GH_ISerializable
    {
        public delegate void SolutionStartEventHandler(object sender, GH_SolutionEventArgs e);
        public delegate void SolutionEndEventHandler(object sender, GH_SolutionEventArgs e);

        private static long s_runtimeIds;
        private readonly List<IGH_DocumentObject> m_objects = new List<IGH_DocumentObject>();
        private readonly object m_solveLock = new object();
        private readonly object m_scheduleLock = new object();
        private List<GH_ScheduleDelegate> m_scheduled;
        private DateTime m_scheduledTime;
        private Timer m_timer;
        private bool m_enabled = true, m_resolve, m_loading;
        private int m_total, m_processed;
        private GH_DocumentContext m_context;

        public Guid DocumentID { get; private set; } = Guid.NewGuid();
        public ulong RuntimeID { get; } = (ulong)Interlocked.Increment(ref s_runtimeIds);
        public IGH_DocumentOwner Owner { get; set; }
        public string FilePath { get; set; }
        public string DisplayName => string.IsNullOrEmpty(FilePath) ? "unnamed" : Path.GetFileNameWithoutExtension(FilePath);
        public bool IsModified { get; private set; }
        public IList<IGH_DocumentObject> Objects => m_objects.AsReadOnly();
        public GH_ProcessStep SolutionState { get; private set; } = GH_ProcessStep.PreProcess;
        public int SolutionDepth { get; private set; }

        public event SolutionStartEventHandler SolutionStart;
        public event SolutionEndEventHandler SolutionEnd;
        public event EventHandler<GH_DocObjectEventArgs> ObjectsAdded;
        public event EventHandler<GH_DocObjectEventArgs> ObjectsDeleted;
        public event EventHandler<GH_DocEnabledEventArgs> EnabledChanged;
        public event EventHandler<GH_DocContextEventArgs> ContextChanged;

        public void Modified() => IsModified = true;

        /// <summary>A disabled document does not solve.</summary>
        public bool Enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                EnabledChanged?.Invoke(this, new GH_DocEnabledEventArgs(this, value));
            }
        }

        public GH_DocumentContext Context
        {
            get => m_context;
            set
            {
                if (m_context == value) return;
                m_context = value;
                ContextChanged?.Invoke(this, new GH_DocContextEventArgs(this, value));
            }
        }

        // ------------------------------------------------------------------ objects

        public bool AddObject(IGH_DocumentObject obj, bool update, int index = -1)
        {
            if (obj == null || m_objects.Contains(obj)) return false;
            if (obj is GH_DocumentObject d) d.m_document = this;
            m_objects.Insert(index < 0 || index > m_objects.Count ? m_objects.Count : index, obj);
            if (obj.Attributes.Pivot == PointF.Empty) obj.Attributes.Pivot = new PointF(50 + 30 * (m_objects.Count % 20), 50 + 40 * m_objects.Count);
            obj.Attributes.PerformLayout();
            obj.AddedToDocument(this);
            ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(this, new[] { obj }));
            Modified();
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Removes the object and all wires to and from it.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!m_objects.Remove(obj)) return false;
            foreach (var p in ParamsOf(obj))
            {
                foreach (var s in p.Sources.ToArray()) p.RemoveSource(s);
                foreach (var r in p.Recipients.ToArray()) r.RemoveSource(p);
            }
            obj.RemovedFromDocument(this);
            if (obj is GH_DocumentObject d) d.m_document = null;
            ObjectsDeleted?.Invoke(this, new GH_DocObjectEventArgs(this, new[] { obj }));
            Modified();
            if (update) NewSolution(false);
            return true;
        }

        private static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj)
            => obj is IGH_Component c ? c.Params.Input.Concat(c.Params.Output) : obj is IGH_Param p ? new[] { p } : Enumerable.Empty<IGH_Param>();

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
            => m_objects.FirstOrDefault(o => o.InstanceGuid == id) ?? (topLevelOnly ? null : FindParameter(id));

        public IGH_Param FindParameter(Guid id) => m_objects.SelectMany(ParamsOf).FirstOrDefault(p => p.InstanceGuid == id);

        /// <summary>The attributes under a canvas point, topmost first; component parameters unless topLevelOnly.</summary>
        public IGH_Attributes FindAttribute(PointF point, bool topLevelOnly)
        {
            for (int i = m_objects.Count - 1; i >= 0; i--)
            {
                var att = m_objects[i].Attributes;
                if (att == null || m_objects[i] is GH_Group || !att.IsPickRegion(point)) continue;
                if (!topLevelOnly)
                    foreach (var p in ParamsOf(m_objects[i]))
                        if (p != m_objects[i] && p.Attributes.Bounds.Contains(point)) return p.Attributes;
                return att;
            }
            return null;
        }

        public GH_RelevantObjectData RelevantObjectAtPoint(PointF point, GH_RelevantObjectFilter filter)
        {
            var group = m_objects.OfType<GH_Group>().LastOrDefault(g => g.Attributes.Bounds.Contains(point));
            return group == null ? null : new GH_RelevantObjectData(group);
        }

        /// <summary>Every active object that (directly or indirectly) receives data from obj.</summary>
        public List<IGH_ActiveObject> FindAllDownstreamObjects(IGH_ActiveObject obj)
        {
            var found = new List<IGH_ActiveObject>();
            var todo = new Queue<IGH_DocumentObject>(new[] { obj });
            while (todo.Count > 0)
            {
                var current = todo.Dequeue();
                var outputs = current is IGH_Component c ? c.Params.Output : ParamsOf(current);
                foreach (var r in outputs.SelectMany(p => p.Recipients))
                    if (((IGH_ActiveObject)(r as IGH_ParamInternals)?.Owner ?? r) is IGH_ActiveObject top && top != obj && !found.Contains(top))
                    {
                        found.Add(top);
                        todo.Enqueue(top);
                    }
            }
            return found;
        }

        public List<IGH_ActiveObject> EnabledObjects() => m_objects.OfType<IGH_ActiveObject>().Where(o => !o.Locked).ToList();

        // ------------------------------------------------------------------ solution

        /// <summary>How many objects the running solution solves and has solved so far.</summary>
        public void SolutionProgress(out int total, out int processed)
        {
            total = m_total;
            processed = m_processed;
        }

        /// <summary>
        /// Solves every expired (blank) object, upstream objects first. A request made while a solution runs
        /// makes the solution run again once it ends.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            lock (m_solveLock)
            {
                if (!m_enabled || m_loading) return;
                if (SolutionDepth > 0) { m_resolve = true; return; }
                SolutionDepth++;
                try
                {
                    var rounds = 0;
                    do
                    {
                        m_resolve = false;
                        if (expireAllObjects) foreach (var o in m_objects.OfType<IGH_ActiveObject>().ToArray()) o.ExpireSolution(false);
                        expireAllObjects = false;
                        m_total = m_processed = 0;
                        SolutionState = GH_ProcessStep.Process;
                        SolutionStart?.Invoke(this, new GH_SolutionEventArgs(this));
                        var todo = m_objects.OfType<GH_ActiveObject>().Where(o => o.Phase == GH_SolutionPhase.Blank).ToList();
                        m_total = todo.Count;
                        var busy = new HashSet<GH_ActiveObject>();
                        foreach (var obj in todo) SolveObject(obj, busy);
                        SolutionState = GH_ProcessStep.PostProcess;
                        SolutionEnd?.Invoke(this, new GH_SolutionEventArgs(this));
                    } while (m_resolve && ++rounds < 10);
                }
                finally { SolutionDepth--; }
            }
            Instances.RedrawCanvas();
        }

        private void SolveObject(GH_ActiveObject obj, HashSet<GH_ActiveObject> busy)
        {
            if ((obj as IGH_ParamInternals)?.Owner is GH_Component owner) obj = owner;
            if (obj.Phase != GH_SolutionPhase.Blank || !busy.Add(obj)) return;
            foreach (var source in obj.InputParams().SelectMany(p => p.Sources).OfType<GH_ActiveObject>())
                SolveObject(source, busy);
            if (obj.Locked)
            {
                obj.ClearData();
                obj.Phase = GH_SolutionPhase.Computed;
            }
            else obj.Solve();
            m_processed++;
        }

        /// <summary>
        /// After the delay, runs the callbacks and then a solution. Requests made before that time are
        /// merged: the earliest time wins and every callback runs. The work runs on the editor's thread
        /// when an editor window exists.
        /// </summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            lock (m_scheduleLock)
            {
                var due = DateTime.UtcNow.AddMilliseconds(Math.Max(0, delay));
                if (m_scheduled == null) { m_scheduled = new List<GH_ScheduleDelegate>(); m_scheduledTime = due; }
                else if (due < m_scheduledTime) m_scheduledTime = due;
                if (callback != null) m_scheduled.Add(callback);
                m_timer = m_timer ?? new Timer(_ => Instances.Dispatch(RunScheduledSolution));
                m_timer.Change(Math.Max(0, (long)(m_scheduledTime - DateTime.UtcNow).TotalMilliseconds), Timeout.Infinite);
            }
        }

        private void RunScheduledSolution()
        {
            lock (m_solveLock)
            {
                List<GH_ScheduleDelegate> callbacks;
                lock (m_scheduleLock)
                {
                    callbacks = m_scheduled;
                    m_scheduled = null;
                }
                if (callbacks == null) return;
                foreach (var callback in callbacks) callback(this);
                NewSolution(false);
            }
        }

        // ------------------------------------------------------------------ archive

        public bool Write(GH_IWriter writer)
        {
            writer.SetGuid("DocumentID", DocumentID);
            writer.SetInt32("ObjectCount", m_objects.Count);
            for (int i = 0; i < m_objects.Count; i++)
            {
                var chunk = writer.CreateChunk("Object", i);
                chunk.SetGuid("GUID", m_objects[i].ComponentGuid);
                chunk.SetString("Name", m_objects[i].Name);
                m_objects[i].Write(chunk.CreateChunk("Container"));
            }
            return true;
        }

        /// <summary>
        /// Recreates the objects through the component server, reads them, adds them and then restores the
        /// wires. Returns false when some object type is not loaded (the others are still read).
        /// </summary>
        public bool Read(GH_IReader reader)
        {
            var id = DocumentID;
            if (reader.TryGetGuid("DocumentID", ref id)) DocumentID = id;
            var complete = true;
            var loaded = new List<IGH_DocumentObject>();
            for (int i = 0; i < reader.GetInt32("ObjectCount"); i++)
            {
                var chunk = reader.FindChunk("Object", i);
                var obj = Instances.ComponentServer.EmitObject(chunk.GetGuid("GUID"));
                if (obj == null) { complete = false; continue; }
                obj.Read(chunk.FindChunk("Container"));
                loaded.Add(obj);
            }
            m_loading = true;
            try
            {
                foreach (var obj in loaded) AddObject(obj, false);
                foreach (var p in m_objects.SelectMany(ParamsOf).ToArray()) ((IGH_ParamInternals)p).ResolveSources(this);
            }
            finally { m_loading = false; }
            IsModified = false;
            return complete;
        }
    }
}
