/*
 * Reads a per-document named value from GlobalVariableContainer, and the output parameter's
 * nickname is the name. In passive mode, each document solution start re-expires the component
 * once if the stored tree differs from the last output and a recipient is about to be solved. In
 * dynamic mode, a container callback schedules a fresh solution whenever the variable changes,
 * unless a downstream setter of the same name would close a loop. SubscriptionMaintenance rebuilds
 * these bindings after renames, toggles, and document add, move or remove. The attributes draw a
 * compact capsule with an indicator showing the mode or a pending change.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI;
using System;
using System.Linq;
using Resources = Callaro.GrasshopperUtils.Properties.Resources;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using IGH_ActiveObject = Grasshopper.Kernel.IGH_ActiveObject;

namespace Callaro.GrasshopperUtils
{
    public class GetGlobalVariableComponent : GH_Component
    {
        bool isDynamicUpdate = false;
        ToolStripMenuItem toggleDynamicUpdateButton;
        public override Guid ComponentGuid => new Guid("423A8354-6086-48D0-9582-88F6DD13B8A7");
        protected override Bitmap Icon => Resources.get_global;
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        /// <summary>
        /// The setter always reruns SubscriptionMaintenance, so loading, the menu toggle and any
        /// other assignment all keep the callbacks in step with the mode.
        /// </summary>
        public bool IsDynamicUpdate
        {
            get => isDynamicUpdate;
            set
            {
                isDynamicUpdate = value;
                SubscriptionMaintenance();
            }
        }
        /// <summary>
        /// This is a shallow copy of the last output tree. HasValueChanged compares the stored
        /// value against it.
        /// </summary>
        GH_Structure<IGH_Goo> lastStruct = new GH_Structure<IGH_Goo>();

        public GetGlobalVariableComponent() : base("Get Global Value", "Get Global", "Retrieves a global value.\nThis component will update when the component it is attached to updates.", CallaroForGrasshopperUtilitiesInfo.FOLD_PRIMARY, CallaroForGrasshopperUtilitiesInfo.FOLD_FLOW)
        {
            // Renaming the output nickname raises this event, which moves the container
            // subscription to the new name.
            Params.ParameterChanged += OnParameterChanged;
        }

        private void OnParameterChanged(object sender, GH_ParamServerEventArgs e)
        {
            SubscriptionMaintenance();
        }

        /// <summary>
        /// It unsubscribes first, so a renamed variable or a disabled dynamic mode leaves no stale
        /// callback. Removing and then adding the handler keeps exactly one SolutionStart binding
        /// however often this runs. With no document, it only unsubscribes.
        /// </summary>
        private void SubscriptionMaintenance()
        {
            // Unsubscribe any bindings with variables we subscribed to in the past
            GlobalVariableContainer.Unsubscribe(OnRemoteChange);
            var doc = OnPingDocument();
            if (doc != null)
            {
                // Make sure we have a binding from now on when the document changes its solution.
                OnPingDocument().SolutionStart -= OnSolutionStart;
                OnPingDocument().SolutionStart += OnSolutionStart;
                // Set up bindings if we want to respond to changes in remote components
                if (IsDynamicUpdate)
                {
                    GlobalVariableContainer.Subscribe(doc, GlobalVariableName, OnRemoteChange);
                }
            }
        }

        private void OnRemoteChange()
        {
            // It skips the update when the component is locked, when the value matches the last
            // output (which avoids a redundant solve), or when a downstream setter of this name
            // would make the update trigger itself forever.
            if (Locked || !HasValueChanged() || IsRecursiveLoop())
            {
                return;
            }

            // The expiry is done inside a scheduled solution callback instead of directly.
            // ExpireSolution(false) only marks the component, and the scheduled solution then
            // recomputes it.
            OnPingDocument().ScheduleSolution(0, (obj) =>
            {
                ExpireSolution(false);
            });
        }

        public override void CreateAttributes()
        {
            m_attributes = new GetGlobalValueAttributes(this);
        }

        /// <summary>
        /// A file without the flag leaves it false. Assigning the property also rebuilds the
        /// subscriptions.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            bool value = false;
            reader.TryGetBoolean("IsDynamicUpdate", ref value);
            IsDynamicUpdate = value;
            return base.Read(reader);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("IsDynamicUpdate", IsDynamicUpdate);
            return base.Write(writer);
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            // The item is rebuilt every time the menu opens. The field keeps the newest one so the
            // toggle handler can update its check mark.
            toggleDynamicUpdateButton = new ToolStripMenuItem("Dynamic Update", Resources.reset_icon, OnToggleDynamicUpdate)
            {
                Checked = IsDynamicUpdate,
                ToolTipText = "When enabled, this component will update whenever the variable is updated.\nWhen disabled, this component will update when the component it's attached to updates.",
            };
            menu.Items.Add(toggleDynamicUpdateButton);
            base.AppendAdditionalMenuItems(menu);
        }

        private void OnToggleDynamicUpdate(object sender, EventArgs e)
        {
            IsDynamicUpdate = !IsDynamicUpdate;
            toggleDynamicUpdateButton.Checked = IsDynamicUpdate;
        }

        /// <summary>
        /// There are no inputs, because the value comes only from the container.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Global", "Global", "Rename this parameter to the global variable ", GH_ParamAccess.tree);

            Params.Output[0].Attributes = new CustomHeightAttributes(Params.Output[0], this);
        }

        /// <summary>
        /// Renaming the output parameter changes which variable is read.
        /// </summary>
        public string GlobalVariableName => Params.Output[0].NickName;

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            SubscriptionMaintenance();
        }

        public override void MovedBetweenDocuments(GH_Document oldDocument, GH_Document newDocument)
        {
            // The old document's handler is detached before the move, because
            // SubscriptionMaintenance only binds to the document that OnPingDocument returns.
            oldDocument.SolutionStart -= OnSolutionStart;
            base.MovedBetweenDocuments(oldDocument, newDocument);
            SubscriptionMaintenance();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // This detaches from the given document explicitly rather than relying on
            // SubscriptionMaintenance, which acts only on the document OnPingDocument returns.
            document.SolutionStart -= OnSolutionStart;
            base.RemovedFromDocument(document);
            SubscriptionMaintenance();
        }

        /// <summary>
        /// It scans every downstream object for an exact SetGlobalVariableComponent type with the
        /// same name. For example, Get "x" feeding anything that reaches Set "x" returns true.
        /// Subclasses do not match the GetType comparison.
        /// </summary>
        public bool IsRecursiveLoop()
        {
            foreach (var o in OnPingDocument().FindAllDownstreamObjects(this))
            {
                if (o.GetType() == typeof(SetGlobalVariableComponent))
                {
                    if ((o as SetGlobalVariableComponent).GlobalVariableName == GlobalVariableName)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void OnSolutionStart(object sender, GH_SolutionEventArgs e)
        {
            if (IsDynamicUpdate && IsRecursiveLoop())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Recursive loop detected, please turn off dynamic updating.");
                return;
            }
            else
            {
                // Without a loop, or in passive mode, earlier warnings are cleared at every
                // solution start.
                ClearRuntimeMessages();
            }

            // Stop updating on document changes
            if (isDynamicUpdate) return;

            // It acts on the first recipient whose top-level object is active, unlocked and Blank.
            // Blank means that object is about to be solved in this solution. It expires at most
            // once, then returns.
            foreach (var item in Params.Output[0].Recipients.OfType<IGH_ActiveObject>())
            {
                var cur = item.Attributes.GetTopLevel;
                if (cur == null) continue;
                if (!(cur.DocObject is IGH_ActiveObject otherComponent) || otherComponent.Phase != GH_SolutionPhase.Blank || otherComponent.Locked)
                {
                    continue;
                }

                if (HasValueChanged())
                {
                    ExpireSolution(false);
                }
                return;
            }
        }

        public bool HasValueChanged()
        {
            // If the variable is missing while the last output held items, this returns true. For
            // example, a variable removed after an output of three items makes the next solve
            // output an empty tree.
            if (GlobalVariableContainer.TryGetValue(OnPingDocument(), Params.Output[0].NickName, out var tree))
            {
                return !AreTreesEqual(tree, lastStruct);
            }
            // With no stored value the result counts as changed only while the last output still
            // held data.
            return lastStruct.DataCount != 0;
        }

        /// <summary>
        /// It checks counts, paths index by index, and branch lengths before the items. Items match
        /// only by reference or when both are null, so two separate goo objects with equal values
        /// count as different.
        /// </summary>
        private bool AreTreesEqual(GH_Structure<IGH_Goo> t1, GH_Structure<IGH_Goo> t2)
        {
            if (t1.DataCount != t2.DataCount) return false;
            if (t1.PathCount != t2.PathCount) return false;
            for (int i = 0; i < t1.PathCount; i++)
            {
                if (t1.Paths[i] != t2.Paths[i]) return false;
            }

            for (int i = 0; i < t1.PathCount; i++)
            {
                int l1 = t1.Branches[i].Count;
                int l2 = t2.Branches[i].Count;
                if (l1 != l2) return false;
            }

            for (int i = 0; i < t1.PathCount; i++)
            {
                var b1 = t1.Branches[i];
                var b2 = t2.Branches[i];

                for (int j = 0; j < b1.Count; j++)
                {
                    if (b1[j] == null)
                    {
                        if (b2[j] != null) return false;
                        continue;
                    }

                    if (b2[j] == null) return false;
                    // Reference equality works because lastStruct is a shallow duplicate that
                    // shares its item objects with the stored tree. If the container swaps in new
                    // objects, that counts as a change.
                    if (ReferenceEquals(b1[j], b2[j])) continue;
                    return false;
                }
            }
            return true;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {

            if (GlobalVariableContainer.TryGetValue(OnPingDocument(), Params.Output[0].NickName, out var tree))
            {
                // The stored tree is output directly, and only a shallow duplicate is kept for
                // comparison.
                lastStruct = tree.ShallowDuplicate();
                DA.SetDataTree(0, tree);
            }
            else
            {
                // With no stored value, the output and lastStruct are both empty. HasValueChanged
                // then stays false until the variable appears.
                GH_Structure<IGH_Goo> g = new GH_Structure<IGH_Goo>();
                lastStruct = g.ShallowDuplicate();
                DA.SetDataTree(0, g);
            }
        }

        public class GetGlobalValueAttributes : GH_ComponentAttributes
        {
            private readonly GetGlobalVariableComponent m_owner;
            RectangleF buttonCell;

            public GetGlobalValueAttributes(GetGlobalVariableComponent owner) : base(owner)
            {
                m_owner = owner;
            }

            public override RectangleF Bounds
            {
                get
                {
                    var t = base.Bounds;
                    // The component is always reported as 20 units tall, whatever height base
                    // layout gives.
                    t.Height = 20;
                    return t;
                }
                set
                {
                    base.Bounds = value;
                }
            }

            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
            {
                if (channel == GH_CanvasChannel.Objects)
                {
                    base.RenderComponentCapsule(canvas, graphics, true, false, true, true, true, false);
                    // Dynamic mode shows an arrow. Passive mode with a pending change shows a red
                    // capsule with a reset icon that can be clicked to refresh.
                    if (m_owner.IsDynamicUpdate)
                    {
                        var pointFromContact = new PointF(Pivot.X, Bounds.Y + Bounds.Height / 2);
                        // The 16×16 cell is centred at the pivot X and the vertical middle, and
                        // the icon is drawn 14×14, inset by 1.
                        buttonCell = new RectangleF(new PointF(pointFromContact.X - 8, pointFromContact.Y - 8), new SizeF(16, 16));
                        graphics.DrawImage(Resources.arrow_right, new RectangleF(new PointF(buttonCell.X + 1, buttonCell.Y + 1), new SizeF(14, 14)));
                    }
                    else if (m_owner.HasValueChanged())
                    {
                        var pointFromContact = new PointF(Pivot.X, Bounds.Y + Bounds.Height / 2);
                        buttonCell = new RectangleF(new PointF(pointFromContact.X - 8, pointFromContact.Y - 8), new SizeF(16, 16));
                        var but = GH_Capsule.CreateCapsule(buttonCell, GH_Palette.Error);
                        but.Render(graphics, Selected, Owner.Locked, false);
                        but.Dispose();
                        graphics.DrawImage(Resources.reset_icon, new RectangleF(new PointF(buttonCell.X + 1, buttonCell.Y + 1), new SizeF(14, 14)));
                    }
                }
                else
                {
                    base.Render(canvas, graphics, channel);
                }
            }

            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    // The cell comes from the last render and is empty until an icon has been
                    // drawn. A click expires the component only when the value has really changed.
                    if (buttonCell.Contains(e.CanvasLocation) && m_owner.HasValueChanged())
                    {
                        // Passing true makes the expiry start a new solution right away.
                        Owner.ExpireSolution(true);
                        return GH_ObjectResponse.Handled;
                    }
                }
                return base.RespondToMouseUp(sender, e);
            }
        }

        public class CustomHeightAttributes : GH_LinkedParamAttributes
        {
            public CustomHeightAttributes(IGH_Param param, IGH_Component parent) : base(param, parent.Attributes)
            {
            }

            public override RectangleF Bounds
            {
                get
                {
                    var t = base.Bounds;
                    // The output parameter row is always reported as 16 units tall, to fit the
                    // compact 20-unit component.
                    t.Height = 16;
                    return t;
                }
                set
                {
                    base.Bounds = value;
                }
            }
        }
    }
}
