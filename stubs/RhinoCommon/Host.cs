// Stand-in for Rhino's RhinoCommon: what the Rhino application itself does for a plug-in (documents,
// plug-in and command loading, the command line, the UI thread), as entry points for the host program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.PlugIns;

namespace Rhino.Runtime
{
    public static class StandInHost
    {
        /// <summary>Makes the calling thread the UI thread: work queued by InvokeOnUiThread runs when it pumps.</summary>
        public static void Start() => RhinoApp.UiThread = System.Threading.Thread.CurrentThread;

        /// <summary>Closes the active document (if any) and makes a new empty one the active document.</summary>
        public static RhinoDoc NewDocument(UnitSystem units = UnitSystem.Millimeters)
        {
            CloseActive();
            var doc = new RhinoDoc { loading = true };
            doc.ModelUnitSystem = units;
            doc.loading = false;
            RhinoDoc.ActiveDoc = doc;
            RhinoDoc.RaiseNew(doc);
            RhinoDoc.RaiseActiveChanged(doc);
            return doc;
        }

        /// <summary>Opens a document saved by <see cref="SaveDocument"/> as the active document; plug-ins read their data.</summary>
        public static RhinoDoc OpenDocument(string path)
        {
            CloseActive();
            var doc = new RhinoDoc { Name = System.IO.Path.GetFileName(path), Path = System.IO.Path.GetFullPath(path) };
            RhinoDoc.ActiveDoc = doc;
            RhinoDoc.RaiseOpen(true, doc, path);
            using (var s = File.OpenRead(path)) DocFile.Read(s, doc, true);
            doc.OnRenderContent(new RhinoDoc.RenderContentTableEventArgs(doc, RhinoDoc.RenderContentTableEventType.Loaded));
            RhinoDoc.RaiseOpen(false, doc, path);
            RhinoDoc.RaiseActiveChanged(doc);
            return doc;
        }

        /// <summary>Writes the active document (with plug-in data) in the stand-in's file format.</summary>
        public static void SaveDocument(string path)
        {
            var doc = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("No active document");
            using (var s = File.Create(path)) DocFile.Write(s, doc);
            doc.Name = System.IO.Path.GetFileName(path);
            doc.Path = System.IO.Path.GetFullPath(path);
        }

        static void CloseActive()
        {
            if (RhinoDoc.ActiveDoc != null) RhinoDoc.RaiseClose(RhinoDoc.ActiveDoc);
            RhinoDoc.ActiveDoc = null;
        }

        /// <summary>Loads a plug-in assembly: creates its PlugIn, registers its commands, calls OnLoad. Null when it has no PlugIn or fails to load.</summary>
        public static PlugIn LoadPlugIn(Assembly assembly) => PlugIn.Load(assembly);

        /// <summary>Calls OnShutdown of the loaded plug-ins and closes the document.</summary>
        public static void Shutdown()
        {
            PlugIn.ShutdownAll();
            CloseActive();
        }

        public static IEnumerable<string> CommandNames => Command.Registry.Select(c => c.EnglishName);

        /// <summary>Runs a command line ("Name", "-Name" for scripted mode, optional answers after it).</summary>
        public static Result RunCommand(string line) => Command.RunLine(line);

        /// <summary>
        /// Hands one typed line to Rhino (any thread): it answers the next prompt or becomes the next
        /// command line. "Esc" cancels a prompt; while a command waits in RhinoApp.Wait it is taken as
        /// the Escape key (RhinoApp.EscapeKeyPressed); as a command line it does nothing.
        /// </summary>
        public static void TypeLine(string line) => Prompts.Add(line);

        /// <summary>No more typed lines: later prompts are cancelled, ReadCommandLine returns null.</summary>
        public static void EndInput() => Prompts.End();

        /// <summary>Next typed command line (running queued UI work while waiting); null when input has ended.</summary>
        public static string ReadCommandLine() => Prompts.Take();

        /// <summary>Runs the work queued for the UI thread; returns how many calls ran.</summary>
        public static int PumpUiThread() => RhinoApp.Pump();

        /// <summary>The draw calls the display conduits made in the last redraw, one line each.</summary>
        public static IReadOnlyList<string> LastFrame => Display.DisplayConduit.LastFrame;
        public static int RedrawCount => Display.DisplayConduit.RedrawCount;

        /// <summary>Descriptions of the undo records begun on a document, in order.</summary>
        public static IReadOnlyList<string> UndoRecords(RhinoDoc doc) => doc.undoRecords;

        /// <summary>The control of an opened panel (null when the panel was never opened).</summary>
        public static object GetPanel(Type panelType) => UI.Panels.Registered.TryGetValue(panelType, out var e) ? e.Control : null;
    }
}
