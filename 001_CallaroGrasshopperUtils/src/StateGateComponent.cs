/*
 * Locks and unlocks other objects in a Grasshopper document, choosing by which of the component's
 * output parameters have a nickname that matches one of the incoming text values. The user drags
 * from an output grip onto a component or group on the canvas to create a link. Each link is kept
 * as a pair of GUIDs in `_linkIDs`, which `Write`/`Read` persist. `RefreshLinks` resolves those
 * pairs into live objects in `_linkObjects` whenever links change or the two lists differ in
 * length. `SolveInstance` works out which outputs are active and schedules a callback that unlocks
 * the targets of active links and locks the targets of inactive ones. The nested attributes class
 * draws the links, colored by state, and turns mouse drags into link edits.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Resources = Callaro.GrasshopperUtils.Properties.Resources;

namespace Callaro.GrasshopperUtils
{
    /// <summary>
    /// Supports variable parameters so outputs can be added and removed on the output side only.
    /// Supports instance GUID dependence so the stored link GUIDs follow the GUID remapping
    /// Grasshopper applies to copied objects.
    /// </summary>
    public class StateGateComponent : GH_Component, IGH_VariableParameterComponent, IGH_InstanceGuidDependent
    {
        public override Guid ComponentGuid
            => new Guid("{EEF560C1-C0C3-4986-865D-BAE1E6C4D563}");

        protected override Bitmap Icon
            => Resources.state_gate;
        
        /// <summary>
        /// Output parameters whose nickname matched an input state in the last solve. The scheduled
        /// callback and the grip coloring both read it. It starts empty, so every grip draws as
        /// inactive before the first solve. After assignment it is a deferred LINQ query,
        /// re-evaluated on each enumeration against the current `Params.Output`.
        /// </summary>
        public IEnumerable<IGH_Param> activeParameters = new HashSet<IGH_Param>();

        /// <summary>
        /// The stored form of the links: pairs of (output parameter GUID, target object GUID).
        /// `AddLink` keeps duplicates out by using `IDLink` value equality.
        /// </summary>
        readonly List<IDLink> _linkIDs = new List<IDLink>();

        /// <summary>
        /// Resolved mirror of `_linkIDs`, in the same order and of the same length. An entry is
        /// null wherever either GUID was not found in the document.
        /// </summary>
        readonly List<ObjectLink> _linkObjects = new List<ObjectLink>();

        /// <summary>
        /// Pool of default nicknames for new outputs, lowercased when used. Picks are random, so
        /// two outputs can receive the same name.
        /// </summary>
        readonly string[] NameOptions = new string[]
        {
            "Alfa", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf",
            "Hotel", "India", "Juliett", "Kilo", "Lima", "Mike", "November", "Oscar",
            "Papa", "Quebec", "Romeo", "Sierra", "Tango", "Uniform", "Victor", "Whiskey", "XRay", "Yankee", "Zulu",
        };

        readonly Random random = new Random();

        public StateGateComponent()
            : base("State Gate", "T", "Control the lock state of components in the definition based on a boolean.", "Callaro", "Flow") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Marked optional so the component can solve with nothing connected; all branches of
            // the tree are later flattened into one set of state names.
            pManager[pManager.AddTextParameter("States", "S", "The states to activate", GH_ParamAccess.tree)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Adds the two default outputs only when no outputs exist yet, so an existing output
            // list is not appended to a second time.
            if (Params.Output.Count == 0)
            {
                pManager.AddGenericParameter("True", "True", "The branch activated when state is True", GH_ParamAccess.item);
                // Replaces the default attributes with `IgnoreOutputParams`, which hides the
                // output grip so no ordinary wire can start here; the gate's own attributes draw a
                // circle at this spot for dragging links instead.
                Params.Output[0].Attributes = new IgnoreOutputParams(Params.Output[0], this);

                pManager.AddGenericParameter("False", "False", "The branch activated when state is False", GH_ParamAccess.item);
                Params.Output[1].Attributes = new IgnoreOutputParams(Params.Output[1], this);
            }
        }

        /// <summary>
        /// Reads the state names, decides the active outputs, then defers all locking to a
        /// scheduled callback rather than changing other objects inside this solve.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Warn if we are connecting anything to the outputs
            foreach (IGH_Param p in Params.Output)
            {
                // Any recipient on any output stops the solve before the states are read, so while
                // such a wire exists no lock state is changed.
                if (p.Recipients.Count > 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Do not connect anything to the output parameters.");
                    return;
                }
            }

            GH_Structure<GH_String> state_groups; 

            // Get and set the lockable values
            if (DA.GetDataTree("States", out state_groups))
            {
                // `AllData(true)` flattens every branch and skips nulls. For example, branches
                // {"True"} and {"alfa"} give the states True and alfa, and outputs nicknamed
                // "True" and "alfa" become active. The match is exact and case-sensitive, while
                // generated nicknames are lowercase.
                IEnumerable<string> allStates = state_groups.AllData(true).Select(x => ((GH_String)x).Value);
                activeParameters = Params.Output.Where(x => allStates.Contains(x.NickName));
                
                GH_Document doc = OnPingDocument();
                if (doc == null) return;
                // The callback runs once the current solution has finished and before the next one
                // starts, so the locking and expiring below happen outside the running solve.
                doc.ScheduleSolution(0, d =>
                {
                    // `affected` collects the objects to unlock (targets of active links) and
                    // `toDisable` the objects to lock (targets of inactive links). Using sets
                    // means an object reached by several links is handled once.
                    HashSet<IGH_ActiveObject> affected = new HashSet<IGH_ActiveObject>();
                    HashSet<IGH_ActiveObject> toDisable = new HashSet<IGH_ActiveObject>();

                    // Reading `Links` can itself trigger `RefreshLinks` when the resolved list is
                    // out of step with the stored GUIDs.
                    foreach (var link in Links)
                    {
                        // Null entries stand for stored links whose source or target is not in the
                        // document, and they are skipped.
                        if (link == null) { continue; }

                        // Storing the state on the link is what the attributes use to draw it:
                        // once `IsComputed` is set, the pen changes from gray to green or red.
                        bool IsActivated = activeParameters.Contains(link.Source);
                        link.IsActivated = IsActivated;
                        link.IsComputed = true;

                        // A group target applies the link to each of its members that is an active
                        // object; other members are ignored.
                        if (link.Target is GH_Group)
                        {
                            foreach (IGH_ActiveObject obj in (link.Target as GH_Group).Objects().OfType<IGH_ActiveObject>())
                            {
                                if (IsActivated)
                                {
                                    affected.Add(obj);
                                }
                                else
                                {
                                    toDisable.Add(obj);
                                }
                            }
                        }
                        else if (link.Target is IGH_ActiveObject)
                        {
                            IGH_ActiveObject obj = link.Target as IGH_ActiveObject;
                            if (IsActivated)
                            {
                                affected.Add(obj);
                            }
                            else
                            {
                                toDisable.Add(obj);
                            }
                        }
                    }

                    // Objects to actually disable
                    IEnumerable<IGH_ActiveObject> toDisableTrue = toDisable.Except(affected);

                    // Fix locked objects
                    foreach (IGH_ActiveObject obj in affected)
                    {
                        // Objects already unlocked are left alone, as below, so an object upstream
                        // of the gate (or the gate itself) does not expire the gate on every pass.
                        if (obj.Locked)
                        {
                            obj.Locked = false;

                            // Expiring with false marks the object for recomputation without
                            // starting a solution itself; the scheduled solution that follows
                            // recomputes it.
                            obj.ExpireSolution(false);
                        }
                    }

                    // Disable other objects
                    foreach (IGH_ActiveObject obj in toDisableTrue)
                    {
                        // The object is changed and expired only when its state actually flips, so
                        // a repeated solve with the same states leaves objects untouched.
                        if (!obj.Locked)
                        {
                            obj.Locked = true;

                            obj.ExpireSolution(false);
                        }
                    }

                    // This counts the objects that are both locked and unlocked. For example, if
                    // `toDisable` holds 5 objects and 2 of them are also in `affected`, then
                    // `toDisableTrue` has 3 and the remark reports "2 components are…".
                    int duplicateCount = toDisable.Count - toDisableTrue.Count();
                    if (duplicateCount > 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"{duplicateCount} component{(duplicateCount > 1 ? "s are" : " is")} being activated and deactivated at the same time. ");
                    }
                });
            }
        }

        /// <summary>
        /// Unsubscribing before subscribing keeps exactly one handler attached even if this is
        /// called more than once for the same document.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            document.ObjectsDeleted -= DocumentObjectsDeleted;
            document.ObjectsDeleted += DocumentObjectsDeleted;
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            base.RemovedFromDocument(document);
            document.ObjectsDeleted -= DocumentObjectsDeleted;
        }

        /// <summary>
        /// Drops every link in which a deleted object was the source or the target. Each removal
        /// that finds matches triggers a refresh.
        /// </summary>
        private void DocumentObjectsDeleted(object sender, GH_DocObjectEventArgs e)
        {
            foreach (IGH_DocumentObject d in e.Objects)
            {
                RemoveLinkSource(d.InstanceGuid);
                RemoveLinkTarget(d.InstanceGuid);
            }
        }

        private string RandomName()
        {
            int index = random.Next(0, NameOptions.Length);
            return NameOptions[index].ToLower();
        }
        /// <summary>
        /// Only outputs can be added or removed through the zoomable interface; the single input
        /// stays fixed.
        /// </summary>
        public bool CanInsertParameter(GH_ParameterSide side, int index)
            => side == GH_ParameterSide.Output;
        public bool CanRemoveParameter(GH_ParameterSide side, int index)
            => side == GH_ParameterSide.Output;

        /// <summary>
        /// The random nickname is also the state name that activates this output, and it is
        /// editable. The grip is hidden so the output can only be used by dragging links.
        /// </summary>
        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            Param_GenericObject output = new Param_GenericObject();
            output.Name = "State Group";
            output.NickName = RandomName();
            output.MutableNickName = true;
            output.Description = "A group to be enabled or disabled when the state changes";
            output.Attributes = new IgnoreOutputParams(output, this);
            return output;
        }

        /// <summary>
        /// `Params.Output[index]` is still the parameter about to be removed here, so its links are
        /// dropped first. Returning true lets the removal go ahead.
        /// </summary>
        public bool DestroyParameter(GH_ParameterSide side, int index)
        {
            if (side == GH_ParameterSide.Output)
            {
                IGH_Param param = Params.Output[index];
                RemoveLinkSource(param.InstanceGuid);
            }

            return true;
        }

        public void VariableParameterMaintenance()
        {

        }
        
        /// <summary>
        /// Saves only the GUID pairs, as a count followed by indexed entries. Activation flags are
        /// not saved; they start as uncomputed after loading and are set again by the next solve.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetInt32("LinkCount", _linkIDs.Count);
            for (int i = 0; i < _linkIDs.Count; i++)
            {
                writer.SetGuid("LinkSource", i, _linkIDs[i].Source);
                writer.SetGuid("LinkTarget", i, _linkIDs[i].Target);
            }

            return base.Write(writer);
        }

        /// <summary>
        /// Both lists are cleared first, so loading replaces any existing links. Entries missing
        /// either GUID are skipped, and `AddLink` drops duplicate pairs.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            _linkIDs.Clear();
            _linkObjects.Clear();

            int count = reader.GetInt32("LinkCount");
            for (int i = 0; i < count; i++)
            {
                Guid source = Guid.Empty;
                Guid target = Guid.Empty;
                if (reader.TryGetGuid("LinkSource", i, ref source) &&
                    reader.TryGetGuid("LinkTarget", i, ref target))
                {
                    // If no document is found here, `RefreshLinks` leaves `_linkObjects` empty.
                    // The length mismatch with `_linkIDs` then makes the `Links` getter resolve
                    // the links later.
                    AddLink(source, target);
                }
            }

            return base.Read(reader);
        }

        public void AddLink(IGH_Param from, IGH_DocumentObject to)
            => AddLink(from.InstanceGuid, to.InstanceGuid);

        /// <summary>
        /// Equality covers both GUIDs, so adding a pair that already exists changes nothing and
        /// triggers no refresh.
        /// </summary>
        public void AddLink(Guid from, Guid to)
        {
            IDLink link = new IDLink(from, to);
            if (!_linkIDs.Contains(link))
            {
                _linkIDs.Add(link);
                RefreshLinks();
            }
        }

        /// <summary>
        /// Rebuilds `_linkObjects` index for index from `_linkIDs`. It copies `IsActivated` and
        /// `IsComputed` from the previous objects to the new ones that have the same source and
        /// target GUIDs, so existing links keep their colors instead of turning gray until the next
        /// solve.
        /// </summary>
        private void RefreshLinks()
        {
            GH_Document doc = OnPingDocument();
            HashSet<ObjectLink> oldLinks = new HashSet<ObjectLink>(_linkObjects);
            _linkObjects.Clear();
            // With no document the list is left empty. The `Links` getter then retries on later
            // access whenever stored links exist.
            if (doc == null) { return; }

            foreach (var id in _linkIDs)
            {
                IGH_Param source = doc.FindParameter(id.Source);
                IGH_DocumentObject target = doc.FindObject(id.Target, true);
                if (source == null || target == null)
                {
                    // The null placeholder keeps both lists the same length and aligned, so the
                    // `Links` getter does not re-resolve on every access just because one target
                    // is missing.
                    _linkObjects.Add(null);
                }
                else
                {
                    ObjectLink link = new ObjectLink(source, target);
                    _linkObjects.Add(link);
                }
            }

            // Refresh values
            // Inefficient but short, lazy for now
            foreach (ObjectLink link in oldLinks)
            {
                if (link == null) { continue; }

                var matches = _linkObjects.Where(
                    x => x?.Source?.InstanceGuid == link?.Source?.InstanceGuid &&
                    x?.Target?.InstanceGuid == link?.Target?.InstanceGuid);

                if (matches.Count() > 0)
                {
                    ObjectLink first = matches.First();
                    first.IsActivated = link.IsActivated;
                    first.IsComputed = link.IsComputed;
                }
            }
        }

        public void RemoveLink(IGH_Param from, IGH_DocumentObject to)
            => RemoveLink(from.InstanceGuid, to.InstanceGuid);

        /// <summary>
        /// Removes only the exact source–target pair; other links from the same output remain.
        /// </summary>
        public void RemoveLink(Guid from, Guid to)
        {
            IDLink link = new IDLink(from, to);
            if (_linkIDs.Contains(link))
            {
                _linkIDs.Remove(link);
                RefreshLinks();
            }
        }

        public void RemoveLinkSource(IGH_Param source)
        {
            RemoveLinkSource(source.InstanceGuid);
        }

        /// <summary>
        /// Walks backwards so that `RemoveAt` does not shift entries that have not been visited
        /// yet. Refreshes only when at least one link was removed.
        /// </summary>
        public void RemoveLinkSource(Guid id)
        {
            bool flag = false;
            for (int i = _linkIDs.Count - 1; i >= 0; i--)
            {
                if (_linkIDs[i].Source == id)
                {
                    _linkIDs.RemoveAt(i);
                    flag = true;
                }
            }

            if (flag)
            {
                RefreshLinks();
            }
        }

        /// <summary>
        /// Same backward removal as `RemoveLinkSource`, matched on the target GUID.
        /// </summary>
        public void RemoveLinkTarget(Guid id)
        {
            bool flag = false;
            for (int i = _linkIDs.Count - 1; i >= 0; i--)
            {
                if (_linkIDs[i].Target == id)
                {
                    _linkIDs.RemoveAt(i);
                    flag = true;
                }
            }

            if (flag)
            {
                RefreshLinks();
            }
        }

        /// <summary>
        /// Resolves the links on demand whenever the stored and resolved lists differ in length,
        /// for example after loading without a document or after GUID remapping cleared the
        /// resolved list. Callers must skip null entries.
        /// </summary>
        protected List<ObjectLink> Links
        {
            get
            {
                if (_linkIDs.Count != _linkObjects.Count)
                {
                    RefreshLinks();
                }

                return _linkObjects;
            }
        }

        /// <summary>
        /// `map` pairs old GUIDs with new ones, as when the gate and its targets are copied
        /// together. `IDLink` is a class, so changing `id` edits the list entry in place. GUIDs
        /// absent from the map are kept, so a copied gate still points at objects that were not
        /// copied. Clearing `_linkObjects` makes the next `Links` access rebuild them.
        /// </summary>
        void IGH_InstanceGuidDependent.InstanceGuidsChanged(SortedDictionary<Guid, Guid> map)
        {
            _linkObjects.Clear();
            for (int i = 0; i < _linkIDs.Count; i++)
            {
                IDLink id = _linkIDs[i];
                if (map.TryGetValue(id.Source, out Guid newGuid))
                {
                    id.Source = newGuid;
                }

                if (map.TryGetValue(id.Target, out Guid newGuid2))
                {
                    id.Target = newGuid2;
                }
            }
        }

        public override void CreateAttributes()
        {
            m_attributes = new StateGateComponentAttributes(this);
        }

        /// <summary>
        /// Mutable GUID pair with value equality on both fields, which `List.Contains` and `Remove`
        /// rely on. The hash code is a sum, so a swapped pair hashes the same but is not equal.
        /// </summary>
        protected class IDLink
        {
            public Guid Source;
            public Guid Target;

            public IDLink(Guid source, Guid target)
            {
                Source = source;
                Target = target;
            }

            public override bool Equals(object obj)
            {
                IDLink link = obj as IDLink;
                if (link == null)
                {
                    return false;
                }

                return link.Source == Source && link.Target == Target;
            }

            public override int GetHashCode()
            {
                return Source.GetHashCode() + Target.GetHashCode();
            }
        }

        /// <summary>
        /// Resolved link. Equality compares the source and target by reference. `IsComputed` is
        /// false until a solve has processed the link.
        /// </summary>
        protected class ObjectLink
        {
            public IGH_Param Source;
            public IGH_DocumentObject Target;
            public bool IsActivated;
            public bool IsComputed;

            public ObjectLink(IGH_Param source, IGH_DocumentObject target)
            {
                Source = source;
                Target = target;
            }

            public override bool Equals(object obj)
            {
                ObjectLink link = obj as ObjectLink;
                if (link == null)
                {
                    return false;
                }

                return link.Source == Source && link.Target == Target;
            }

            public override int GetHashCode()
            {
                return Source.GetHashCode() + Target.GetHashCode();
            }
        }

        /// <summary>
        /// Draws the links, link states and grip circles, and turns left-button drags from a grip
        /// into link edits. Ctrl removes a link, Shift adds one, and no modifier replaces all links
        /// from that output.
        /// </summary>
        public class StateGateComponentAttributes : GH_ComponentAttributes
        {
            const float LINE_THICKNESS = 4.0f;
            /// <summary>
            /// Alpha values out of 255: active and uncomputed wires are fairly opaque, inactive
            /// wires are faint.
            /// </summary>
            const int ENABLED_WIRE_OPACITY = 150;
            const int DISABLED_WIRE_OPACITY = 50;
            /// <summary>
            /// Diameter in canvas units of the grip circle, used both for drawing and for
            /// hit-testing.
            /// </summary>
            static readonly float PARAM_SIZE = 20.0f;

            // Drawing Stuff
            readonly Brush ActiveAttachmentBrush = new SolidBrush(Color.DarkGreen);
            readonly Pen ActiveAttachmentPen = new Pen(Color.FromArgb(ENABLED_WIRE_OPACITY, Color.DarkGreen), LINE_THICKNESS)
            {
                DashStyle = DashStyle.Dash,
                DashCap = DashCap.Round,
                EndCap = LineCap.ArrowAnchor,
                StartCap = LineCap.Round,
            };

            readonly Brush InactiveAttachmentBrush = new SolidBrush(Color.DarkRed);
            readonly Pen InactiveAttachmentPen = new Pen(Color.FromArgb(DISABLED_WIRE_OPACITY, Color.DarkRed), LINE_THICKNESS)
            {
                DashStyle = DashStyle.Dot,
                DashCap = DashCap.Round,
                EndCap = LineCap.ArrowAnchor,
                StartCap = LineCap.Round,
            };

            readonly Brush UncomputedAttachmentBrush = new SolidBrush(Color.DarkGray);
            /// <summary>
            /// Gray is used for links that no solve has processed yet.
            /// </summary>
            readonly Pen UncomputedAttachmentPen = new Pen(Color.FromArgb(ENABLED_WIRE_OPACITY, Color.DarkGray), LINE_THICKNESS)
            {
                DashStyle = DashStyle.Dot,
                DashCap = DashCap.Round,
                EndCap = LineCap.ArrowAnchor,
                StartCap = LineCap.Round,
            };

            /// <summary>
            /// Preview pen colors follow the modifiers: yellow for replace, blue-violet for
            /// Shift-add, orange-red for Ctrl-remove.
            /// </summary>
            readonly Pen PreviewAttachmentPen = new Pen(Color.Yellow, LINE_THICKNESS)
            {
                DashStyle = DashStyle.Dot,
                DashCap = DashCap.Round,
                EndCap = LineCap.ArrowAnchor,
                StartCap = LineCap.Round,
            };

            readonly Pen PreviewMultiAttachmentPen = new Pen(Color.BlueViolet, LINE_THICKNESS)
            {
                DashStyle = DashStyle.Dot,
                DashCap = DashCap.Round,
                EndCap = LineCap.ArrowAnchor,
                StartCap = LineCap.Round,
            };

            /// <summary>
            /// The custom end cap is a path of two line segments (type 0 starts a figure, 1 draws a
            /// line) that cross to form an X at the cursor.
            /// </summary>
            readonly Pen PreviewRemovalPen = new Pen(Color.OrangeRed, LINE_THICKNESS)
            {
                DashStyle = DashStyle.Dot,
                DashCap = DashCap.Round,
                EndCap = LineCap.Custom,
                CustomEndCap = new CustomLineCap(null, new GraphicsPath(new PointF[]
                {
                    new PointF(-1.5f, -1.5f),
                    new PointF(1.5f, 1.5f),
                    new PointF(-1.5f, 1.5f),
                    new PointF(1.5f, -1.5f)
                }, new byte[]
                {
                    0,
                    1,
                    0,
                    1
                })),
                StartCap = LineCap.Round,
            };

            readonly Pen OutlinePen = new Pen(Color.Black, 2);
            /// <summary>
            /// True from a left mouse-down on a grip until the mouse-up; the move, key and paint
            /// handlers act only while it is set.
            /// </summary>
            bool _drawing;

            PointF _previewSource;

            IGH_Param _previewSourceParameter;
            /// <summary>
            /// Zero-sized at the cursor, or the bounds of the object or group under it.
            /// </summary>
            RectangleF _previewTarget;
            bool _isPreviewGroup;

            readonly StateGateComponent _parent;

            public StateGateComponentAttributes(StateGateComponent owner) : base(owner)
            {
                _parent = owner;
            }

            /// <summary>
            /// An uncomputed link is drawn gray whatever its activation flag says.
            /// </summary>
            Pen GetPenForLink(ObjectLink link)
            {
                if (!link.IsComputed)
                {
                    return UncomputedAttachmentPen;
                }

                return link.IsActivated ? ActiveAttachmentPen : InactiveAttachmentPen;
            }

            Brush GetBrushForLink(ObjectLink link)
            {
                if (!link.IsComputed)
                {
                    return UncomputedAttachmentBrush;
                }

                return link.IsActivated ? ActiveAttachmentBrush : InactiveAttachmentBrush;
            }

            Brush GetBrushForParameter(IGH_Param param)
            {
                return _parent.activeParameters.Contains(param) ? ActiveAttachmentBrush : InactiveAttachmentBrush;
            }

            /// <summary>
            /// On the wires channel, draws the links and then the grip circles before the base
            /// render draws the component, so they sit beneath it.
            /// </summary>
            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
            {
                if (channel == GH_CanvasChannel.Wires)
                {
                    foreach (ObjectLink link in _parent.Links)
                    {
                        if (link == null) { continue; }

                        PointF pointF = link.Source.Attributes.OutputGrip;
                        DrawConnection(pointF, link.Target.Attributes.Bounds, graphics, GetPenForLink(link));

                        if (link.Target is GH_Group)
                        {
                            DrawOutline(link.Target.Attributes.Bounds, graphics, GetPenForLink(link));
                        }
                    }

                    foreach (IGH_Param output in Owner.Params.Output)
                    {
                        DrawCircleFilled(GetHitBox(output.Attributes.OutputGrip), graphics, GetBrushForParameter(output), OutlinePen);
                    }
                }

                base.Render(canvas, graphics, channel);
            }

            /// <summary>
            /// Draws a Bezier curve to the point on the target box closest to the source. The first
            /// control point lies horizontally right of the source, at half the distance; the
            /// second is the midpoint. For example, source (0,0) and target point (100,0) give p =
            /// (-50,0) and both controls at (50,0), a straight line.
            /// </summary>
            private void DrawConnection(PointF source, RectangleF target, Graphics graphics, Pen pen)
            {
                PointF pointF2 = GH_GraphicsUtil.BoxClosestPoint(source, target);
                PointF p = new PointF((source.X - pointF2.X) * 0.5f, (source.Y - pointF2.Y) * 0.5f);
                float num4 = (float)Math.Sqrt(p.X * p.X + p.Y * p.Y);
                graphics.DrawBezier(pen, source, new PointF(source.X + num4, source.Y), new PointF(pointF2.X + p.X, pointF2.Y + p.Y), pointF2);
            }

            private void DrawOutline(RectangleF rect, Graphics graphics, Pen pen)
            {
                graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
            }

            private void DrawCircleFilled(RectangleF rect, Graphics graphics, Brush brush, Pen pen = null)
            {
                if (brush != null)
                {
                    graphics.FillEllipse(brush, rect);
                }

                if (pen != null)
                {
                    graphics.DrawEllipse(pen, rect);
                }
            }

            /// <summary>
            /// Centers the box 2 units right of the grip. For example, grip (100,50) gives the
            /// rectangle (92,40,20,20).
            /// </summary>
            private RectangleF GetHitBox(PointF center)
            {
                return GetCenteredBox(new PointF(center.X + 2, center.Y), PARAM_SIZE);
            }

            private RectangleF GetCenteredBox(PointF center, float diameter)
            {
                return new RectangleF(center.X - diameter / 2, center.Y - diameter / 2, diameter, diameter);
            }

            /// <summary>
            /// Extends the pickable area to the grip circles that stick out past the component
            /// bounds, so mouse-downs there reach this object.
            /// </summary>
            public override bool IsPickRegion(PointF point)
            {
                if (Bounds.Contains(point))
                {
                    return true;
                }

                foreach (IGH_Param param in Owner.Params.Output)
                {
                    if (GetHitBox(param.Attributes.OutputGrip).Contains(point))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Uses equality rather than a flag test, so holding both Ctrl and Shift counts as
            /// neither removing nor multi-adding.
            /// </summary>
            private bool IsRemoving => Control.ModifierKeys == Keys.Control;
            private bool IsMultiAdding => Control.ModifierKeys == Keys.Shift;
            
            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    foreach (IGH_Param param in Owner.Params.Output)
                    {
                        if (GetHitBox(param.Attributes.OutputGrip).Contains(e.CanvasLocation))
                        {
                            _drawing = true;
                            _previewSource = param.Attributes.OutputGrip;
                            _previewSourceParameter = param;
                            // Subscribes the preview painter for the duration of the drag;
                            // mouse-up unsubscribes it. Capture routes the following mouse events
                            // here.
                            sender.CanvasPostPaintObjects += CanvasPostPaintObjects;

                            return GH_ObjectResponse.Capture;
                        }
                    }
                }

                return base.RespondToMouseDown(sender, e);
            }

            /// <summary>
            /// Prefers an active object under the cursor and falls back to a group. Repainting each
            /// move makes the preview follow the cursor.
            /// </summary>
            public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                if (_drawing)
                {
                    _previewTarget = new RectangleF(e.CanvasLocation, new SizeF(0, 0));
                    _isPreviewGroup = false;
                    GH_Document doc = sender.Document;
                    if (doc != null)
                    {
                        IGH_Attributes att = doc.FindAttribute(e.CanvasLocation, true);
                        if (att?.DocObject is IGH_ActiveObject)
                        {
                            _previewTarget = att.Bounds;
                        }
                        else
                        {
                            GH_RelevantObjectData relevantObjectData = doc.RelevantObjectAtPoint(e.CanvasLocation, GH_RelevantObjectFilter.Groups);
                            if (relevantObjectData?.Group != null)
                            {
                                _previewTarget = relevantObjectData.Group.Attributes.Bounds;
                                _isPreviewGroup = true;
                            }
                        }
                    }

                    sender.Invalidate();
                    return GH_ObjectResponse.Handled;
                }

                return base.RespondToMouseMove(sender, e);
            }

            /// <summary>
            /// Repaints when a modifier is pressed mid-drag so the preview pen switches color right
            /// away.
            /// </summary>
            public override GH_ObjectResponse RespondToKeyDown(GH_Canvas sender, KeyEventArgs e)
            {
                if (_drawing)
                {
                    if (e.Control || e.Shift)
                    {
                        sender.Invalidate();
                    }
                }

                return base.RespondToKeyDown(sender, e);
            }

            public override GH_ObjectResponse RespondToKeyUp(GH_Canvas sender, KeyEventArgs e)
            {
                if (_drawing)
                {
                    // A released modifier is no longer in the event's modifiers, so the key itself
                    // is tested.
                    if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey)
                    {
                        sender.Invalidate();
                    }
                }

                return base.RespondToKeyUp(sender, e);
            }

            /// <summary>
            /// Ends the drag and edits links according to what lies under the cursor and which
            /// modifiers are held. An undo record is made before each change. Dropping on empty
            /// canvas changes nothing but still releases the capture.
            /// </summary>
            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                if (_drawing)
                {
                    _drawing = false;
                    sender.CanvasPostPaintObjects -= CanvasPostPaintObjects;
                    GH_Document doc = Owner.OnPingDocument();
                    if (doc != null)
                    {
                        IGH_Attributes att = doc.FindAttribute(e.CanvasLocation, true);
                        if (att?.DocObject is IGH_ActiveObject)
                        {
                            if (!IsRemoving)
                            {
                                if (!IsMultiAdding)
                                {
                                    Owner.RecordUndoEvent("Replace Component Link");
                                    // Replace mode first drops every link from this output, so it
                                    // ends with exactly one target.
                                    _parent.RemoveLinkSource(_previewSourceParameter);
                                    _parent.AddLink(_previewSourceParameter, att.DocObject);
                                }
                                else
                                {
                                    Owner.RecordUndoEvent("Add Component Link");
                                    _parent.AddLink(_previewSourceParameter, att.DocObject);
                                }
                            }
                            else
                            {
                                Owner.RecordUndoEvent("Remove Component Link");
                                _parent.RemoveLink(_previewSourceParameter, att.DocObject);
                            }
                        }
                        else
                        {
                            GH_RelevantObjectData relevantObjectData = doc.RelevantObjectAtPoint(e.CanvasLocation, GH_RelevantObjectFilter.Groups);
                            if (relevantObjectData?.Group != null)
                            {
                                if (!IsRemoving)
                                {
                                    if (!IsMultiAdding)
                                    {
                                        Owner.RecordUndoEvent("Replace Group Link");
                                        _parent.RemoveLinkSource(_previewSourceParameter);
                                        _parent.AddLink(_previewSourceParameter, relevantObjectData.Group);
                                    }
                                    else
                                    {
                                        Owner.RecordUndoEvent("Add Group Link");
                                        _parent.AddLink(_previewSourceParameter, relevantObjectData.Group);
                                    }
                                }
                                else
                                {
                                    Owner.RecordUndoEvent("Remove Group Link");
                                    _parent.RemoveLink(_previewSourceParameter, relevantObjectData.Group);
                                }
                            }
                        }
                    }
                }

                sender.Invalidate();
                return GH_ObjectResponse.Release;
            }

            /// <summary>
            /// Painting after the objects keeps the preview on top. The pen is chosen at paint time
            /// from the current modifiers.
            /// </summary>
            private void CanvasPostPaintObjects(GH_Canvas sender)
            {
                DrawConnection(_previewSource, _previewTarget, sender.Graphics,
                    IsRemoving ? PreviewRemovalPen : IsMultiAdding ? PreviewMultiAttachmentPen : PreviewAttachmentPen
                );
                if (_isPreviewGroup)
                {
                    DrawOutline(_previewTarget, sender.Graphics,
                        IsRemoving ? PreviewRemovalPen : IsMultiAdding ? PreviewMultiAttachmentPen : PreviewAttachmentPen
                    );
                }
            }
        }

        /// <summary>
        /// Linked output attributes with the output grip hidden, so no wires can be dragged from
        /// these outputs; `SolveInstance` still warns if any recipient exists.
        /// </summary>
        public class IgnoreOutputParams : GH_LinkedParamAttributes
        {
            public IgnoreOutputParams(IGH_Param param, IGH_Component parent) : base(param, parent.Attributes) { }
            public override bool HasOutputGrip => false;
        }
    }
}
