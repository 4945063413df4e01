// Stand-in for Rhino's RhinoCommon (Rhino.UI): panel registration; opening a panel creates its
// control once and raises Show.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum PanelType { PerDoc = 0, System = 1 }

    public class ShowPanelEventArgs : EventArgs
    {
        internal ShowPanelEventArgs(Guid panelId, bool show) { PanelId = panelId; Show = show; }
        public Guid PanelId { get; }
        public bool Show { get; }
    }

    public static class EtoExtensions
    {
        /// <summary>The same pixels as an Eto bitmap (through a PNG stream).</summary>
        public static Eto.Drawing.Bitmap ToEto(this Bitmap bitmap)
        {
            if (bitmap == null) return null;
            using (var ms = new System.IO.MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                return new Eto.Drawing.Bitmap(ms);
            }
        }
    }

    public static class Panels
    {
        internal class Entry { public string Caption; public object Control; public bool Visible; }
        internal static readonly Dictionary<Type, Entry> Registered = new Dictionary<Type, Entry>();

        public static event EventHandler<ShowPanelEventArgs> Show;

        static Guid PanelId(Type t) => t.GetCustomAttribute<GuidAttribute>() is GuidAttribute g ? new Guid(g.Value) : t.GUID;

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon, PanelType panelType1)
        {
            if (!Registered.ContainsKey(panelType)) Registered[panelType] = new Entry { Caption = caption };
        }

        public static void OpenPanel(Type panelType)
        {
            if (!Registered.TryGetValue(panelType, out var e))
            {
                RhinoApp.WriteLine($"Panel {panelType.Name} is not registered.");
                return;
            }
            // Rhino opens panels on its one UI thread; callers here may come from two threads at once.
            lock (e)
            {
                e.Control ??= Activator.CreateInstance(panelType);
                if (e.Visible) return;
                e.Visible = true;
            }
            RhinoApp.Fire(Show, null, new ShowPanelEventArgs(PanelId(panelType), true));
        }

        /// <summary>
        /// isSelectedTab is ignored here, so a panel counts as visible from its first opening on;
        /// in Rhino, passing true also requires the panel to be the selected tab of its container.
        /// </summary>
        public static bool IsPanelVisible(Type panelType, bool isSelectedTab) => Registered.TryGetValue(panelType, out var e) && e.Visible;
    }
}
