// Stand-in for the Rhino application (the host's part only): loads the Callaro plug-ins as Rhino and
// Grasshopper do and runs a command line on standard input; the plug-in's saved settings may be given as a JSON file. A line names a command by its English name
// ("-Name" runs it scripted); the lines after it answer its prompts. Host commands give the jobs input:
//   Point x,y,z | Dot text x,y,z | Box x,y,z size | Move id dx,dy,dz | Hide id | Show id | Delete id
//   Layer name [on|off] | SetLayer id name | Select id|all | SelNone | List | New | Save path | Open path | Draw
//   Windows (prints the open panel and windows, controls numbered) | Click N | Click menu item text   (see Views.cs)
// and, with a display (xvfb-run), Grasshopper's editor with the two .gha plug-ins loaded:
//   GhAdd name | GhConnect from output to input | GhSet object input value... | GhSlider object value | GhToggle object on|off
//   GhPick object index | GhSolve | GhPrint object | GhMenu item | GhSave path | GhOpen path   (objects by the number GhAdd prints)
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_IO.Serialization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

static class Program
{
    static int Main(string[] args)
    {
        StandInHost.Start();
        StandInHost.NewDocument();
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        var plugin = Assembly.LoadFrom(Path.Combine(dir, "Callaro.RhinoCore.RhinoPlugin.dll"));
        // Rhino keeps each plug-in's settings between runs: here they come from a JSON object given as the first argument.
        if (args.Length > 0)
        {
            var settings = PersistentSettings.FromPlugInId(new Guid(plugin.GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>().Value));
            foreach (var setting in Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(args[0])).Properties())
            {
                if (setting.Value.Type == Newtonsoft.Json.Linq.JTokenType.Boolean) settings.SetBool(setting.Name, (bool)setting.Value);
                else if (setting.Value.Type == Newtonsoft.Json.Linq.JTokenType.String) settings.SetString(setting.Name, (string)setting.Value);
                else settings.SetDouble(setting.Name, (double)setting.Value);
            }
        }
        StandInHost.LoadPlugIn(plugin);
        if (Environment.GetEnvironmentVariable("DISPLAY") != null)
        {
            new GH_DocumentEditor().Show();
            // Grasshopper loads .gha files from its own library folders; here only these two named
            // files are loaded, and only from the folder this program runs from.
            foreach (var gha in new[] { "Callaro.RhinoCore.GrasshopperPlugin.gha", "Callaro.GrasshopperUtils.gha" })
                Instances.ComponentServer.LoadAssembly(Assembly.LoadFrom(Path.Combine(dir, gha)));
            Instances.ActiveCanvas.Document = new GH_Document();
        }
        else Console.WriteLine("No display: Grasshopper is not loaded (run under xvfb-run).");
        new Thread(() =>
        {
            string typed;
            while ((typed = Console.ReadLine()) != null) StandInHost.TypeLine(typed);
            StandInHost.EndInput();
        }) { IsBackground = true }.Start();

        string line;
        while ((line = StandInHost.ReadCommandLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            try
            {
                if (!HostCommand(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))
                    Console.WriteLine($"{line.Split(' ')[0]}: {StandInHost.RunCommand(line)}");
            }
            catch (Exception e) { Console.WriteLine($"{line}: {e.Message}"); }
        }
        StandInHost.Shutdown();
        return 0;
    }

    static RhinoDoc Doc => RhinoDoc.ActiveDoc;

    static Point3d P(string s)
    {
        var v = s.Split(',').Select(double.Parse).ToArray();
        return new Point3d(v[0], v[1], v[2]);
    }

    static void Added(Guid id) => Console.WriteLine($"Added {id}");

    static GH_Document Definition => Instances.ActiveCanvas.Document;
    static IGH_DocumentObject Gh(string number) => Definition.Objects[int.Parse(number)];
    static IGH_Param Param(string number, bool input, string index)
    {
        var obj = Gh(number);
        if (obj is IGH_Param param) return param;
        var parameters = input ? ((IGH_Component)obj).Params.Input : ((IGH_Component)obj).Params.Output;
        return parameters[int.Parse(index)];
    }

