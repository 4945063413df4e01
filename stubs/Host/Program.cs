// Stand-in for the Rhino application (the host's part only): loads the Callaro plug-ins as Rhino and
// Grasshopper do and runs a command line on standard input. A line names a command by its English name
// ("-Name" runs it scripted); the lines after it answer its prompts. Host commands give the jobs input:
//   Point x,y,z | Dot text x,y,z | Box x,y,z size | Move id dx,dy,dz | Hide id | Show id | Delete id
//   Layer name [on|off] | SetLayer id name | Select id|all | SelNone | List | New | Save path | Open path | Draw
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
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
        StandInHost.LoadPlugIn(Assembly.LoadFrom(Path.Combine(dir, "Callaro.RhinoCore.RhinoPlugin.dll")));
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

    static bool HostCommand(string[] w)
    {
        switch (w[0].ToLowerInvariant())
        {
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
                    Console.WriteLine($"{o.Id} {o.Geometry.GetType().Name} layer={Doc.Layers[o.Attributes.LayerIndex].Name}");
                return true;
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
