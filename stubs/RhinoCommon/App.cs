// Stand-in for Rhino's RhinoCommon (Rhino.RhinoApp, Rhino.PersistentSettings): the command line goes to
// the console, work for the UI thread is queued and run by the host's loop (or at once on that thread),
// settings are kept in memory per plug-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Rhino
{
    public static class RhinoApp
    {
        static readonly ConcurrentQueue<(Delegate Method, object[] Args)> uiQueue = new ConcurrentQueue<(Delegate, object[])>();
        internal static Thread UiThread;
        static string lastPromptShape;

        /// <summary>Rhino supplies the Eto platform: the headless one is set up with the application.</summary>
        static RhinoApp() => Eto.Headless.HeadlessPlatform.Init();
        internal static void EnsureStarted() { }

        public static Version Version { get; } = new Version(8, 0, 0, 0);

        /// <summary>Raised when the user presses Escape (the host raises it for a typed "Esc").</summary>
        public static event EventHandler EscapeKeyPressed;
        internal static void RaiseEscape() => Fire(EscapeKeyPressed, null, EventArgs.Empty);

        /// <summary>Calls each handler; a handler that throws is reported on the command line, as Rhino does, and the others still run.</summary>
        internal static void Fire<T>(EventHandler<T> handler, object sender, T args)
        {
            if (handler == null) return;
            foreach (EventHandler<T> h in handler.GetInvocationList())
            {
                try { h(sender, args); }
                catch (Exception ex) { Console.WriteLine($"Exception in {h.Method.DeclaringType?.Name}.{h.Method.Name}: {ex}"); }
            }
        }

        static void Fire(EventHandler handler, object sender, EventArgs args) => Fire<EventArgs>(handler == null ? null : new EventHandler<EventArgs>(handler), sender, args);

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>The prompt is shown once per wording (numbers such as timers do not re-print it).</summary>
        public static void SetCommandPrompt(string prompt)
        {
            CommandPrompt = prompt;
            var shape = Regex.Replace(prompt ?? "", @"[0-9.,]+", "#");
            if (shape == lastPromptShape) return;
            lastPromptShape = shape;
            Console.WriteLine(prompt);
        }

        internal static string CommandPrompt { get; private set; }

        /// <summary>Runs the call now when on the UI thread, otherwise queues it for the UI thread's next pump.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (UiThread == null || Thread.CurrentThread == UiThread) method.DynamicInvoke(args);
            else uiQueue.Enqueue((method, args));
        }

        /// <summary>Lets queued UI work run (what a message pump would do), then yields briefly.</summary>
        public static void Wait()
        {
            Pump();
            if (Input.Prompts.TakeEscape()) RaiseEscape();
            Thread.Sleep(5);
        }

        internal static int Pump()
        {
            if (UiThread != null && Thread.CurrentThread != UiThread) return 0;
            int n = 0;
            while (uiQueue.TryDequeue(out var item))
            {
                n++;
                try { item.Method.DynamicInvoke(item.Args); }
                catch (Exception ex) { Console.WriteLine($"UI thread call failed: {ex.InnerException ?? ex}"); }
            }
            return n;
        }

        /// <summary>Runs a command line as typed: the first word is the command, the rest answer its prompts.</summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo) Console.WriteLine(script);
            return Commands.Command.RunLine(script) != Commands.Result.UnknownCommand;
        }
    }

    /// <summary>Named values of a plug-in; each plug-in id has one store for the life of the process.</summary>
    public partial class PersistentSettings
    {
        static readonly Dictionary<Guid, PersistentSettings> stores = new Dictionary<Guid, PersistentSettings>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly Dictionary<string, object> defaults = new Dictionary<string, object>();
        readonly HashSet<string> hidden = new HashSet<string>();
        internal bool modified;

        public static PersistentSettings FromPlugInId(Guid pluginId)
        {
            lock (stores)
            {
                if (!stores.TryGetValue(pluginId, out var s)) stores[pluginId] = s = new PersistentSettings();
                return s;
            }
        }

        public ICollection<string> Keys => values.Keys.Union(defaults.Keys).ToList();

        void Set(string key, object value) { values[key] = value; modified = true; }
        bool TryGet<T>(string key, out T value)
        {
            if ((values.TryGetValue(key, out var v) || defaults.TryGetValue(key, out v)) && v is T t) { value = t; return true; }
            value = default;
            return false;
        }

        T Get<T>(string key) => TryGet<T>(key, out var v) ? v : throw new KeyNotFoundException(key);

        public void SetString(string key, string value) => Set(key, value);
        public void SetBool(string key, bool value) => Set(key, value);
        public void SetDouble(string key, double value) => Set(key, value);
        public void SetRectangle(string key, Rectangle value) => Set(key, value);
        public void SetDefault(string key, string value) => defaults[key] = value;
        public void SetDefault(string key, bool value) => defaults[key] = value;
        public void SetDefault(string key, double value) => defaults[key] = value;

        public string GetString(string key) => Get<string>(key);
        public bool GetBool(string key) => Get<bool>(key);
        public double GetDouble(string key) => Get<double>(key);
        public bool TryGetString(string key, out string value) => TryGet(key, out value);
        public bool TryGetBool(string key, out bool value) => TryGet(key, out value);
        public bool TryGetRectangle(string key, out Rectangle value) => TryGet(key, out value);

        public void HideSettingFromUserInterface(string key) => hidden.Add(key);

        /// <summary>True when values were set since the last save.</summary>
        public bool ContainsModifiedValues(PersistentSettings allUserSettings) => modified || (allUserSettings != null && allUserSettings != this && allUserSettings.modified);
    }
}
