// Stand-in for the Rhino application (the host's part only): the screen and mouse of its user. The plug-in's
// windows live on the headless Eto platform; `Windows` prints the open panel and the shown windows (visible
// controls numbered, indented by nesting; a QR code as the text a phone's camera reads), `Click` does to a
// control what the mouse does.
using System;
using System.Collections.Generic;
using System.Linq;
using Callaro.RhinoCore.RhinoPlugin.UI;
using Eto.Drawing;
using Eto.Forms;
using Eto.Headless;
using Rhino.Runtime;
using Rhino.UI;

static class Views
{
    static readonly List<object> numbered = new List<object>();   // what the last Windows numbered, from 1
    static ContextMenu menu;   // the menu a click opened, open until the next click
    static Control opener;

    public static void Print()
    {
        lock (HeadlessPlatform.UiLock)
        {
            numbered.Clear();
            if (Panels.IsPanelVisible(typeof(MainView), true)) { Console.WriteLine("Panel Callaro"); Print((Control)StandInHost.GetPanel(typeof(MainView)), 1); }
            Window[] windows;
            lock (HeadlessPlatform.Windows) windows = HeadlessPlatform.Windows.Where(w => w.Visible).ToArray();
            foreach (var window in windows) { Console.WriteLine($"Window {window.Title}"); Print(window.Content, 1); }
        }
    }

    static void Print(Control control, int depth)
    {
        if (control == null || !control.Visible) return;
        var indent = new string(' ', 2 * depth);
        var text = Describe(control);
        if (text != null) Console.WriteLine($"{indent}{Number(control)} {text}");
        if (control is GridView grid)
            foreach (var row in grid.DataStore ?? new object[0])
                Console.WriteLine($"{indent}    {string.Join(" ", grid.Columns.Select(c => (c.DataCell as TextBoxCell)?.Binding?.GetValue(row)))}");
        if (control == opener && menu != null)
            foreach (var item in menu.Items)
                Console.WriteLine($"{indent}  {Number(item)} {(item is CheckMenuItem check ? (check.Checked ? "[x] " : "[ ] ") : "")}{item.Text}");
        var children = (control as Container)?.Controls.Where(c => c.Visible).ToList() ?? new List<Control>();
        foreach (var child in children) Print(child, depth + (children.Count > 1 ? 1 : 0));
    }

    static int Number(object item) { numbered.Add(item); return numbered.Count; }

    static string Describe(Control control)
    {
        switch (control)
        {
            case Label label: return $"Label: {label.Text}";
            case Button button: return $"Button: {(string.IsNullOrEmpty(button.Text) ? button.ToolTip : button.Text)}";
            case DropDown dropDown: return $"DropDown: {dropDown.SelectedValue}";
            case ImageView view when view.Image != null:
                var code = view.Image is Bitmap bitmap ? new ZXing.Eto.Forms.BarcodeReader().Decode(bitmap)?.Text : null;
                return code != null ? $"QR code: {code}" : $"Image: {view.Image.Width}x{view.Image.Height}";
            case GridView _: return "Grid:";
            case Spinner _: return "Spinner";
        }
        return null;
    }

    /// <summary>Click N: presses button N, checks or unchecks menu item N, or presses the mouse on control N; Click text: the open menu's item.</summary>
    public static void Click(string what)
    {
        var target = int.TryParse(what, out var n) ? (n > 0 && n <= numbered.Count ? numbered[n - 1] : throw new ArgumentException($"no control {n}: Windows numbers them"))
            : menu?.Items.FirstOrDefault(i => i.Text == what) ?? throw new ArgumentException($"no open menu has {what}");
        var shown = HeadlessPlatform.LastMenu;
        menu = null;
        if (target is CheckMenuItem item) item.Checked = !item.Checked;
        else if (target is Button button) button.PerformClick();
        else if (target is Control control)
        {
            HeadlessPlatform.MouseDown(control);
            if (HeadlessPlatform.LastMenu != shown) (menu, opener) = (HeadlessPlatform.LastMenu, control);
        }
    }
}
