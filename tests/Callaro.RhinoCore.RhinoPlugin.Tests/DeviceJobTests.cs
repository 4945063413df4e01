/*
 * Runs the device-facing jobs end to end, the way a user would start them. Each test opens a new
 * Rhino document, runs -XRStart, and connects a Phone, a core-library Session, to the room XRStart
 * opened. State crosses the connection asynchronously, so every check first polls with Wait.For
 * until the expected state arrives and only then asserts exact values. After each test, Dispose
 * runs XRStop so that no session carries over into the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Callaro;
using Callaro.Networking;
using Callaro.RhinoCore;
using Callaro.RhinoCore.RhinoPlugin;
using Callaro.RhinoCore.RhinoPlugin.UI;
using Callaro.Schema;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;
using Schema = Callaro.Schema;
using Handedness = Callaro.RhinoCore.Handedness;
using InteractorType = Callaro.RhinoCore.InteractorType;
using TrackableType = Callaro.RhinoCore.TrackableType;
using Mesh = Rhino.Geometry.Mesh;
using Transform = Rhino.Geometry.Transform;

/// <summary>
/// The device-facing jobs (issue 6), run as the start runs them: a new document, -XRStart, then a
/// phone (the core library's own Session) joining the room XRStart opened.
/// </summary>
public class DeviceJobTests : IDisposable
{
    /// <summary>Each test leaves no session running for the tests after it.</summary>
    public void Dispose() => StandInHost.RunCommand("XRStop");

    /// <summary>A new document with a session started on it by XRStart (replacing a running one).</summary>
    static RhinoDoc Start(UnitSystem units = UnitSystem.Millimeters)
    {
        PluginHost.Load();
        var doc = StandInHost.NewDocument(units);
        // Uses the plain start when no session is running; otherwise it picks the option that
        // replaces the running session with a new one.
        Assert.Equal(Result.Success, StandInHost.RunCommand(XRSession.Instance == null ? "-XRStart Online" : "-XRStart StartNewSession Online"));
        return doc;
    }

    sealed class Phone : IDisposable
    {
        /// <summary>
        /// Connects to the signalling URL the loaded plug-in serves.
        /// </summary>
        public readonly Session Session = new Session(PluginHost.SignalingUrl);

        public Phone(string name, Schema.DeviceType type = Schema.DeviceType.Android)
        {
            Session.SetProperties(new UserProperties { IncomingFeatures = FeatureFlags.SceneDocuments, OutgoingFeatures = FeatureFlags.UserFrames | FeatureFlags.EnvironmentDocuments });
            // Each phone gets a fresh random session id, so two phones in one test are separate
            // clients in the same room.
            var request = new ConnectionRequest { session_id = Guid.NewGuid().ToString(), room_id = XRStartCommand.RhinoSessionId, device_name = name, device_type = type };
            Assert.True(Session.Connect(request, CancellationToken.None).Result);
        }

        /// <summary>
        /// Null until Rhino's client has joined this phone's session.
        /// </summary>
        public Client Rhino => Session.Clients.FirstOrDefault(c => c.DeviceType == Schema.DeviceType.Rhino);
        /// <summary>
        /// The scene document Rhino sends, or null until it arrives.
        /// </summary>
        public DocumentManager Scene => Rhino?.Documents.FirstOrDefault(d => d.Document.Properties?.Type == DocumentType.Scene);
        public INode Node(string id) => Scene != null && Scene.Document.Nodes.TryGetValue(id, out var n) ? n : null;
        /// <summary>
        /// Returns an empty array rather than null while no scene exists, so callers can read
        /// Length while polling.
        /// </summary>
        public string[] Keys<T>() => Scene?.Document.Nodes.Where(n => n.Value is T).Select(n => n.Key).ToArray() ?? new string[0];
        /// <summary>
        /// When no layer has that name, FirstOrDefault returns a default KeyValuePair, whose Key is
        /// null.
        /// </summary>
        public string Layer(string name) => Scene?.Document.Nodes.FirstOrDefault(n => (n.Value as LayerNode)?.Name == name).Key;

        /// <summary>Waits until Rhino asks this phone for the given features.</summary>
        public void WaitWanted(FeatureFlags wanted) => Wait.For(() => ((Rhino?.Properties.IncomingFeatures ?? 0) & wanted) == wanted, "Rhino asking for " + wanted);

        public void Dispose() => Session.Dispose();
    }

    [Fact]
    public void DocumentIsMirroredToTheDeviceAndFollowsHostEdits()
    {
        var doc = Start();
        var red = doc.Layers.Add(new Layer { Name = "Red" });
        // The box is added as a mesh made from the first mesh of the brep box.
        var box = doc.Objects.Add(Mesh.CreateFromBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 10, 10, 10)), null)[0], null);
        using (var phone = new Phone("phone"))
        {
            Wait.For(() => phone.Keys<GeometryNode>().Length == 1 && phone.Layer("Red") != null, "the document's nodes");
            var boxKey = phone.Keys<GeometryNode>()[0];

            var added = doc.Objects.Add(new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), null);
            Wait.For(() => phone.Keys<GeometryNode>().Length == 2, "the added line");
            var key = phone.Keys<GeometryNode>().Single(k => k != boxKey);
            doc.Objects.Transform(added, Transform.Translation(new Vector3d(0, 0, 500)), true);
            // Units are millimetres, so moving 500 along Rhino's Z shows up as a translation Y of
            // 0.5 in the phone's metre-based, Y-up scene.
            Wait.For(() => phone.Node(key)?.Transform?.Translation?.Y == 0.5f, "the move (mm to m, Z up to Y up)");
            doc.Objects.Hide(doc.Objects.FindId(added), true);
            Wait.For(() => phone.Node(key)?.Visible == false, "the hide");
            doc.Objects.Delete(added, true);
            Wait.For(() => phone.Node(key) == null, "the delete");

            var obj = doc.Objects.FindId(box);
            var attributes = obj.Attributes.Duplicate();
            attributes.LayerIndex = red;
            doc.Objects.ModifyAttributes(obj, attributes, true);
            // A layer change shows up as the geometry node's parent becoming the key of the "Red"
            // layer node.
            Wait.For(() => phone.Node(boxKey)?.ParentId == phone.Layer("Red"), "the layer change");

            Assert.Equal(Result.Success, StandInHost.RunCommand("-XRMarker 1,2,3 M1"));
            // A marker placed by command reaches the phone as an anchor node that carries the
            // marker's label.
            Wait.For(() => phone.Scene.Document.Nodes.Values.OfType<AnchorNode>().Any(a => a.Label == "M1"), "the marker as an anchor");
        }
    }

    [Fact]
    public void DeviceEditsMoveTheObjectAndHideTheLayer()
    {
        var doc = Start();
        var red = doc.Layers[doc.Layers.Add(new Layer { Name = "Red" })];
        var id = doc.Objects.Add(new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), new ObjectAttributes { LayerIndex = red.Index });
        using (var phone = new Phone("phone"))
        {
            Wait.For(() => phone.Keys<GeometryNode>().Length == 1 && phone.Layer("Red") != null, "the line and its layer");
            // The undo count is taken before the edits, so the check below sees only the records
            // the device edits add.
            var undos = StandInHost.UndoRecords(doc).Count;
            // The device writes translation (1, 2, 3) in metres, Y up; in the millimetre, Z-up
            // document that becomes (1000, 3000, 2000), X staying X, device Z becoming Rhino Y and
            // device Y becoming Rhino Z.
            phone.Scene.SetNode(phone.Keys<GeometryNode>()[0], new GeometryNode { Transform = new Schema.Transform { Translation = new Schema.Vector3 { X = 1, Y = 2, Z = 3 } } });
            phone.Scene.SetNode(phone.Layer("Red"), new LayerNode { Visible = false });

            Wait.For(() => !red.IsVisible && doc.Objects.FindId(id).Geometry.GetBoundingBox(true).Min != Point3d.Origin, "the move and the hidden layer");
            Assert.Equal(new Point3d(1000, 3000, 2000), doc.Objects.FindId(id).Geometry.GetBoundingBox(true).Min);
            // Both device edits together leave exactly one undo record, under that name.
            Assert.Equal(new[] { "Apply remote transform" }, StandInHost.UndoRecords(doc).Skip(undos));
        }
    }

    [Fact]
    public void NewDocumentsDuringASessionAreMirroredToo()
    {
        Start();
        using (var phone = new Phone("phone"))
        {
            // Two documents are opened in a row, so the check shows mirroring follows the document
            // opened last, not just the first new one.
            StandInHost.NewDocument();
            var doc = StandInHost.NewDocument();
            doc.Objects.Add(new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), null);
            Wait.For(() => phone.Keys<GeometryNode>().Length == 1, "the line of the second new document");
        }
    }

    [Fact]
    public void DeviceStateReachesUsersEventsAndTheViewport()
    {
        var doc = Start(UnitSystem.Meters);
        var events = new List<UpdateEvent>();
        // The handler runs on the connection's thread, so the list is locked while it is written.
        EventHandler<XREvent.XRInteractorEventArgs> onInteractor = (s, e) => { lock (events) events.Add(e.NewState.TransientState); };
        XREvent.InteractorUpdated += onInteractor;
        try
        {
            using (var phone = new Phone("Ann", Schema.DeviceType.Quest))
            {
                phone.WaitWanted(FeatureFlags.UserFrames);
                Wait.For(() => XRSession.Instance.Users.Length == 1, "the user in Rhino");
                var user = XRSession.Instance.Users.Single();
                var pose = new Schema.Transform { Translation = new Schema.Vector3 { X = 1, Y = 2, Z = 3 }, Rotation = new Vector4 { W = 1 } };
                int updates = 0, sent = 0;
                user.Updated += _ => Interlocked.Increment(ref updates);
                // Each state is sent and then awaited until the user's Updated count catches up,
                // so the three states are handled one at a time and in order.
                void Send(int ms, bool select)
                {
                    phone.Session.SetUserState(new UserState
                    {
                        Timestamp = ms,
                        Pose = pose,
                        Hands = new Dictionary<string, Hand> { ["left"] = new Hand { Handedness = Schema.Handedness.Left, Type = Schema.HandType.ArticulatedHand, Joints = new[] { new Schema.Vector3 { X = 1, Y = 2, Z = 3 }, new Schema.Vector3 { X = 1, Y = 2, Z = 3.1f } } } },
                        Interactors = new Dictionary<string, Interactor> { ["right"] = new Interactor { Type = Schema.InteractorType.HandRay, Handedness = Schema.Handedness.Right, Pose = pose, IsSelectActive = select, Length = 1 } },
                    });
                    sent++;
                    Wait.For(() => updates == sent, "user state at " + ms);
                }
                Send(1000, false);
                Send(1100, true);
                Send(1200, false);

                // Select going false, true, false gives no event, then a press, then a release
                // that also counts as a tap.
                Assert.Equal(new[] { UpdateEvent.None, UpdateEvent.Press, UpdateEvent.Release | UpdateEvent.Tap }, events.ToArray());
                var at = Point3d.Origin;
                at.Transform(user.Device.Transform);
                // The document is in metres, so the device pose (1, 2, 3), Y up, lands at (1, 3,
                // 2) in Z-up Rhino coordinates.
                Assert.Equal(new Point3d(1, 3, 2), at);
                Assert.Equal(Handedness.Left, user.Hands["left"].Handedness);
                Assert.Equal(InteractorType.HandRay, user.Interactors["right"].Type);

                doc.Views.Redraw();
                var frame = StandInHost.LastFrame;
                // the device's axes, the hand's joints, the ray and the name above the device
                Assert.Contains("Arrow 1,3,2 -> 1,3,2.1 MediumBlue", frame);
                Assert.Contains("Points 2 RoundSimple 2 MediumBlue", frame);
                Assert.Contains("DottedLine 1,3,2 -> 1,4,2 MediumBlue", frame);
                Assert.Contains("Dot \"Ann\" at 1,3,2.1 fill MediumBlue text White", frame);

                // With user display turned off, redrawing draws nothing for the user.
                Assert.Equal(Result.Success, StandInHost.RunCommand("-XRProperties ViewportDisplay Users=Off \"\" \"\""));
                doc.Views.Redraw();
                Assert.Empty(StandInHost.LastFrame);
            }
        }
        finally
        {
            // Unsubscribing in finally keeps the static event from calling this test's handler
            // during later tests, even when an assertion fails.
            XREvent.InteractorUpdated -= onInteractor;
        }
    }

    [Fact]
    public void DeviceThatPlacesTheModelIsFoundInDocumentUnits()
    {
        Start(UnitSystem.Millimeters);
        using (var phone = new Phone("phone"))
        {
            phone.WaitWanted(FeatureFlags.UserFrames);
            Wait.For(() => XRSession.Instance.Users.Length == 1 && phone.Scene != null, "the user in Rhino and the scene on the phone");
            var user = XRSession.Instance.Users.Single();
            // The phone, 1 m along its room's X, put the received model down where its room starts.
            var placed = new Schema.Transform { Translation = new Schema.Vector3(), Rotation = new Vector4 { W = 1 } };
            phone.Session.SetUserState(new UserState
            {
                Pose = new Schema.Transform { Translation = new Schema.Vector3 { X = 1 }, Rotation = new Vector4 { W = 1 } },
                DocumentTransforms = new Dictionary<string, Schema.Transform> { [phone.Scene.DocumentId] = placed },
            });
            // The pose is applied on the connection's thread, which marks the device tracked just before it sets its transform.
            var at = Point3d.Origin;
            // The point is reset on every poll because the transform may still be unset or
            // identity on early tries.
            Wait.For(() => { at = Point3d.Origin; at.Transform(user.Device?.Transform ?? Transform.Identity); return at != Point3d.Origin; }, "the device's pose");
            // One metre along X is 1000 in the millimetre document.
            Assert.Equal(new Point3d(1000, 0, 0), at);
        }
    }

    [Fact]
    public void MarkersAndScansOfTheDeviceAppearInItsEnvironment()
    {
        Start();
        // Meshes, points and trackables are turned on for display before the phone joins.
        Assert.Equal(Result.Success, StandInHost.RunCommand("-XRProperties ViewportDisplay Meshes=On Points=On Trackables=On \"\" \"\""));
        using (var phone = new Phone("phone"))
        {
            // Rhino has to request environment documents and each kind of scan before the phone's
            // environment document is handled.
            phone.WaitWanted(FeatureFlags.EnvironmentDocuments | FeatureFlags.EnvironmentMeshes | FeatureFlags.EnvironmentPoints | FeatureFlags.EnvironmentTrackables);
            Wait.For(() => XRSession.Instance.Users.Length == 1, "the user in Rhino");
            var user = XRSession.Instance.Users.Single();
            Schema.QuantizedArray Floats(params float[] v) => new Schema.QuantizedArray { ComponentType = ComponentType.Float32, Buffer = v.SelectMany(BitConverter.GetBytes).ToArray() };
            var env = new DocumentManager("env", new Document { Properties = { Type = DocumentType.Environment } }, null);
            // Three vertices and one triangle indexing them as 0, 1, 2, with the indices stored as
            // unsigned 32-bit integers.
            env.SetGeometry("mesh", new Schema.Mesh { Vertices = Floats(0, 0, 0, 1, 0, 0, 0, 0, 1), Triangles = new Schema.QuantizedArray { ComponentType = ComponentType.UnsignedInteger, Buffer = new uint[] { 0, 1, 2 }.SelectMany(BitConverter.GetBytes).ToArray() } });
            env.SetNode("mesh", new GeometryNode { GeometryId = "mesh" });
            env.SetGeometry("points", new Points { Vertices = Floats(0, 0, 0, 1, 1, 1) });
            env.SetNode("points", new GeometryNode { GeometryId = "points" });
            env.SetNode("qr", new TrackableNode { Label = "M1", TrackableType = Schema.TrackableType.QRCode, SideLength = 0.1f, Transform = new Schema.Transform { Translation = new Schema.Vector3 { X = 1 }, Rotation = new Vector4 { W = 1 } } });
            phone.Session.AddDocument(env);

            // Polls until both scans are present and the QR marker has received its label, since
            // these can arrive at different times.
            Wait.For(() => user.Environment.Geometry.Count == 2 && user.Environment.Trackables.TryGetValue("qr", out var qr) && qr.Value.Label != null, "the scans and the marker");
            Assert.Equal(3, ((Mesh)user.Environment.Geometry["mesh"].Value).Vertices.Count);
            Assert.Equal(2, ((PointCloud)user.Environment.Geometry["points"].Value).Count);
            Assert.Equal(("M1", TrackableType.QRCode), (user.Environment.Trackables["qr"].Value.Label, user.Environment.Trackables["qr"].Value.Type));
        }
    }

    [Fact]
    public void PanelListsTwoDevicesAndDropsTheOneThatLeaves()
    {
        Start();
        Assert.Equal(Result.Success, StandInHost.RunCommand("Callaro"));
        var panel = (MainView)StandInHost.GetPanel(typeof(MainView));
        string[] Listed()
        {
            string[] names = null;
            // The panel's children are read on Eto's UI thread, and the names are sorted so the
            // order of joining does not matter.
            Eto.Forms.Application.Instance.Invoke(() => names = panel.Children.OfType<ConnectedUserView>().Select(v => v.Owner.Name).OrderBy(n => n).ToArray());
            return names;
        }
        using (var ann = new Phone("Ann"))
        using (var bob = new Phone("Bob", Schema.DeviceType.iOS))
        {
            Wait.For(() => Listed().Length == 2, "both devices in the panel");
            Assert.Equal(new[] { "Ann", "Bob" }, Listed());
            // Disposing Bob's session ends his connection, so Rhino drops him while Ann stays
            // connected.
            bob.Dispose();
            Wait.For(() => Listed().Length == 1, "Bob leaving");
            Assert.Equal(new[] { "Ann" }, Listed());
        }
    }
}
