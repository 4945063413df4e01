/*
 * Runs each job of the XR plug-in's Grasshopper components against the Studio object. The jobs
 * cover getters and deconstructors fed with a phone's user state, geometry and texts synchronized
 * to the phone and moved back from it, and pointer events. They also cover canvas controls synced
 * as parameters, legacy components upgraded on opening, and menu items that change drawing. The
 * branch tests reuse several helpers from here: Out reads an output through studio.Ui, PhoneState
 * refills the environment and builds the phone's state, and Synced wires a quad into Sync
 * Geometry. ClickSyncBox clicks an object's sync box, Reopen sends a document through a binary
 * archive onto the canvas, and Paint and Count turn the canvas into pixel counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Callaro.Schema;
using Xunit;
using Mesh = Callaro.Schema.Mesh;
using Color = System.Drawing.Color;
using static Callaro.RhinoCore.GrasshopperPlugin.Tests.Studio;

namespace Callaro.RhinoCore.GrasshopperPlugin.Tests
{
    /// <summary>One test a job of the Grasshopper plug-in, through its own code on the stand-in's documents.</summary>
    [Collection("studio")]
    public class JobTests
    {
        readonly Studio studio;

        public JobTests(Studio studio) { this.studio = studio; }

        /// <summary>The canvas as the editor paints it.</summary>
        internal static Bitmap Paint(Studio studio)
        {
            var canvas = studio.Canvas;
            return studio.Ui(() =>
            {
                var bitmap = new Bitmap(canvas.Width, canvas.Height);
                // OnPaint is protected on Control, so it is found and invoked by reflection inside
                // studio.Ui. The bitmap matches the canvas size, and the caller owns it.
                using (var g = Graphics.FromImage(bitmap))
                    typeof(Control).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(canvas, new object[] { new PaintEventArgs(g, new Rectangle(Point.Empty, bitmap.Size)) });
                return bitmap;
            });
        }

        /// <summary>
        /// Counts matching pixels over the half-open ranges Left to Right minus 1 and Top to Bottom
        /// minus 1. An area reaching beyond the bitmap makes GetPixel throw.
        /// </summary>
        internal static int Count(Bitmap bitmap, Rectangle area, Func<Color, bool> match)
        {
            var n = 0;
            for (var x = area.Left; x < area.Right; x++)
                for (var y = area.Top; y < area.Bottom; y++)
                    if (match(bitmap.GetPixel(x, y))) n++;
            return n;
        }

        /// <summary>An output's items, read on the UI thread (never in the middle of a solution).</summary>
        internal static List<IGH_Goo> Out(IGH_Component c, int index = 0) => Instance.Ui(() => c.Params.Output[index].VolatileData.AllData(true).ToList());

        /// <summary>What the phone sends: its pose, a gaze, a right hand ray, a right hand; markers and scans go in its environment.</summary>
        internal static UserState PhoneState(Studio studio, bool pressed = false, string target = null)
        {
            // Taken away and put back, so the host sees them arrive whatever an earlier test left.
            foreach (var id in new[] { "marker-A", "room", "cloud" }) studio.Environment.SetNode(id, null);
            // Marker A is a QR code with a side of 0.1 placed 1 along X; the trackable
            // deconstructor must read back its label and a side of that length.
            studio.Environment.SetNode("marker-A", new TrackableNode { Label = "A", TrackableType = Schema.TrackableType.QRCode, SideLength = 0.1f, Transform = At(1, 0, 0), Visible = true });
            // The room mesh is a single triangle: three vertices and the indices 0, 1, 2 packed as
            // unsigned integer bytes, so the mesh deconstructor sees one face.
            studio.Environment.SetGeometry("room", new Mesh { Vertices = Floats(0, 0, 0, 1, 0, 0, 0, 0, 1), Triangles = new QuantizedArray { ComponentType = ComponentType.UnsignedInteger, Buffer = new uint[] { 0, 1, 2 }.SelectMany(BitConverter.GetBytes).ToArray() } });
            studio.Environment.SetNode("room", new GeometryNode { GeometryId = "room", Transform = At(0, 0, 0), Visible = true });
            // The cloud holds two points, the count the points deconstructor must report.
            studio.Environment.SetGeometry("cloud", new Points { Vertices = Floats(0, 0, 0, 0, 1, 0) });
            studio.Environment.SetNode("cloud", new GeometryNode { GeometryId = "cloud", Transform = At(0, 0, 0), Visible = true });
            // The state carries the current tick count as its timestamp, a pose 1.5 up, a gaze, a
            // right hand ray built with the given pressed flag and target, and a right articulated
            // hand of 26 joints spaced 0.01 apart along Z.
            return new UserState
            {
                Timestamp = System.Environment.TickCount,
                Pose = At(0, 1.5f, 0),
                Interactors = new Dictionary<string, Interactor> { ["gaze"] = Pointer(Schema.InteractorType.Gaze, 0), ["right"] = Pointer(Schema.InteractorType.HandRay, 0.2f, pressed, target) },
                Hands = new Dictionary<string, Hand> { ["right"] = new Hand { Type = Schema.HandType.ArticulatedHand, Handedness = Schema.Handedness.Right, Joints = Enumerable.Range(0, 26).Select(i => new Vector3 { X = 0.2f, Y = 1, Z = 0.01f * i }).ToArray() } },
            };
        }

        [Fact]
        public void GetComponentsOutputTheUsersDevicesGazeHandsPointersCodesEnvironmentAndScan()
        {
            var doc = studio.Show();
            // The seven getters are in a fixed order, and later checks compare their outputs with
            // goo types and values at the same indices.
            var getters = new GetComponentBase[] { new GetDevicesComponent(), new GetGazeComponent(), new GetHandsComponent(), new GetRaysComponent(), new GetTrackablesComponent(), new GetMeshesComponent(), new GetPointsComponent() };
            foreach (var g in getters) studio.Add(doc, g);
            studio.Solve(doc);
            // The document solves once first; Stream then sends the phone state until every getter
            // has produced an item.
            studio.Stream(PhoneState(studio), () => getters.All(g => Out(g).Count > 0), "every getter's output");

            // Every getter must put its items on the single path {0}.
            Assert.All(studio.Ui(() => getters.Select(g => g.Params.Output[0].VolatileData.Paths.ToArray()).ToArray()), paths => Assert.Equal(new[] { new GH_Path(0) }, paths));
            // In order, the getters must yield a device, an interactor, a hand, an interactor, a
            // trackable and two geometry goos.
            Assert.Equal(new[] { typeof(XRDeviceGoo), typeof(XRInteractorGoo), typeof(XRHandGoo), typeof(XRInteractorGoo), typeof(XRTrackableGoo), typeof(XRGeometryGoo), typeof(XRGeometryGoo) },
                getters.Select(g => Out(g).Single().GetType()));
            // Index 1 is the gaze getter and index 3 the ray getter, so only the first of the two
            // interactors is a gaze.
            Assert.True(((XRInteractorGoo)Out(getters[1])[0]).Value.IsGaze);
            Assert.False(((XRInteractorGoo)Out(getters[3])[0]).Value.IsGaze);
            Assert.Equal("A", ((XRTrackableGoo)Out(getters[4])[0]).Value.Label);
            // The environment mesh must arrive as a Rhino Mesh and the two-point cloud as a
            // PointCloud.
            Assert.IsType<Rhino.Geometry.Mesh>(((XRGeometryGoo)Out(getters[5])[0]).Value);
            Assert.IsType<Rhino.Geometry.PointCloud>(((XRGeometryGoo)Out(getters[6])[0]).Value);
        }

        [Fact]
        public void DeconstructComponentsTakeTheGettersOutputsApart()
        {
            var doc = studio.Show();
            var getters = new GetComponentBase[] { new GetDevicesComponent(), new GetGazeComponent(), new GetHandsComponent(), new GetRaysComponent(), new GetTrackablesComponent(), new GetMeshesComponent(), new GetPointsComponent() };
            var inputs = new GH_Component[] { new DeconstructDeviceComponent(), new DeconstructGazeComponent(), new DeconstructHandComponent(), new DeconstructRayComponent(), new DeconstructTrackableComponent(), new DeconstructEnvironmentMeshComponent(), new DeconstructEnvironmentPointsComponent() };
            for (var i = 0; i < getters.Length; i++)
            {
                studio.Add(doc, getters[i]);
                // Each deconstructor takes its input from the getter at the same index, which the
                // tuple below relies on to name them.
                studio.Add(doc, inputs[i]).Params.Input[0].AddSource(getters[i].Params.Output[0]);
            }
            studio.Solve(doc);
            studio.Stream(PhoneState(studio), () => inputs.All(c => Out(c, 1).Count > 0), "every deconstruction");

            var (device, gazeOut, hand, ray, code, mesh, cloud) = (inputs[0], inputs[1], inputs[2], inputs[3], inputs[4], inputs[5], inputs[6]);
            // The device's first output is a plane 1.5 high, taken from the phone's pose; outputs
            // 1 and 2 carry the id and the device type.
            Assert.Equal(1.5, ((GH_Plane)Out(device)[0]).Value.Origin.Z, 3);
            Assert.Equal("b-phone", Out(device, 1)[0].ToString());
            Assert.Equal("iOS", Out(device, 2)[0].ToString());
            Assert.Single(Out(gazeOut));
            // The right hand's 26 joints come out of hand output 1. Hand output 2 and ray outputs
            // 3 and 4 must be false for a state sent without a press.
            Assert.Equal(26, Out(hand, 1).Count);
            Assert.False(((GH_Boolean)Out(hand, 2)[0]).Value);
            Assert.False(((GH_Boolean)Out(ray, 3)[0]).Value);
            Assert.False(((GH_Boolean)Out(ray, 4)[0]).Value);
            Assert.Equal("A", Out(code, 2)[0].ToString());
            // Two consecutive corners of the marker's rectangle must be 0.1 apart, the side length
            // PhoneState set.
            var side = ((GH_Rectangle)Out(code, 1)[0]).Value.ToPolyline();
            Assert.Equal(0.1, (side[0] - side[1]).Length, 3);
            Assert.Equal(1, ((GH_Mesh)Out(mesh, 1)[0]).Value.Faces.Count);
            Assert.Equal(2, ((GH_PointCloud)Out(cloud, 1)[0]).Value.Count);
        }

        /// <summary>
        /// A unit square in the XY plane, made of one quad face.
        /// </summary>
        internal static Rhino.Geometry.Mesh Quad()
        {
            var mesh = new Rhino.Geometry.Mesh();
            mesh.Vertices.Add(0, 0, 0); mesh.Vertices.Add(1, 0, 0); mesh.Vertices.Add(1, 1, 0); mesh.Vertices.Add(0, 1, 0);
            mesh.Faces.AddFace(0, 1, 2, 3);
            return mesh;
        }

        /// <summary>A quad synchronized by a Sync Geometry component with the given interactions.</summary>
        internal static SyncGeometryComponent Synced(Studio studio, GH_Document doc, InteractionType interactions)
        {
            var sync = studio.Add(doc, new SyncGeometryComponent());
            var mesh = studio.Add(doc, new Param_Mesh());
            var colour = studio.Add(doc, new Param_Colour());
            var move = studio.Add(doc, new Param_Vector());
            studio.Ui(() =>
            {
                mesh.SetPersistentData(new GH_Mesh(Quad()));
                colour.SetPersistentData(new GH_Colour(Color.Red));
                // The move is the vector (0,0,2), which the phone node later shows as a
                // translation of 2 in Y.
                move.SetPersistentData(new GH_Vector(new Rhino.Geometry.Vector3d(0, 0, 2)));
                sync.Params.Input[sync.InputParamIndexGeometry].AddSource(mesh);
                sync.Params.Input[sync.InputParamIndexMaterial].AddSource(colour);
                sync.Params.Input[sync.InputParamIndexTransform].AddSource(move);
                ((Param_InteractionType)sync.Params.Input[sync.InputParamIndexInteraction]).SetPersistentValue(interactions);
                ((Param_DisplayMode)sync.Params.Input[sync.InputParamIndexDisplayMode]).SetPersistentValue(DisplayMode.Shaded);
            });
            // Solving once here gives the sync component its output goo before the caller reads
            // it.
            studio.Solve(doc);
            return sync;
        }

        [Fact]
        public void SyncGeometryReachesThePhoneFollowsItsMoveAndLeavesWhenDisabledOrDeleted()
        {
            var doc = studio.Show();
            var sync = Synced(studio, doc, InteractionType.Move);
            // The single goo carries the id under which the phone document keeps the node.
            var goo = (SyncGeometryGoo)Out(sync).Single();
            // OnPhone can return null until the phone has the document, hence the null-conditional
            // access compared with true.
            Wait.For(() => studio.OnPhone(doc)?.Document.Nodes.ContainsKey(goo.NodeId) == true, "the node on the phone");
            var onPhone = studio.OnPhone(doc);
            var node = (GeometryNode)onPhone.Document.Nodes[goo.NodeId];
            Assert.IsType<Mesh>(onPhone.Document.Geometry[node.GeometryId]);
            Assert.Equal((Schema.InteractionType.Move, Schema.DisplayMode.Shaded), (node.Interactions, node.DisplayMode));
            // Red must arrive as R 255 and A 255, with the other channels left at zero.
            Assert.Equal(new Schema.Color { R = 255, A = 255 }, node.Color);
            Assert.Equal(2, node.Transform.Translation.Value.Y, 3);

            // The phone moves the node to 1 along X. The component must then show Modified, and
            // its goo must cast to a plane with its origin at (1,0,0).
            onPhone.SetNode(goo.NodeId, new GeometryNode { Transform = At(1, 0, 0) });
            Wait.For(() => sync.Message == "Modified", "the phone's move");
            var plane = Rhino.Geometry.Plane.WorldXY;
            Assert.True(goo.CastTo(ref plane));
            Assert.Equal(new Rhino.Geometry.Point3d(1, 0, 0), plane.Origin);

            // Locking and expiring the component removes its node from the phone, unlocking brings
            // the node back, and removing the object from the document removes it again.
            studio.Ui(() => { sync.Locked = true; sync.ExpireSolution(true); });
            Wait.For(() => studio.OnPhone(doc).Document.Nodes.Count == 0, "the disabled node to leave the phone");
            studio.Ui(() => { sync.Locked = false; sync.ExpireSolution(true); });
            Wait.For(() => studio.OnPhone(doc).Document.Nodes.Count == 1, "the node back on the phone");
            studio.Ui(() => doc.RemoveObject(sync, true));
            Wait.For(() => studio.OnPhone(doc).Document.Nodes.Count == 0, "the deleted node to leave the phone");
        }

        [Fact]
        public void OnHoverTapAndToggleAnswerThePhonesPointer()
        {
            var doc = studio.Show();
            var sync = Synced(studio, doc, InteractionType.Select);
            var events = new GH_Component[] { new GeometryHoverComponent(), new GeometryTapComponent(), new GeometryToggleComponent() };
            foreach (var e in events) studio.Add(doc, e).Params.Input[0].AddSource(sync.Params.Output[0]);
            var tapped = false;
            // The tap output can be true during a single solution only, so every solution's end is
            // checked and any true value is kept.
            doc.SolutionEnd += (s, e) => tapped |= Out(events[1]).Cast<GH_Boolean>().Any(b => b.Value);
            studio.Solve(doc);
            var id = ((SyncGeometryGoo)Out(sync).Single()).NodeId;
            bool Output(int i) => ((GH_Boolean)Out(events[i]).Single()).Value;
            Assert.Equal(new[] { false, false, false }, new[] { 0, 1, 2 }.Select(Output));

            // Builds a state with only a right hand ray, aimed at the synced node, with the given
            // hover and press flags and an explicit timestamp.
            UserState Pointing(bool hover, bool pressed, int time)
            {
                var ray = Pointer(Schema.InteractorType.HandRay, 0, pressed, id);
                ray.IsHoverActive = hover;
                return new UserState { Timestamp = time, Pose = At(0, 1.5f, 0), Interactors = new Dictionary<string, Interactor> { ["right"] = ray } };
            }
            var now = System.Environment.TickCount;
            // Hover comes first, then a press sent once 10 ms later, then a release at 60 ms.
            // Hover output 0 rises, tap output 1 pulses, and toggle output 2 turns on.
            studio.Stream(Pointing(true, false, now), () => Output(0), "the hover");
            studio.Phone.SetUserState(Pointing(true, true, now + 10));
            studio.Stream(Pointing(true, false, now + 60), () => Output(2) && tapped, "the tap");
            Wait.For(() => !Output(1), "the tap to end");
            // The toggle stays on after the tap output has fallen back to false.
            Assert.True(Output(2));

            // The event components solved again without taking the node from Sync Geometry: disabling it still removes the node.
            studio.Ui(() => { sync.Locked = true; sync.ExpireSolution(true); });
            Wait.For(() => studio.OnPhone(doc).Document.Nodes.Count == 0, "the disabled node to leave the phone");
        }

        [Fact]
        public void ATextDotAndATextAreSentWhereTheTransformPutsThem()
        {
            var doc = studio.Show();
            var sync = studio.Add(doc, new SyncGeometryComponent());
            var texts = studio.Add(doc, new Param_GenericObject());
            var scale = studio.Add(doc, new Param_Number());
            // Both texts are placed at (1,0,0) on a plane aligned with world X and Y, so only the
            // scale moves them.
            var plane = new Rhino.Geometry.Plane(new Rhino.Geometry.Point3d(1, 0, 0), Rhino.Geometry.Vector3d.XAxis, Rhino.Geometry.Vector3d.YAxis);
            studio.Ui(() =>
            {
                texts.SetPersistentData(new GH_TextDot(new Rhino.Geometry.TextDot("dot", plane.Origin)), new GH_TextEntity(Rhino.Geometry.TextEntity.Create("text", plane, null, false, 0, 0)));
                scale.SetPersistentData(new GH_Number(2));
                sync.Params.Input[sync.InputParamIndexGeometry].AddSource(texts);
                sync.Params.Input[sync.InputParamIndexTransform].AddSource(scale);
            });
            studio.Solve(doc);
            Wait.For(() => studio.OnPhone(doc)?.Document.Nodes.Count == 2, "the two texts on the phone");
            // Scaled by 2 about the origin, both texts placed at 1 along X end up at 2.
            Assert.All(studio.OnPhone(doc).Document.Nodes.Values.Cast<GeometryNode>(), n => Assert.Equal(2, n.Transform.Translation.Value.X, 3));
        }

        [Fact]
        public void GetPointersAnswersThePressOfAnotherInteractorWithItsOwnersPointer()
        {
            var doc = studio.Show();
            var rays = studio.Add(doc, new GetRaysComponent());
            // The getter's existing first source is a Param_UpdateEvent, and it is set to Press,
            // so the getter outputs only when some interactor is pressed.
            studio.Ui(() => ((Param_UpdateEvent)rays.Params.Input[0].Sources[0]).SetPersistentValue(UpdateEvent.Press));
            studio.Solve(doc);
            UserState Poking(bool pressed) => new UserState { Timestamp = System.Environment.TickCount, Pose = At(0, 1.5f, 0),
                Interactors = new Dictionary<string, Interactor> { ["right"] = Pointer(Schema.InteractorType.HandRay, 0.2f), ["poke"] = Pointer(Schema.InteractorType.Poke, 0, pressed) } };
            // The poke is first streamed unpressed until the current user has it; only then is its
            // press sent, and the getter must answer with a single item.
            studio.Stream(Poking(false), () => XREvent.CurrentUsers().Single().Interactors.ContainsKey("poke"), "the poke");
            studio.Stream(Poking(true), () => Out(rays).Count == 1, "the pointer on the poke's press");
            // The item answering the poke's press is the owner's ray, not the poke itself.
            Assert.True(((XRInteractorGoo)Out(rays).Single()).Value.IsRay);
        }

        [Fact]
        public void ConstructPointCloudAndTheDynamicTransformParameter()
        {
            var doc = studio.Show();
            var cloud = studio.Add(doc, new ConstructPointCloudComponent());
            var points = studio.Add(doc, new Param_Point());
            var colours = studio.Add(doc, new Param_Colour());
            var transform = studio.Add(doc, new Param_DynamicTransform());
            studio.Ui(() =>
            {
                // Three points and two colours: the colours repeat to give red, blue, red. The
                // same points feed the dynamic transform, whose M03 entries read 0, 1, 2, the X of
                // each point.
                points.SetPersistentData(new GH_Point(new Rhino.Geometry.Point3d(0, 0, 0)), new GH_Point(new Rhino.Geometry.Point3d(1, 0, 0)), new GH_Point(new Rhino.Geometry.Point3d(2, 0, 0)));
                colours.SetPersistentData(new GH_Colour(Color.Red), new GH_Colour(Color.Blue));
                cloud.Params.Input[0].AddSource(points);
                cloud.Params.Input[2].AddSource(colours);
                transform.AddSource(points);
            });
            studio.Solve(doc);

            var made = ((GH_PointCloud)Out(cloud).Single()).Value;
            Assert.Equal(new[] { 0.0, 1, 2 }, made.Select(p => p.Location.X));
            Assert.Equal(new[] { Color.Red.ToArgb(), Color.Blue.ToArgb(), Color.Red.ToArgb() }, made.Select(p => p.Color.ToArgb()));
            Assert.Equal(new[] { 0.0, 1, 2 }, studio.Ui(() => transform.VolatileData.AllData(true).Cast<DynamicTransformGoo>().Select(t => t.Value.M03).ToArray()));
        }

        /// <summary>A left click on the canvas where the plug-in draws an object's sync box.</summary>
        internal static void ClickSyncBox(Studio studio, IGH_DocumentObject obj) => studio.Ui(() =>
        {
            // The hit box is in canvas coordinates, and ProjectPoint turns its centre into control
            // pixels. OnMouseDown is protected on Control, so it is invoked by reflection inside
            // studio.Ui.
            var box = AugmentedCanvas.GetHitBox(obj);
            var at = studio.Canvas.Viewport.ProjectPoint(new PointF(box.X + box.Width / 2, box.Y + box.Height / 2));
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(studio.Canvas, new object[] { new MouseEventArgs(MouseButtons.Left, 1, (int)at.X, (int)at.Y, 0) });
        });

        [Fact]
        public void SyncXRParametersSendsCheckedControlsAndAppliesThePhonesChanges()
        {
            var doc = studio.Show();
            // The slider is named Size and capped at 10, and the phone must receive that name and
            // maximum.
            var slider = studio.Add(doc, new Grasshopper.Kernel.Special.GH_NumberSlider { NickName = "Size" });
            slider.Slider.Maximum = 10;
            var toggle = studio.Add(doc, new Grasshopper.Kernel.Special.GH_BooleanToggle());
            var button = studio.Add(doc, new Grasshopper.Kernel.Special.GH_ButtonObject());
            var list = studio.Add(doc, new Grasshopper.Kernel.Special.GH_ValueList());
            list.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem("a", "1"));
            list.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem("b", "2"));
            var pressed = false;
            // The button is down during a single solution only, so pressed keeps any solution that
            // saw it down.
            doc.SolutionEnd += (s, e) => pressed |= button.ButtonDown;
            studio.Solve(doc);
            // Clicking each object's sync box checks it, and the four controls must then appear on
            // the phone.
            foreach (var obj in new IGH_DocumentObject[] { slider, toggle, button, list }) ClickSyncBox(studio, obj);
            Wait.For(() => studio.OnPhone(doc)?.Document.Parameters.Count == 4, "the four parameters on the phone");

            var onPhone = studio.OnPhone(doc);
            var sent = onPhone.Document.Parameters;
            // The type names are sorted, so the check does not depend on how the phone orders its
            // parameters.
            Assert.Equal(new[] { "Button", "Select", "Slider", "Toggle" }, sent.Values.Select(p => p.GetType().Name).OrderBy(n => n));
            Assert.Equal(new[] { "a", "b" }, sent.Values.OfType<Select>().Single().Values);
            Assert.Equal(("Size", 10f), sent.Values.OfType<Slider>().Select(p => (p.Name, p.Max.Value)).Single());
            // Finds the key the phone uses for its one parameter of the given type.
            string Id(Type type) => sent.Single(p => p.Value.GetType() == type).Key;
            onPhone.SetParameter(Id(typeof(Slider)), new Slider { Value = 7 });
            onPhone.SetParameter(Id(typeof(Toggle)), new Toggle { State = true });
            onPhone.SetParameter(Id(typeof(Select)), new Select { Index = 1 });
            onPhone.SetParameter(Id(typeof(Schema.Button)), new Schema.Button { Count = 1 });
            // The button press is a Count of 1; the wait needs the button seen down in some
            // solution and up again afterwards.
            Wait.For(() => slider.Slider.Value == 7 && toggle.Value && list.FirstSelectedItem?.Name == "b" && pressed && !button.ButtonDown, "the phone's changes");

            // With sync turned off in the menu the changed slider is not sent; the toggle changed once it is back on is.
            var menu = studio.Ui(() => studio.Editor.MainMenuStrip.Items.Cast<ToolStripMenuItem>().Single(i => i.Name == "Callaro").DropDownItems.Cast<ToolStripMenuItem>().Single(i => i.Text == "Sync XR Parameters"));
            // Everything runs in one UI call: sync is turned off, the slider is set to 3 and the
            // document solves, sync is turned back on, then the toggle changes. The phone's slider
            // must therefore stay at 7 while its toggle goes false.
            studio.Ui(() => { menu.PerformClick(); slider.SetSliderValue(3); doc.NewSolution(false); menu.PerformClick(); toggle.Value = false; toggle.ExpireSolution(true); });
            Wait.For(() => ((Toggle)sent[Id(typeof(Toggle))]).State == false, "the toggle sent once sync is back on");
            Assert.Equal(7f, ((Slider)sent[Id(typeof(Slider))]).Value);
            // Clicking the slider's box again unchecks it, which must leave three parameters on
            // the phone.
            ClickSyncBox(studio, slider);
            Wait.For(() => studio.OnPhone(doc).Document.Parameters.Count == 3, "the unchecked slider to leave the phone");
        }

        /// <summary>The definition saved and opened again, shown on the canvas as an opened file is.</summary>
        internal static GH_Document Reopen(Studio studio, GH_Document doc)
        {
            // The archive is written to bytes and read back into a separate archive before
            // extraction, so the document goes through the same binary form as a saved file.
            var archive = new GH_IO.Serialization.GH_Archive();
            archive.AppendObject(doc, "Definition");
            var saved = new GH_IO.Serialization.GH_Archive();
            Assert.True(saved.Deserialize_Binary(archive.Serialize_Binary()));
            var opened = new GH_Document();
            Assert.True(saved.ExtractObject(opened, "Definition"));
            studio.Ui(() => studio.Canvas.Document = opened);
            return opened;
        }

        [Fact]
        public void ADefinitionOfLegacyComponentsOpensUpgraded()
        {
            var doc = new GH_Document();
            var legacy = new GH_Component[] { new Legacy.LegacySyncObjectComponent(), new Legacy.LegacySyncTextTagComponent(), new Legacy.LegacySyncMaterialComponent(),
                new Legacy.LegacyAssignMaterialComponent(), new Legacy.LegacyAssignTransformComponent(), new Legacy.LegacyTrackDeviceComponent(), new Legacy.LegacyTrackHandsComponent(),
                new Legacy.LegacyTrackInteractorsComponent(), new Legacy.LegacyTrackMarkersComponent(), new Legacy.LegacyTrackScanComponent(), new Legacy.LegacyTrackStateComponent(),
                new Legacy.LegacyTrackTapsComponent(), new Legacy.LegacyTrackConnectionsComponent(), new Legacy.LegacyTrackControllersComponent(), new Legacy.LegacyTrackParameterChangeComponent() };
            foreach (var c in legacy) doc.AddObject(c, false);
            var mesh = new Param_Mesh();
            var sink = new Param_GenericObject();
            doc.AddObject(mesh, false);
            doc.AddObject(sink, false);
            legacy[0].Params.Input[0].AddSource(mesh);
            sink.AddSource(legacy[0].Params.Output[0]);
            // Queues No as the answer to the next dialog on the headless platform, which opening
            // the upgraded definition shows.
            lock (Eto.Headless.HeadlessPlatform.Answers) Eto.Headless.HeadlessPlatform.Answers.Enqueue(Eto.Forms.DialogResult.No);

            // The 15 legacy components and the two parameters must open as the 16 objects listed,
            // sorted by type name. That leaves 14 objects from the legacy components, four of them
            // SyncGeometryComponent.
            var opened = Reopen(studio, doc);
            var names = opened.Objects.Select(o => o.GetType().Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "ConstructTextDotComponent", "DeconstructHandComponent", "GetDevicesComponent", "GetHandsComponent", "GetInteractorStateComponent", "GetMeshesComponent", "GetRaysComponent",
                "GetTapsComponent", "GetTrackablesComponent", "Param_GenericObject", "Param_Mesh", "Param_SyncMaterial", "SyncGeometryComponent", "SyncGeometryComponent", "SyncGeometryComponent", "SyncGeometryComponent" }, names);
            // The sync component fed by the mesh must still send its output to the generic sink,
            // which shows that wires survive the upgrade.
            var fromObject = opened.Objects.OfType<SyncGeometryComponent>().Single(s => s.Params.Input[0].SourceCount == 1 && s.Params.Input[0].Sources[0] is Param_Mesh);
            Assert.IsType<Param_GenericObject>(fromObject.Params.Output[0].Recipients.Single());
            // The upgraded device getter must open with Manual updates, and the document must
            // count as modified.
            Assert.Equal(UpdateEvent.Manual, ((Param_UpdateEvent)opened.Objects.OfType<GetDevicesComponent>().Single().Params.Input[0]).PersistentValue.Value);
            Assert.True(opened.IsModified);
            lock (Eto.Headless.HeadlessPlatform.Messages) Assert.Contains(Eto.Headless.HeadlessPlatform.Messages, m => m.Contains("upgraded to the new Callaro component set"));
        }

        [Fact]
        public void GetTapsAndGetStateChangeStillLoadAndRun()
        {
            var doc = studio.Show();
            var sync = Synced(studio, doc, InteractionType.Select);
            studio.Add(doc, new Legacy.GetTapsComponent()).Params.Input[0].AddSource(sync.Params.Output[0]);
            studio.Add(doc, new Legacy.GetInteractorStateComponent());
            var opened = Reopen(studio, doc);
            var taps = opened.Objects.OfType<Legacy.GetTapsComponent>().Single();
            var states = opened.Objects.OfType<Legacy.GetInteractorStateComponent>().Single();
            // The sync component and the two legacy components are looked up again in the opened
            // document, because the originals belong to doc.
            sync = opened.Objects.OfType<SyncGeometryComponent>().Single();
            var tapped = new List<string>();
            // Each solution's end appends the text of both legacy outputs under the same lock that
            // the waits and the final check take.
            opened.SolutionEnd += (s, e) => { lock (tapped) tapped.AddRange(Out(taps).Concat(Out(states)).Select(g => g.ToString())); };
            studio.Solve(opened);
            var id = ((SyncGeometryGoo)Out(sync).Single()).NodeId;

            // A single hand ray aimed at the synced node: sent unpressed, pressed 10 ms later,
            // then released at 60 ms.
            UserState Pressing(bool pressed, int time) => new UserState { Timestamp = time, Pose = At(0, 1.5f, 0), Interactors = new Dictionary<string, Interactor> { ["tapper"] = Pointer(Schema.InteractorType.HandRay, 0, pressed, id) } };
            var now = System.Environment.TickCount;
            studio.Stream(Pressing(false, now), () => { lock (tapped) return tapped.Contains("Detected"); }, "the pointer's detection");
            studio.Phone.SetUserState(Pressing(true, now + 10));
            studio.Stream(Pressing(false, now + 60), () => { lock (tapped) return tapped.Contains("0") && tapped.Contains("Release"); }, "the tap");
            // Once "0" and "Lost" are ignored, the distinct texts must come in the order Detected,
            // Press, Release.
            lock (tapped) Assert.Equal(new[] { "Detected", "Press", "Release" }, tapped.Where(t => t != "0" && t != "Lost").Distinct());
        }

        [Fact]
        public void MenuItemsToggleRedrawFpsAndLiveTracingAndDrawOnTheCanvas()
        {
            var doc = studio.Show();
            var slider = studio.Add(doc, new Grasshopper.Kernel.Special.GH_NumberSlider());
            var items = studio.Ui(() => studio.Editor.MainMenuStrip.Items.Cast<ToolStripMenuItem>().Single(i => i.Name == "Callaro")
                .DropDownItems.Cast<ToolStripMenuItem>().ToDictionary(i => i.Text));
            // The four item names are sorted, so their order in the menu does not matter.
            Assert.Equal(new[] { "Live Tracing", "Redraw Viewports (Beta)", "Show FPS", "Sync XR Parameters" }, items.Keys.OrderBy(k => k));
            var whole = new Rectangle(0, 0, studio.Canvas.Width, studio.Canvas.Height);
            // The top-left 40 by 30 corner is checked for the dark pixels Show FPS adds; the box
            // is the slider's bounds grown by 6 px on each side.
            var corner = new Rectangle(0, 0, 40, 30);
            var box = Rectangle.Round(slider.Attributes.Bounds);
            box.Inflate(6, 6);
            // A pixel counts as red when R exceeds G by more than 40, as black when every channel
            // is under 60, and as yellow or lime when G is over 200 and B under 120.
            Func<Color, bool> red = c => c.R > c.G + 40, black = c => c.R < 60 && c.G < 60 && c.B < 60, yellowOrLime = c => c.G > 200 && c.B < 120;
            var before = Paint(studio);

            // All three items are switched on and the slider solves again. Afterwards redraw must
            // be off, more than 1000 red pixels must appear, and the corner and box must gain dark
            // and yellow-lime pixels respectively.
            studio.Ui(() => { items["Redraw Viewports (Beta)"].PerformClick(); items["Show FPS"].PerformClick(); items["Live Tracing"].PerformClick(); });
            studio.Ui(() => slider.ExpireSolution(true));
            var after = Paint(studio);
            Assert.False(studio.Rhino.Views.RedrawEnabled);
            Assert.Equal(0, Count(before, whole, red));
            Assert.True(Count(after, whole, red) > 1000);
            Assert.True(Count(after, corner, black) > Count(before, corner, black) + 20);
            Assert.True(Count(after, box, yellowOrLime) > Count(before, box, yellowOrLime) + 100);

            // Clicking all three items again must turn redraw back on and leave no red pixels on
            // the canvas.
            studio.Ui(() => { items["Redraw Viewports (Beta)"].PerformClick(); items["Show FPS"].PerformClick(); items["Live Tracing"].PerformClick(); });
            Assert.True(studio.Rhino.Views.RedrawEnabled);
            Assert.Equal(0, Count(Paint(studio), whole, red));
        }
    }
}
