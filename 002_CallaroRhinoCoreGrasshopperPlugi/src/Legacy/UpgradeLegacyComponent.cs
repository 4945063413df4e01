/*
 * Base for obsolete components that replace themselves with newer ones. When added to a document,
 * a component upgrades at once, or waits for the document to open if it is still loading; the
 * context menu also triggers an upgrade. The private Upgrade saves the old lock, preview and group
 * state, then runs the derived Upgrade(doc), which builds replacements and removes the old object.
 * It copies that state onto each result, and once per top-level document it renames the file path
 * and offers further reading. Static helpers move wires from old parameters to new ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection.Emit;
using System.Windows.Forms;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Parameters.Hints;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types.Transforms;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GH_IO.Serialization;


namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy
{
    /// <summary>
    /// A component that can be upgraded to a newer set of Callaro components
    /// </summary>
    public abstract class UpgradeLegacyComponent : GH_Component
    {
        public UpgradeLegacyComponent() : base("Legacy", "Legacy", "Legacy component that can be upgraded", "Callaro", "Obsolete")
        {
            // Both names come from the concrete type, so each legacy subclass is distinguishable
            // on the canvas, for example NickName "LegacyTrackTapsComponent".
            NickName = GetType().Name;
            Name = GetType().FullName;
        }

        /// <summary>
        /// Whether to upgrade this component automatically.
        /// </summary>
        protected virtual bool AutoUpgrade => true;

        public sealed override bool Obsolete => true;

        /// <summary>
        /// Auto-upgrading components are hidden from the toolbar; the others appear in the
        /// secondary section.
        /// </summary>
        public sealed override GH_Exposure Exposure => AutoUpgrade ? GH_Exposure.hidden : GH_Exposure.secondary;

        protected sealed override Bitmap Icon => null;

        /// <summary>
        /// Holds the runtime IDs of documents already renamed and prompted. It is static so that
        /// all legacy components in a document share it, and the prompt appears once per document
        /// per session.
        /// </summary>
        private static HashSet<ulong> upgradedDocs = new HashSet<ulong>();

        public override void AddedToDocument(GH_Document document) {
            // Track pasting as well as loading from file
            if (AutoUpgrade) 
            {
                // A context of None is treated as a document still loading, so the upgrade waits
                // until it opens. Otherwise, as when pasting into an open document, the upgrade
                // runs immediately.
                if (document.Context == GH_DocumentContext.None) {
                    document.ContextChanged += OnDocumentContextChanged;
                }
                else {
                    Upgrade();
                }
            }

            base.AddedToDocument(document);
        }

        private void OnDocumentContextChanged(object sender, GH_DocContextEventArgs e) {
            if (e.Context != GH_DocumentContext.Open) {
                return;
            }

            // The handler unsubscribes before upgrading so it runs only once; other context
            // changes are ignored and keep it subscribed.
            e.Document.ContextChanged -= OnDocumentContextChanged;

            Upgrade();
        }

        /// <summary>
        /// This component type is obsolete, show a message to explain this to the user.
        /// </summary>
        /// <param name="DA"></param>
        protected sealed override void SolveInstance(IGH_DataAccess DA)
        {
            // It always reports an error, so the old component never produces output data.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"This component is obsolete. Use the right click menu to upgrade it.");
        }

        /// <summary>
        /// Append upgrade button to context menu
        /// </summary>
        /// <param name="menu"></param>
        public sealed override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Upgrade Component", (obj, arg) =>
            {
                Upgrade();
            });

            base.AppendAdditionalMenuItems(menu);
        }

        /// <summary>
        /// Migrates any affected documents. By shadowing this in a derived class, you can avoid building multiple upgraded components. 
        /// Consider using AddInPlace to give users time to configure controls.
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public abstract IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc);

        private void Upgrade() {
            var doc = OnPingDocument();
            var wasHidden = Hidden;
            var wasLocked = Locked;
            // Hidden, Locked and the containing groups are captured first, because the derived
            // Upgrade removes this object from the document.
            var groups = doc.Objects.Where(x => x is GH_Group @in && @in.Objects().Contains(this)).Cast<GH_Group>().ToArray();

            // The derived Upgrade is an iterator, so its body, including building the replacement
            // and removing this component, runs only as this loop enumerates it.
            foreach (var updated in Upgrade(doc))
            {
                // Passing false marks the object for recomputing without starting a solution at
                // this point.
                updated.ExpireSolution(false);

                if (updated is IGH_ActiveObject component) {
                    component.Locked = wasLocked;
                }

                if (updated is IGH_PreviewObject preview) {
                    preview.Hidden = wasHidden;
                }

                foreach (var @group in groups) {
                    @group.AddObject(updated.InstanceGuid);
                }
            }

            Instances.ActiveCanvas.Invalidate();

            // An Owner of null limits this block to top-level documents. Add returns false for an
            // ID already in the set, so later legacy components in the same document skip the
            // rename and the prompt.
            if (doc.Owner == null && upgradedDocs.Add(doc.RuntimeID)) {
                if (doc.FilePath != null) {
                    // The name is rewritten so a save does not overwrite the original file. For
                    // example, "a.gh" becomes "a_callaro_upgraded.gh". Replace acts on the file name
                    // only, so the folder stays the same.
                    doc.FilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(doc.FilePath), System.IO.Path.GetFileName(doc.FilePath).Replace(".gh", "_callaro_upgraded.gh"));
                }

                doc.Modified();

                var button = Eto.Forms.MessageBox.Show("This definition has been upgraded to the new Callaro component set. We recommend you save this file as a copy without overwriting the original. Would you like to learn more about the differences between the old and new Callaro?", "Callaro Components Upgraded", Eto.Forms.MessageBoxButtons.YesNo, MessageBoxType.Information);

                if (button == Eto.Forms.DialogResult.Yes) {
                    Callaro.RhinoCore.Utils.StartProcess("https://docs.vendor.example");
                }
            }
        }

        /// <summary>
        /// Pairs sourceIndices[i] with destIndices[i], so destIndices must be at least as long or
        /// the indexing throws. For example, [1] and [2] add every source of old input 1 to new
        /// input 2.
        /// </summary>
        internal static void MigrateInputParameters(IGH_Component from, IGH_Component to, int[] sourceIndices, int[] destIndices) {
            for (int i = 0; i < sourceIndices.Length; i++) {
                var sourceIndex = sourceIndices[i];
                var destIndex = destIndices[i];
                var sources = from.Params.Input[sourceIndex].Sources;

                foreach (var source in sources) {
                    to.Params.Input[destIndex].AddSource(source);
                }
            }
        }

        /// <summary>
        /// For each pair, every parameter that reads the old output gains the new output as a
        /// source. The old recipients are read here, so callers run this before removing the old
        /// component.
        /// </summary>
        internal static void MigrateOutputParameters(IGH_Component from, IGH_Component to, int[] sourceIndices, int[] destIndices) {
            for (int i = 0; i < sourceIndices.Length; i++) {
                var sourceIndex = sourceIndices[i];
                var destIndex = destIndices[i];
                var recipients = from.Params.Output[sourceIndex].Recipients;

                foreach (var recipient in recipients) {
                    recipient.AddSource(to.Params.Output[destIndex]);
                }
            }
        }

        internal static void Connect(IGH_Component output, int outputParamIndex, IGH_Component input, int inputParamIndex) {
            input.Params.Input[inputParamIndex].AddSource(output.Params.Output[outputParamIndex]);
        }

        /// <summary>
        /// Adds the component to this component's document and places its pivot at posSource's
        /// pivot shifted by (x, y); posSource defaults to this. For example, a source pivot of
        /// (200, 80) with x = 50 gives (250, 80).
        /// </summary>
        protected TComponent AddInPlace<TComponent>(TComponent newComponent, IGH_DocumentObject? posSource = null, float x = 0f, float y = 0f) where TComponent : IGH_DocumentObject {
            posSource = posSource ?? this;

            OnPingDocument().AddObject(newComponent, false, int.MaxValue);
            newComponent.Attributes.Pivot = new PointF(posSource.Attributes.Pivot.X + x, posSource.Attributes.Pivot.Y + y);

            return newComponent;
        }
    }
}
