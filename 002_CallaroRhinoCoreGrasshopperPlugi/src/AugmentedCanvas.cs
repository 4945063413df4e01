/*
 * Lets the user mark sliders, buttons, toggles and value lists on the Grasshopper canvas for
 * syncing, keeping the marks by instance GUID in a SerializableAugmentedDocument object that lives
 * inside the document itself. On load it reads the saved setting, builds a checkable menu item,
 * hooks the active canvas's document-changed event and runs that handler once for the current
 * document. For each document it listens for deletions and solution starts, and at each solution
 * start it hands checked objects to the store's Synchronize. While sync is enabled, canvas click
 * and paint hooks draw a small capsule left of each compatible object and toggle its mark.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Callaro.Schema;
using Color = System.Drawing.Color;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Microsoft.Extensions.Logging;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class AugmentedCanvas : DelayedLoadMenuItem
    {
        /// <summary>
        /// Static, so it is shared across instances; UpdateState saves it under the
        /// "CallaroParamSyncEnabled" setting.
        /// </summary>
        public static bool ParamSyncEnabled = true;

        private static readonly ILogger Log = LogFactory.CreateLogger<AugmentedCanvas>();

        private ToolStripMenuItem menuItem;
        /// <summary>
        /// The store found in or added to the active document, or null when it has none; IsChecked
        /// then reads false for every object.
        /// </summary>
        private SerializableAugmentedDocument currentComponent;

        public override void OnLoaded(ToolStripMenuItem parent)
        {
            // Falls back to true when the setting has never been saved.
            ParamSyncEnabled = Instances.Settings.GetValue("CallaroParamSyncEnabled", true);

            menuItem = parent.DropDown.Items.Add(
                "Sync XR Parameters", Resources.Sync_UI, ToggleParamSyncEnabled) as ToolStripMenuItem;
            menuItem.ToolTipText = "Enables or disables the syncing of XR parameters for this document.";
            menuItem.Checked = ParamSyncEnabled;

            Instances.ActiveCanvas.DocumentChanged += OnActiveDocumentChanged;

            // Call the event handler to initialize the document
            OnActiveDocumentChanged(Instances.ActiveCanvas, new GH_CanvasDocumentChangedEventArgs
                (Instances.ActiveCanvas.Document, null));

            UpdateState();
        }

        /// <summary>
        /// The old document is unsubscribed before the new one is subscribed, so handlers stay
        /// attached to one document at a time. Only the first store found is used; finding one
        /// turns sync on if it was off, then a forced Synchronize pushes every checked object
        /// whatever its phase.
        /// </summary>
        private void OnActiveDocumentChanged(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e)
        {
            Unsubscribe(e.OldDocument);
            Subscribe(e.NewDocument);
            currentComponent = null;
            if (e.NewDocument != null)
            {
                foreach (var obj in e.NewDocument.Objects)
                {
                    if (!(obj is SerializableAugmentedDocument comp)) { continue; }
                    currentComponent = comp;
                    
                    // Enable the menu item when a new component is found
                    if (!ParamSyncEnabled)
                    {
                        ToggleParamSyncEnabled(this, null);
                    }

                    Synchronize(e.NewDocument, true);
                    break;
                }
            }
        }

        private void Subscribe(GH_Document doc)
        {
            if (doc == null) { return; }
            doc.ObjectsDeleted += OnObjectsDeleted;
            doc.SolutionStart += OnSolutionStart;
        }

        private void Unsubscribe(GH_Document doc)
        {
            if (doc == null) { return; }
            doc.ObjectsDeleted -= OnObjectsDeleted;
            doc.SolutionStart -= OnSolutionStart;
        }

        /// <summary>
        /// Unchecks deleted objects so the store keeps no GUIDs for objects that are gone;
        /// unchecking the last one also removes the store.
        /// </summary>
        private void OnObjectsDeleted(object sender, GH_DocObjectEventArgs e)
        {
            foreach (var obj in e.Objects)
            {
                if (!IsCompatible(obj)) { continue; }
                
                if (IsChecked(obj)) { ToggleCheckedState(obj, e.Document); }
            }
        }

        /// <summary>
        /// When force is false, only objects in the Blank phase are sent, so during a solution just
        /// the expired inputs are pushed. This needs currentComponent to be set; both callers
        /// ensure it.
        /// </summary>
        private void Synchronize(GH_Document doc, bool force)
        {
            var compatibleObjects = doc.Objects.Where(IsCompatible);
            foreach (var obj in compatibleObjects)
            {
                if (!(obj is IGH_ActiveObject act)) { continue; }
                if (!force && act.Phase != GH_SolutionPhase.Blank) { continue; }
                if (!IsChecked(obj)) { continue; }
                
                if (obj is GH_ButtonObject btn && btn.ButtonDown)
                {
                    currentComponent.Synchronize(obj);
                }
                else
                {
                    currentComponent.Synchronize(obj);
                }
            }
        }

        private void OnSolutionStart(object sender, GH_SolutionEventArgs e)
        {
            // Without a store nothing is checked, and with sync turned off nothing is sent.
            if (currentComponent == null || !ParamSyncEnabled) { return; }
            
            Synchronize(e.Document, false);
        }

        /// <summary>
        /// Flips the flag, then persists it, re-hooks the canvas events and repaints so the
        /// capsules appear or vanish at once.
        /// </summary>
        private void ToggleParamSyncEnabled(object sender, EventArgs e)
        {
            menuItem.Checked = ParamSyncEnabled = !ParamSyncEnabled;
            UpdateState();
            Instances.ActiveCanvas.Invalidate();
            Log.LogDebug($"Parameter sync set to {ParamSyncEnabled}");
        }

        /// <summary>
        /// Handlers are removed before they are added, so repeated calls never register them twice.
        /// </summary>
        private void UpdateState()
        {
            Instances.Settings.SetValue("CallaroParamSyncEnabled", ParamSyncEnabled);
            Instances.ActiveCanvas.MouseDown -= OnCanvasClick;
            Instances.ActiveCanvas.CanvasPostPaintObjects -= OnPaint;
            if (ParamSyncEnabled)
            {
                Instances.ActiveCanvas.MouseDown += OnCanvasClick;
                Instances.ActiveCanvas.CanvasPostPaintObjects += OnPaint;
            }
        }

        /// <summary>
        /// A 20×20 box that ends 3 units left of the object and is centred on it vertically.
        /// Example: Left 100, Top 50, Bottom 70 gives middle 60 and a box at (77, 50), whose right
        /// edge is at 97.
        /// </summary>
        public static RectangleF GetHitBox(IGH_DocumentObject obj)
        {
            var bounds = obj.Attributes.Bounds;
            var middle = (bounds.Bottom + bounds.Top) / 2;
            return new RectangleF(bounds.Left - 3 - 10 - 10, middle - 10, 20, 20);
        }

        private static bool IsCompatible(IGH_DocumentObject obj)
        {
            if (obj is GH_ButtonObject || obj is GH_NumberSlider || obj is GH_BooleanToggle || obj is GH_ValueList)
            {
                return true;
            }
            
            return false;
        }

        private bool IsChecked(IGH_DocumentObject obj)
        {
            return currentComponent?.IsChecked(obj.InstanceGuid) ?? false;
        }

        /// <summary>
        /// Creates the store on the first check and removes it when a toggle leaves it empty, so a
        /// document with no marks carries no store. Modified marks the document changed so the new
        /// marks are saved with it.
        /// </summary>
        private void ToggleCheckedState(IGH_DocumentObject obj, GH_Document document)
        {
            // Add the component if needed (this should only occur once).
            if (currentComponent == null)
            {
                currentComponent = new SerializableAugmentedDocument();
                document.AddObject(currentComponent, false, int.MaxValue);
                Log.LogDebug("Adding SerializableAugmentedDocument");
            }

            // The new state is read before Toggle, which is why it is negated.
            var value = !currentComponent.IsChecked(obj.InstanceGuid);
            Log.LogDebug($"Set parameter {obj.InstanceGuid} to {value}");
            currentComponent.Toggle(obj.InstanceGuid);

            // Remove the component if there are no components to observe.
            if (!value && currentComponent.Count == 0)
            {
                document.RemoveObject(currentComponent, false);
                currentComponent = null;
                Log.LogDebug("Removing SerializableAugmentedDocument");
            }

            document.Modified();
        }

        /// <summary>
        /// The screen point is converted to canvas coordinates to match GetHitBox, and only the
        /// first object hit is toggled.
        /// </summary>
        private void OnCanvasClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) { return; }
            var canvas = Instances.ActiveCanvas;

            var document = canvas.Document;
            if (document == null) { return; }

            var unprojected = canvas.Viewport.UnprojectPoint(e.Location);
            foreach (var obj in document.Objects)
            {
                if (!IsCompatible(obj)) { continue; }

                var rect = GetHitBox(obj);
                if (!rect.Contains(unprojected)) { continue; }
                ToggleCheckedState(obj, document);
                break;
            }
        }

        /// <summary>
        /// Checked objects get a BlueViolet capsule; the others use the standard look for their
        /// selected and locked state. The capsule is built before rect is inflated, so the two
        /// Inflate calls only size the logo: 20 grows to 24, then shrinks to 12.
        /// </summary>
        private void OnPaint(GH_Canvas canvas)
        {
            var document = canvas.Document;
            if (document == null) { return; }

            var compatible = document.Objects.Where(x => IsCompatible(x));
            foreach (var obj in compatible)
            {
                var rect = GetHitBox(obj);
                using (var capsule = GH_Capsule.CreateCapsule(rect, GH_Palette.Normal))
                {
                    rect.Inflate(2, 2);
                    if (IsChecked(obj))
                    {
                        capsule.Render(canvas.Graphics, Color.BlueViolet);
                    }
                    else
                    {
                        var locked = (obj as IGH_ActiveObject)?.Locked ?? false;
                        capsule.Render(canvas.Graphics, obj.Attributes.Selected, locked, true);
                    }

                    rect.Inflate(-6, -6);
                    using (var path = CanvasUtils.CreateLogo(rect))
                    using (var brush = new SolidBrush(Color.Black))
                    {
                        canvas.Graphics.FillPath(brush, path);
                    }
                }
            }
        }
    }
}
