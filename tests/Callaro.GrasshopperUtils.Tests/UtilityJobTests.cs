/*
 * Exercises each utility component on an in-memory GH_Document and provides the helpers that the
 * other class in the same collection imports. Add puts an object into a document, and Input
 * creates a persistent parameter holding the given values and wires it as a source. Out reads a
 * parameter's volatile items as plain values, WaitFor polls for up to 5 s, and Reopen sends a
 * document through a binary archive and back. Canvas and MenuSpy drive and watch the editor's UI:
 * Canvas sends left clicks and paints to a bitmap, and MenuSpy captures the drop-down a component
 * opens.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Callaro.GrasshopperUtils;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

namespace Callaro.GrasshopperUtils.Tests
{
    /// <summary>One test per Grasshopper utilities job, each on a stand-in GH_Document.</summary>
    [Collection("utilities")]
    public class UtilityJobTests
    {
        /// <summary>
        /// Reaches GH_Canvas's protected mouse and paint handlers. Down and Up send a single left
        /// click at a point truncated to whole pixels, and Paint renders the canvas into a new 300
        /// by 200 bitmap that the caller must dispose.
        /// </summary>
        internal class Canvas : GH_Canvas
        {
            public void Down(PointF p) => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, (int)p.X, (int)p.Y, 0));
            public void Up(PointF p) => OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, (int)p.X, (int)p.Y, 0));
            public Bitmap Paint()
            {
                var bitmap = new Bitmap(300, 200);
                using (var g = Graphics.FromImage(bitmap)) OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, 300, 200)));
                return bitmap;
            }
        }

        /// <summary>Catches the drop-down a component shows when it is drawn.</summary>
        class MenuSpy : ToolStripProfessionalRenderer
        {
            public ToolStrip Strip;
            /// <summary>
            /// Records the last ToolStrip whose background was rendered. Once this renderer is set
            /// as ToolStripManager.Renderer, any drop-down drawn afterwards is caught here.
            /// </summary>
            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) { Strip = e.ToolStrip; base.OnRenderToolStripBackground(e); }
        }

        internal static T Add<T>(GH_Document doc, T obj) where T : IGH_DocumentObject
        {
            doc.AddObject(obj, false);
            return obj;
        }

        /// <summary>
        /// Creates a new T, adds it to doc, sets all the values as its persistent data and makes it
        /// a source of target. The parameter is returned so a test can change the values later.
        /// </summary>
        internal static T Input<T>(GH_Document doc, IGH_Param target, params object[] values) where T : IGH_PersistentParam, new()
        {
            var p = Add(doc, new T());
            p.SetPersistentData(values);
            target.AddSource(p);
            return p;
        }

        /// <summary>
        /// Flattens every branch and reads each goo's Value property by reflection. Null items stay
        /// null so positions match the inputs; for example, a point with nothing in range gives
        /// null.
        /// </summary>
        internal static object[] Out(IGH_Param p)
            => p.VolatileData.AllData(false).Select(g => g == null ? null : g.GetType().GetProperty("Value").GetValue(g)).ToArray();

        /// <summary>
        /// Polls every 10 ms for up to 5 s, then asserts the condition once more. A condition that
        /// turns true at the last moment still passes, and a timeout fails the assertion instead of
        /// throwing.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < 5000) Thread.Sleep(10);
            Assert.True(condition());
        }

        internal static GH_Document Reopen(GH_Document doc)
        {
            // Registers the assembly holding the components with the component server before
            // reading, so the archive's objects from that assembly can be created again during
            // extraction.
            Instances.ComponentServer.LoadAssembly(typeof(StateGateComponent).Assembly);
            var archive = new GH_Archive();
            archive.AppendObject(doc, "Definition");
            var bytes = archive.Serialize_Binary();
            var read = new GH_Archive();
            Assert.True(read.Deserialize_Binary(bytes));
            var copy = new GH_Document();
            Assert.True(read.ExtractObject(copy, "Definition"));
            return copy;
        }

        [Fact]
        public void CounterCountsSolutionsAndResets()
        {
            var doc = new GH_Document();
            var counter = Add(doc, new CounterComponent());
            var reset = Input<Param_Boolean>(doc, counter.Params.Input[1], false);
            // The counter is solved three times in a row and its single output read after each
            // solve. The outputs 0, 1, 2 show that the first solution gives 0 and each later one
            // gives one more.
            var counts = new[] { 0, 0, 0 }.Select(_ => { counter.ExpireSolution(true); return (int)Out(counter.Params.Output[0]).Single(); }).ToArray();
            Assert.Equal(new[] { 0, 1, 2 }, counts);

            // A true reset must solve to 0. After reset goes false and the document solves, one
            // more expiry must give 1, and the component's message must show the same count as
            // text.
            reset.SetPersistentData(true);
            doc.NewSolution(false);
            Assert.Equal(0, Out(counter.Params.Output[0]).Single());
            reset.SetPersistentData(false);
            doc.NewSolution(false);
            counter.ExpireSolution(true);
            Assert.Equal(1, Out(counter.Params.Output[0]).Single());
            Assert.Equal("1", counter.Message);
        }

        [Fact]
        public void GlobalValueGoesFromSetterToGetter()
        {
            var doc = new GH_Document();
            var setter = Add(doc, new SetGlobalVariableComponent());
            setter.Params.Input[0].NickName = "job2";
            var source = Input<Param_Integer>(doc, setter.Params.Input[0], 5);
            var getter = Add(doc, new GetGlobalVariableComponent());
            getter.Params.Output[0].NickName = "job2";
            var user = Add(doc, new Param_GenericObject());
            user.AddSource(getter.Params.Output[0]);
            doc.NewSolution(false);
            Assert.Equal(new object[] { 5 }, Out(user));

            // Dynamic Update off: a new value waits until the component attached to the getter solves.
            source.SetPersistentData(7);
            doc.NewSolution(false);
            Assert.Equal(new object[] { 5 }, Out(user));
            user.ExpireSolution(true);
            Assert.Equal(new object[] { 7 }, Out(user));

            // Dynamic Update on: the getter follows at once.
            getter.IsDynamicUpdate = true;
            source.SetPersistentData(9);
            doc.NewSolution(false);
            // The value is polled rather than asserted at once, because with dynamic update the
            // getter's refresh can come after NewSolution returns.
            WaitFor(() => Out(user).SequenceEqual(new object[] { 9 }));

            // A setter of the same name downstream of the getter is a loop.
            var loop = Add(doc, new SetGlobalVariableComponent());
            loop.Params.Input[0].NickName = "job2";
            loop.Params.Input[0].AddSource(getter.Params.Output[0]);
            doc.NewSolution(false);
            // The loop warning is expected on the getter, not on the new setter.
            Assert.Contains("Recursive loop detected, please turn off dynamic updating.", getter.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void StateGateOpensLinkedComponentsAndKeepsLinksThroughSaving()
        {
            var doc = new GH_Document();
            var gate = Add(doc, new StateGateComponent());
            var states = Input<Param_String>(doc, gate.Params.Input[0], "True");
            var a = Add(doc, new CounterComponent());
            var b = Add(doc, new CounterComponent());
            gate.AddLink(gate.Params.Output[0], a);
            gate.AddLink(gate.Params.Output[1], b);
            // Counter a starts locked and b unlocked. With "True", the gate must open a through
            // output 0 and close b through output 1, reversing both.
            a.Locked = true;
            doc.NewSolution(false);
            WaitFor(() => !a.Locked && b.Locked);

            var copy = Reopen(doc);
            var gate2 = copy.Objects.OfType<StateGateComponent>().Single();
            var counters = copy.Objects.OfType<CounterComponent>().ToArray();
            // The reopened counters keep their instance GUIDs and original order, which is what
            // lets the gate's links find them after loading.
            Assert.Equal(new[] { a.InstanceGuid, b.InstanceGuid }, counters.Select(c => c.InstanceGuid));
            ((Param_String)copy.FindObject(states.InstanceGuid, true)).SetPersistentData("False");
            // With the reopened string source set to "False", both counters flip: a's copy locks
            // and b's copy opens, which shows the links survived the archive.
            copy.NewSolution(false);
            WaitFor(() => counters[0].Locked && !counters[1].Locked);
        }

        [Fact]
        public void CloudClosestPointFindsNearestWithinRange()
        {
            var doc = new GH_Document();
            var ccp = Add(doc, new CloudClosestPoint());
            // The range is 2. Point (1,0,0) is 1 from cloud point 0, and (9,0,1) is √2 from point
            // 1 at (10,0,0). Point (50,0,0) is 38 from its nearest cloud point, so it is out of
            // range and gives null in all three outputs.
            Input<Param_Point>(doc, ccp.Params.Input[0], new Point3d(1, 0, 0), new Point3d(9, 0, 1), new Point3d(50, 0, 0));
            Input<Param_Geometry>(doc, ccp.Params.Input[1], new PointCloud(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(12, 0, 0) }));
            Input<Param_Number>(doc, ccp.Params.Input[2], 2.0);
            doc.NewSolution(false);
            Assert.Equal(new object[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), null }, Out(ccp.Params.Output[0]));
            Assert.Equal(new object[] { 0, 1, null }, Out(ccp.Params.Output[1]));
            Assert.Equal(new object[] { 1.0, Math.Sqrt(2), null }, Out(ccp.Params.Output[2]));
        }

        [Fact]
        public void RhinoMaterialsDecimateAndLegacyMaterial()
        {
            var rhino = StandInHost.NewDocument();
            rhino.Materials.Add(new Material { Name = "Red", DiffuseColor = Color.Red });
            rhino.Materials.Add(new Material { Name = "Blue", DiffuseColor = Color.Blue });
            var doc = new GH_Document();
            var material = Add(doc, new GetRhinoMaterialParameter());
            // With no choice made, the parameter takes the first Rhino material, Red.
            doc.NewSolution(false);
            Assert.Equal("Red", material.MaterialName);
            var menu = new MenuSpy();
            ToolStripManager.Renderer = menu;
            // A press 5 px inside the top-right corner of the bounds must open the material
            // drop-down. DoEvents pumps messages until the spy has seen that drop-down drawn.
            new Canvas { Document = doc }.Down(new PointF(material.Attributes.Bounds.Right - 5, material.Attributes.Bounds.Y + 5));
            WaitFor(() => { Application.DoEvents(); return menu.Strip != null; });
            Assert.Equal(new[] { "Select Material", "", "Red", "Blue" }, menu.Strip.Items.Cast<ToolStripItem>().Select(i => i.Text));
            // Item 3 is Blue, after the title, the separator and Red; choosing it must turn the
            // output's diffuse colour blue.
            menu.Strip.Items[3].PerformClick();
            ((ToolStripDropDown)menu.Strip).Close();
            Assert.Equal(Color.Blue.ToArgb(), ((Rhino.Display.DisplayMaterial)Out(material).Single()).Diffuse.ToArgb());

            var mesh = new Mesh();
            // A 5 by 5 grid of vertices spaced 1 in x and 1.1 in y, joined into 16 quads;
            // decimation must leave between 1 and 8 faces.
            for (int y = 0; y < 5; y++) for (int x = 0; x < 5; x++) mesh.Vertices.Add(x, y * 1.1, 0);
            for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) mesh.Faces.AddFace(y * 5 + x, y * 5 + x + 1, y * 5 + x + 6, y * 5 + x + 5);
            var decimate = Add(doc, new DecimateComponent());
            Input<Param_Mesh>(doc, decimate.Params.Input[0], mesh);
            // A point object takes its material from the object, with index 1 (Blue). The legacy
            // component is given a point whose ReferenceID is that object, so it must output Blue.
            var id = rhino.Objects.Add(new Rhino.Geometry.Point(new Point3d(1, 2, 3)), new ObjectAttributes { MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = 1 });
            var legacy = Add(doc, new LegacyGetRhinoMaterialComponent());
            Input<Param_Geometry>(doc, legacy.Params.Input[0], new GH_Point(new Point3d(1, 2, 3)) { ReferenceID = id });
            doc.NewSolution(false);
            var decimated = ((Mesh)Out(decimate.Params.Output[0]).Single()).Faces.Count;
            Assert.InRange(decimated, 1, 8);
            Assert.Equal(Color.Blue.ToArgb(), ((Rhino.Display.DisplayMaterial)Out(legacy.Params.Output[0]).Single()).Diffuse.ToArgb());
            // The input mesh keeps its faces: solving again gives the same.
            doc.NewSolution(true);
            Assert.Equal(decimated, ((Mesh)Out(decimate.Params.Output[0]).Single()).Faces.Count);
        }
    }
}
