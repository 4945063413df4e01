// Stands in for Grasshopper's application-wide state (Grasshopper.Instances): the editor and its active canvas,
// the document, component and settings servers, and canvas redraws.
using System;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;

namespace Grasshopper
{
    public static class Instances
    {
        private static GH_ComponentServer s_componentServer;

        public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

        /// <summary>Raised when an editor (and so its canvas) is created.</summary>
        public static event CanvasCreatedEventHandler CanvasCreated;

        /// <summary>The canvas of the editor; null until a GH_DocumentEditor is created.</summary>
        public static GH_Canvas ActiveCanvas { get; internal set; }
        public static GH_DocumentEditor DocumentEditor { get; internal set; }
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
        public static GH_SettingsServer Settings { get; } = new GH_SettingsServer("grasshopper_kernel");
        public static GH_ComponentServer ComponentServer => s_componentServer ?? (s_componentServer = new GH_ComponentServer());

        internal static void OnCanvasCreated(GH_Canvas canvas) => CanvasCreated?.Invoke(canvas);

        public static void RedrawCanvas()
        {
            var canvas = ActiveCanvas;
            if (canvas == null || canvas.IsDisposed) return;
            if (canvas.InvokeRequired) canvas.BeginInvoke(new Action(canvas.Invalidate));
            else canvas.Invalidate();
        }

        /// <summary>Runs the action on the editor's thread once there is an editor (it solves there, as Grasshopper does),
        /// else on Rhino's UI thread (at its next pump), or right away when there is none.</summary>
        internal static void Dispatch(Action action)
        {
            if (DocumentEditor != null && DocumentEditor.IsHandleCreated && !DocumentEditor.IsDisposed) DocumentEditor.BeginInvoke(action);
            else RhinoApp.InvokeOnUiThread(action);
        }
    }
}
