/*
 * Adds entries to a shared top-level menu in the Grasshopper editor once a canvas exists; each
 * subclass finds or creates that menu by its Name, so both end up under one heading. EnableRedraw
 * keeps a static flag that mirrors Rhino's viewport RedrawEnabled. It hatches the canvas red while
 * redraw is off, and it turns redraw back on whenever the editor closes or changes visibility, or
 * the canvas switches document. FrameCounter measures the time between top-level solution starts
 * and paints the rate in the canvas corner; its on/off state persists in Grasshopper settings.
 */
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Callaro.RhinoCore.GrasshopperPlugin;
using System;
using Rhino;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Adds a menu entry under a shared "Callaro" top-level menu once the editor canvas exists,
    /// waiting for canvas creation when the plugin loads first.
    /// </summary>
    public abstract class DelayedLoadMenuItem : GH_AssemblyPriority
    {
        /// <summary>
        /// Receives the shared top-level menu item and is only called after a canvas exists, so
        /// implementations can use Instances.ActiveCanvas directly.
        /// </summary>
        public abstract void OnLoaded(ToolStripMenuItem parent);

        /// <summary>
        /// Always returns Proceed so loading continues. If no canvas exists yet, the menu work
        /// waits for the CanvasCreated event.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            if (Instances.ActiveCanvas != null)
            {
                Load();
            }
            else
            {
                Instances.CanvasCreated += OnCanvasCreated;
            }
            return GH_LoadingInstruction.Proceed;
        }

        private void OnCanvasCreated(GH_Canvas canvas)
        {
            // Unsubscribing first means a later canvas creation cannot add a second copy of this
            // item's menu entries.
            Instances.CanvasCreated -= OnCanvasCreated;
            Load();
        }
        
        private void Load()
        {
            var mainMenu = Instances.DocumentEditor.MainMenuStrip;
            // Every subclass calls Load, so this search lets the second and later ones reuse the
            // menu the first created instead of adding another top-level menu.
            foreach (ToolStripMenuItem item in mainMenu.Items)
            {
                if (item.Name == "Callaro")
                {
                    OnLoaded(item);
                    return;
                }
            }
            // Name is set as well as the text because the lookup above matches on Name.
            var menuItem = new ToolStripMenuItem("Callaro") { Name = "Callaro" };
            mainMenu.Items.Add(menuItem);
            OnLoaded(menuItem);
        }
    }

    public class EnableRedraw : DelayedLoadMenuItem
    {
        private ToolStripMenuItem toggleRedrawButton;
        /// <summary>
        /// Static, so it is shared by every instance and readable from elsewhere; it is kept equal
        /// to Rhino's Views.RedrawEnabled by the handlers below.
        /// </summary>
        public static bool IsRedrawEnabled = true;

        public override void OnLoaded(ToolStripMenuItem parent)
        {
            toggleRedrawButton = parent.DropDown.Items.Add("Redraw Viewports (Beta)", Resources.Brush, OnRedrawToggled) as ToolStripMenuItem;
            toggleRedrawButton.ToolTipText = "Solves the definition without re-drawing the Rhino Viewports";
            toggleRedrawButton.Checked = IsRedrawEnabled;
            
            Instances.ActiveCanvas.DocumentChanged -= OnDocumentChanged; // removes any existing occurrences
            Instances.ActiveCanvas.DocumentChanged += OnDocumentChanged; // adds one handler to prevent duplication

            // VisibleChanged fires on both hide and show, and the handler re-enables redraw in
            // either case.
            Instances.DocumentEditor.FormClosed += OnGrasshopperClosed;
            Instances.DocumentEditor.VisibleChanged += OnGrasshopperClosed;

            // Running the document-change logic once at load forces redraw on and the flag true at
            // startup.
            ChangeActiveDocument(null, Instances.ActiveCanvas?.Document);
            // PrePaintWires draws the hatch before wires are painted, so wires stay visible on top
            // of it.
            Instances.ActiveCanvas.CanvasPrePaintWires += OnCanvasPaint;
        }
        private readonly System.Drawing.Drawing2D.HatchBrush fillBrush = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.DiagonalCross, System.Drawing.Color.FromArgb(100, System.Drawing.Color.Red), System.Drawing.Color.Transparent);

        private void OnCanvasPaint(GH_Canvas canvas)
        {
            if (!IsRedrawEnabled)
            {
                var area = canvas.Viewport.VisibleRegion;
                canvas.Graphics.FillRectangle(fillBrush, area);
            }
        }

        private void OnGrasshopperClosed(object sender, EventArgs e)
        {
            if (RhinoDoc.ActiveDoc == null || RhinoDoc.ActiveDoc.Views == null) return;
            // Ensure viewports are re-enabled next time Rhino launches or Grasshopper opens
            RhinoDoc.ActiveDoc.Views.RedrawEnabled = IsRedrawEnabled = true;
        }
        private void OnRedrawToggled(object sender, EventArgs e)
        {
            // One chained assignment flips the flag, applies it to Rhino's views and updates the
            // menu check mark, so all three stay equal.
            toggleRedrawButton.Checked = RhinoDoc.ActiveDoc.Views.RedrawEnabled = IsRedrawEnabled = !IsRedrawEnabled;
        }

        private void OnDocumentChanged(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e)
        {
            ChangeActiveDocument(e.OldDocument, e.NewDocument);
        }
        /// <summary>
        /// Both parameters are ignored: any tab switch simply resets redraw to enabled.
        /// </summary>
        private void ChangeActiveDocument(GH_Document oldDoc, GH_Document newDoc)
        { 
            if (RhinoDoc.ActiveDoc == null || RhinoDoc.ActiveDoc.Views == null) return;
            // Ensure viewports are re-enabled when opening a new canvas tab
            RhinoDoc.ActiveDoc.Views.RedrawEnabled = IsRedrawEnabled = true;
        }
    }

    public class FrameCounter : DelayedLoadMenuItem
    {
        private ToolStripMenuItem toggleFPSButton;
        /// <summary>
        /// The initial true is replaced in OnLoaded by the stored setting, whose default is false.
        /// </summary>
        public static bool IsFrameCounterEnabled = true;
        readonly System.Drawing.Font font = new System.Drawing.Font(Control.DefaultFont.FontFamily, Control.DefaultFont.SizeInPoints * 2f, System.Drawing.FontStyle.Bold);
        private double lastFps;
        private DateTime lastTick;

        public override void OnLoaded(ToolStripMenuItem parent)
        {
            // Reads the persisted state; on a first run it is false, so the counter starts hidden.
            IsFrameCounterEnabled = Instances.Settings.GetValue("IsFrameCounterEnabled", false);
            toggleFPSButton = parent.DropDown.Items.Add("Show FPS", Resources.fps, OnFPSToggled) as ToolStripMenuItem;
            toggleFPSButton.ToolTipText = "Show the update frequency in the corner of the canvas";
            toggleFPSButton.Checked = IsFrameCounterEnabled;

            Instances.ActiveCanvas.DocumentChanged -= OnDocumentChanged; // removes any existing occurrences
            Instances.ActiveCanvas.DocumentChanged += OnDocumentChanged; // adds one handler to prevent duplication
            ChangeActiveDocument(null, Instances.ActiveCanvas?.Document);
            Instances.ActiveCanvas.CanvasPostPaintOverlay += OnCanvasPaint;
        }

        private void OnCanvasPaint(GH_Canvas canvas)
        {
            if (IsFrameCounterEnabled)
            {
                // Saves the pan/zoom transform and resets it so the text lands at screen pixel
                // (5,5) at a fixed size, then restores it so later painting still uses canvas
                // coordinates.
                var matrix = canvas.Graphics.Transform;
                // Whole numbers above 1, two decimals otherwise: 24.6 shows "25" and 0.5 shows
                // "0.50".
                var text = lastFps > 1 ? lastFps.ToString("F0") : lastFps.ToString("F2");
                canvas.Graphics.ResetTransform();
                canvas.Graphics.DrawString(text, font, System.Drawing.Brushes.Black, 5, 5);
                canvas.Graphics.Transform = matrix;
            }
        }

        private void OnFPSToggled(object sender, EventArgs e)
        {
            toggleFPSButton.Checked = IsFrameCounterEnabled = !IsFrameCounterEnabled;
            Instances.Settings.SetValue("IsFrameCounterEnabled", IsFrameCounterEnabled);
        }

        private void OnDocumentChanged(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e)
        {
            ChangeActiveDocument(e.OldDocument, e.NewDocument);
        }

        /// <summary>
        /// Moves the SolutionStart subscription from the old document to the new one. Removing
        /// before adding keeps one handler even when the same document is passed twice.
        /// </summary>
        private void ChangeActiveDocument(GH_Document oldDoc, GH_Document newDoc)
        {
            if (oldDoc != null) oldDoc.SolutionStart -= OnSolutionStart;
            if (newDoc != null)
            {
                newDoc.SolutionStart -= OnSolutionStart;
                newDoc.SolutionStart += OnSolutionStart;
            }
        }

        private void OnSolutionStart(object sender, GH_SolutionEventArgs e)
        {
            // Only depth-1 (top-level) solutions count, so nested solutions do not shorten the
            // measured interval.
            if (e.Document.SolutionDepth != 1) return;

            // The rate is the time between two solution starts, not how long a solution takes:
            // 0.04 s between starts gives 25. Before the first tick lastTick is DateTime's
            // default, so the first reading is close to zero.
            lastFps = 1 / (DateTime.Now - lastTick).TotalSeconds;
            lastTick = DateTime.Now;
        }
    }
}
