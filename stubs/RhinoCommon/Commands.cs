// Stand-in for Rhino's RhinoCommon (Rhino.Commands, Rhino.PlugIns): command and plug-in base classes,
// the command registry and the command-line runner ("-Name" runs a command in scripted mode).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.FileIO;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5, ExitRhino = 0x0FFFFFFF }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        internal static readonly List<Command> Registry = new List<Command>();
        static int depth;

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>True while a command is running.</summary>
        public static bool InCommand() => depth > 0;

        /// <summary>
        /// Runs one typed line: "[-]Name answer answer ...". The words after the name answer the
        /// command's prompts before the host's input is read.
        /// </summary>
        internal static Result RunLine(string line)
        {
            var words = Input.Prompts.Split(line);
            if (words.Count == 0 || words[0].Equals("Esc", StringComparison.OrdinalIgnoreCase)) return Result.Nothing;
            var name = words[0].TrimStart('_');
            var mode = name.StartsWith("-") ? RunMode.Scripted : RunMode.Interactive;
            name = name.TrimStart('-', '_');
            // Only the English name is matched, ignoring case. Rhino also accepts a command's
            // local name and any aliases the user has defined.
            var cmd = Registry.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (cmd == null)
            {
                RhinoApp.WriteLine($"Unknown command: {name}");
                return Result.UnknownCommand;
            }
            Input.Prompts.PushScript(words.Skip(1));
            depth++;
            try
            {
                return cmd.RunCommand(RhinoDoc.ActiveDoc, mode);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Command {cmd.EnglishName} failed: {ex}");
                return Result.Failure;
            }
            finally
            {
                depth--;
                Input.Prompts.PopScript();
            }
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2 }

    public abstract class PlugIn
    {
        internal static readonly List<PlugIn> Loaded = new List<PlugIn>();

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        /// <summary>The plug-in id: the Guid attribute of its assembly.</summary>
        public Guid Id => GetType().Assembly.GetCustomAttribute<GuidAttribute>() is GuidAttribute g ? new Guid(g.Value) : Guid.Empty;
        public string Version => GetType().Assembly.GetName().Version?.ToString();
        public PersistentSettings Settings => PersistentSettings.FromPlugInId(Id);
        /// <summary>
        /// This only clears the modified flag, and nothing is written. Rhino's SaveSettings writes
        /// the plug-in's settings to its settings file so that they last between sessions.
        /// </summary>
        public void SaveSettings() => Settings.modified = false;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;
        protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }
        protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }

        /// <summary>Loads a plug-in assembly as Rhino does: the plug-in, then its commands, then OnLoad.</summary>
        internal static PlugIn Load(Assembly assembly)
        {
            var type = assembly.GetTypes().FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            var plugin = type == null ? null : (PlugIn)Activator.CreateInstance(type);
            foreach (var t in assembly.GetTypes().Where(t => typeof(Commands.Command).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                Commands.Command.Registry.Add((Commands.Command)Activator.CreateInstance(t));
            if (plugin == null) return null;
            string message = null;
            // OnLoad runs as soon as the assembly is loaded, whatever LoadTime says. Rhino holds
            // back a WhenNeeded plug-in until one of its commands or its other code is first
            // needed.
            var code = plugin.OnLoad(ref message);
            if (code != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine($"{type.Name} failed to load: {message}");
                return null;
            }
            Loaded.Add(plugin);
            return plugin;
        }

        internal static void ShutdownAll()
        {
            foreach (var p in Loaded) p.OnShutdown();
            Loaded.Clear();
        }

        internal bool CallWrite(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            if (!ShouldCallWriteDocument(options)) return false;
            WriteDocument(doc, archive, options);
            return true;
        }

        internal void CallRead(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) => ReadDocument(doc, archive, options);
    }
}