    static bool HostCommand(string[] w)
    {
        switch (w[0].ToLowerInvariant())
        {
            case "ghadd":
                var added = Instances.ComponentServer.EmitObject(string.Join(" ", w.Skip(1)));
                Definition.AddObject(added, false);
                Console.WriteLine($"#{Definition.Objects.IndexOf(added)} {added.Name}");
                return true;
            case "ghconnect": Param(w[3], true, w[4]).AddSource(Param(w[1], false, w[2])); return true;
            case "ghset": ((IGH_PersistentParam)Param(w[1], true, w[2])).SetPersistentData(w.Skip(3).Select(v => double.TryParse(v, out var n) ? (object)n : v).ToArray()); Gh(w[1]).ExpireSolution(false); return true;
            case "ghslider": ((GH_NumberSlider)Gh(w[1])).SetSliderValue(decimal.Parse(w[2])); return true;
            case "ghtoggle": ((GH_BooleanToggle)Gh(w[1])).Value = w[2] == "on"; Gh(w[1]).ExpireSolution(false); return true;
            case "ghpick":
                var list = (GH_ValueList)Gh(w[1]);
                for (int i = 0; i < list.ListItems.Count; i++) list.ListItems[i].Selected = i == int.Parse(w[2]);
                list.ExpireSolution(false);
                return true;
            case "ghsolve": Definition.NewSolution(true); return true;
            case "ghprint":
                var outputs = Gh(w[1]) is IGH_Component component ? component.Params.Output : new System.Collections.Generic.List<IGH_Param> { (IGH_Param)Gh(w[1]) };
                foreach (var output in outputs)
                    foreach (var path in output.VolatileData.Paths)
                        Console.WriteLine($"{output.NickName} {path}: {string.Join(" | ", output.VolatileData.get_Branch(path).Cast<object>())}");
                foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
                    if (Gh(w[1]) is GH_ActiveObject active) foreach (var m in active.RuntimeMessages(level)) Console.WriteLine($"{level}: {m}");
                return true;
            case "ghmenu":
                var name = string.Join(" ", w.Skip(1));
                var items = Instances.DocumentEditor.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>());
                var item = items.First(m => m.Text.StartsWith(name, StringComparison.OrdinalIgnoreCase));
                item.PerformClick();
                Console.WriteLine($"{item.Text}: {(item.Checked ? "on" : "off")}");
                return true;
            case "ghsave":
                var archive = new GH_Archive();
                archive.AppendObject(Definition, "Definition");
                archive.WriteToFile(w[1]);
                return true;
            case "ghopen":
                var opened = new GH_Archive();
                opened.ReadFromFile(w[1]);
                var definition = new GH_Document();
                opened.ExtractObject(definition, "Definition");
                Instances.ActiveCanvas.Document = definition;
                return true;
            case "point": Added(Doc.Objects.Add(new Rhino.Geometry.Point(P(w[1])), null)); return true;
            case "dot": Added(Doc.Objects.AddTextDot(w[1], P(w[2]), null)); return true;
            case "box":
                var c = P(w[1]); var h = double.Parse(w[2]) / 2;
                var box = new BoundingBox(new Point3d(c.X - h, c.Y - h, c.Z - h), new Point3d(c.X + h, c.Y + h, c.Z + h));
                var mesh = new Mesh();
                foreach (var face in Mesh.CreateFromBrep(Brep.CreateFromBox(box), null)) mesh.Append(face);
                Added(Doc.Objects.Add(mesh, null));
                return true;
            case "move": Doc.Objects.Transform(Guid.Parse(w[1]), Transform.Translation((Vector3d)P(w[2])), true); return true;
            case "hide": Doc.Objects.Hide(Doc.Objects.Find(Guid.Parse(w[1])), true); return true;
            case "show": Doc.Objects.Show(Doc.Objects.Find(Guid.Parse(w[1])), true); return true;
            case "delete": Doc.Objects.Delete(Guid.Parse(w[1]), true); return true;
            case "layer":
                var layer = Doc.Layers.FindName(w[1]);
                if (layer == null) Console.WriteLine($"Layer {Doc.Layers.Add(new Layer { Name = w[1] })}");
                else { layer.IsVisible = w.Length < 3 || w[2] != "off"; Doc.Layers.Modify(layer, layer.Index, true); }
                return true;
            case "setlayer":
                var obj = Doc.Objects.Find(Guid.Parse(w[1]));
                var attributes = obj.Attributes.Duplicate();
                attributes.LayerIndex = Doc.Layers.FindName(w[2]).Index;
                Doc.Objects.ModifyAttributes(obj, attributes, true);
                return true;
            case "select":
                if (w[1] == "all") Doc.Objects.Select(Doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).Select(o => o.Id));
                else Doc.Objects.Select(Guid.Parse(w[1]));
                return true;
            case "selnone": Doc.Objects.UnselectAll(); return true;
            case "list":
                foreach (var o in Doc.Objects.GetObjectList(new ObjectEnumeratorSettings()))
                {
                    var bounds = o.Geometry.GetBoundingBox(true);
                    Console.WriteLine($"{o.Id} {o.Geometry.GetType().Name} layer={Doc.Layers[o.Attributes.LayerIndex].Name} centre={bounds.Min + (bounds.Max - bounds.Min) * 0.5}");
                }
                return true;
            case "windows": Views.Print(); return true;
            case "click": Views.Click(string.Join(" ", w.Skip(1))); return true;
            case "new": StandInHost.NewDocument(); return true;
            case "save": StandInHost.SaveDocument(w[1]); return true;
            case "open": StandInHost.OpenDocument(w[1]); return true;
            case "draw":
                Doc.Views.Redraw();
                foreach (var d in StandInHost.LastFrame) Console.WriteLine(d);
                return true;
        }
        return false;
    }
}
