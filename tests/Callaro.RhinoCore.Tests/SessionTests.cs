using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Callaro.Networking;
using Callaro.Schema;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;
using Schema = Callaro.Schema;
using Transform = Rhino.Geometry.Transform;
using Mesh = Rhino.Geometry.Mesh;
using Color = System.Drawing.Color;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static partial class Wait
{
    /// <summary>The store XRSettings reads; LAN discovery stays off in tests.</summary>
    public static PersistentSettings Settings
    {
        get
        {
            // The plug-in id selects the settings store XRSettings reads. Discovery is switched
            // off on every access, so any test touching the store runs without LAN discovery.
            var s = PersistentSettings.FromPlugInId(new Guid("468A328B-20D9-494B-B9E1-CBE9F827D3A2"));
            s.SetBool("LocalSessionDiscovery", false);
            return s;
        }
    }

    public static Mesh Quad()
    {
        var mesh = new Mesh();
        // A 2 by 1 quad whose far edge is raised 0.5 in Z; its bounding box runs from (0, 0, 0) to
        // (2, 1, 0.5).
        mesh.Vertices.Add(0, 0, 0); mesh.Vertices.Add(2, 0, 0); mesh.Vertices.Add(2, 1, 0.5); mesh.Vertices.Add(0, 1, 0.5);
        mesh.Faces.AddFace(0, 1, 2, 3);
        return mesh;
    }
}

namespace Callaro.RhinoCore.Tests
{
    /// <summary>A Rhino document in an XRSession and a phone (a core-library Session) joined through LocalServer on 127.0.0.1.</summary>
    public sealed class Studio : IDisposable
    {
        public readonly LocalServer Server = new LocalServer();
        public readonly RhinoDoc Doc;
        public readonly XRSession Xr;
        public readonly Session Phone;
        public readonly Guid MeshId, BrepId, CurveId, CloudId, DotId;
        public readonly Layer Red, Blue;

        public Studio()
        {
            // Touching Settings first switches discovery off before the XRSession below is
            // created.
            _ = Wait.Settings;
            Doc = StandInHost.NewDocument(UnitSystem.Meters);
            Red = Doc.Layers[Doc.Layers.Add(new Layer { Name = "Red", Color = Color.Red })];
            Blue = Doc.Layers[Doc.Layers.Add(new Layer { Name = "Blue", Color = Color.Blue })];
            var onRed = new ObjectAttributes { LayerIndex = Red.Index };
            var onBlue = new ObjectAttributes { LayerIndex = Blue.Index };
            // Three objects go on Red and two on Blue, so layer parenting and colours can be
            // checked per layer.
            MeshId = Doc.Objects.Add(Wait.Quad(), onRed);
            BrepId = Doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1, 1, 1)), onBlue);
            CurveId = Doc.Objects.Add(new LineCurve(new Point3d(0, 0, 0), new Point3d(3, 0, 0)), onBlue);
            CloudId = Doc.Objects.Add(new PointCloud(new[] { new Point3d(1, 1, 1), new Point3d(2, 2, 2) }), onRed);
            DotId = Doc.Objects.AddTextDot("hello", new Point3d(1, 2, 3), onRed);

            // Each fixture gets its own free port, and both sides connect through the same room.
            // The .Result calls block until each connection succeeds.
            var port = Wait.FreePort();
            Server.Start(port);
            var url = $"ws://127.0.0.1:{port}/signal";
            Xr = new XRSession("room", "a-rhino", url);
            Assert.True(Xr.Session.Connect(Request("a-rhino", Schema.DeviceType.Rhino), CancellationToken.None).Result);
            Phone = new Session(url);
            // Properties are set before Connect: the phone receives scene documents and offers
            // user frames and environment documents. Rhino therefore sends the scene to it, and
            // the phone may send user state back.
            Phone.SetProperties(new UserProperties { IncomingFeatures = FeatureFlags.SceneDocuments, OutgoingFeatures = FeatureFlags.UserFrames | FeatureFlags.EnvironmentDocuments });
            Assert.True(Phone.Connect(Request("b-phone", Schema.DeviceType.iOS), CancellationToken.None).Result);
        }

        static ConnectionRequest Request(string id, Schema.DeviceType type) => new ConnectionRequest { session_id = id, room_id = "room", device_name = id, device_type = type };

        /// <summary>The phone's copy of the Rhino scene, looked up afresh (a later snapshot replaces it).</summary>
        public DocumentManager Scene => Phone.Clients.FirstOrDefault()?.Documents.FirstOrDefault(d => d.Document.Properties.Type == DocumentType.Scene);

        public string Key(Guid id) => Doc.Objects.FindId(id).XRId();

        public void Dispose()
        {
            // Both sessions close before the server stops.
            Xr.Dispose();
            Phone.Dispose();
            Server.Stop();
        }
    }

    /// <summary>
    /// The shared Studio means edits persist between tests. The mesh moved by one test stays moved,
    /// so each test measures relative to what it finds.
    /// </summary>
    public class SessionTests : IClassFixture<Studio>
    {
        readonly Studio studio;

        public SessionTests(Studio studio)
        {
            this.studio = studio;
            // Each test starts only once the initial scene has reached the phone with at least
            // eight nodes.
            Wait.For(() => studio.Scene?.Document.Nodes.Count >= 8, "the scene on the phone");
        }

        [Fact]
        public void RhinoDocumentMirrorsToPhoneAndFollowsEdits()
        {
            var doc = studio.Doc;
            var nodes = studio.Scene.Document.Nodes;
            var geometry = studio.Scene.Document.Geometry;
            // The brep arrives as a Mesh, the curve as a Polyline, the cloud as Points and the
            // text dot as Text.
            Assert.IsType<Schema.Mesh>(geometry[studio.Key(studio.MeshId)]);
            Assert.IsType<Schema.Mesh>(geometry[studio.Key(studio.BrepId)]);
            Assert.IsType<Schema.Polyline>(geometry[studio.Key(studio.CurveId)]);
            Assert.IsType<Schema.Points>(geometry[studio.Key(studio.CloudId)]);
            Assert.Equal("hello", ((Text)geometry[studio.Key(studio.DotId)]).Content);
            Assert.Equal(new[] { "Blue", "Red" }, nodes.Values.OfType<LayerNode>().Select(l => l.Name).Where(n => n != "Default").OrderBy(n => n));
            var brepNode = (GeometryNode)nodes[studio.Key(studio.BrepId)];
            // Nodes are parented to their layer node, and the brep's colour comes from the Blue
            // layer because its attributes set no colour of their own.
            Assert.Equal(studio.Blue.XRId(), brepNode.ParentId);
            Assert.Equal(new Schema.Color { R = 0, G = 0, B = 255, A = 255 }, brepNode.Color);

            var added = doc.Objects.Add(new LineCurve(new Point3d(0, 0, 0), new Point3d(0, 1, 0)), null);
            var key = studio.Key(added);
            Wait.For(() => studio.Scene.Document.Nodes.ContainsKey(key) && studio.Scene.Document.Geometry.ContainsKey(key), "the added curve");

            doc.Objects.Transform(added, Transform.Translation(new Vector3d(0, 0, 5)), true);
            // Rhino's +5 in Z shows up as +5 in schema Y.
            Wait.For(() => studio.Scene.Document.Nodes[key].Transform?.Translation?.Y == 5, "the move, Z up in Rhino as Y up");

            doc.Objects.Hide(doc.Objects.FindId(added), true);
            Wait.For(() => studio.Scene.Document.Nodes[key].Visible == false, "the hide");

            doc.Objects.Delete(added, true);
            Wait.For(() => !studio.Scene.Document.Nodes.ContainsKey(key) && !studio.Scene.Document.Geometry.ContainsKey(key), "the delete");
        }

        [Fact]
        public void PhoneEditsAreAppliedToRhino()
        {
            var doc = studio.Doc;
            var before = doc.Objects.FindId(studio.MeshId).Geometry.GetBoundingBox(true);
            // The schema translation (1, 0, 2) becomes Rhino (1, 2, 0) after the Y/Z swap, which
            // the bounding box checks below confirm.
            studio.Scene.SetNode(studio.Key(studio.MeshId), new GeometryNode { Transform = new Schema.Transform { Translation = new Schema.Vector3 { X = 1, Y = 0, Z = 2 } } });
            studio.Scene.SetNode(studio.Red.XRId(), new LayerNode { Visible = false });

            Wait.For(() => !studio.Red.IsVisible && doc.Objects.FindId(studio.MeshId).Geometry.GetBoundingBox(true).Min != before.Min, "the layer hidden and the mesh moved");
            // The hide is persistent, and it is applied under a named undo record.
            Assert.False(studio.Red.GetPersistentVisibility());
            Assert.Contains("Apply remote transform", StandInHost.UndoRecords(doc));
            var after = doc.Objects.FindId(studio.MeshId).Geometry.GetBoundingBox(true);
            // Schema (x, y-up, z) is Rhino (x, z, y)
            Assert.True((after.Min - before.Min - new Vector3d(1, 2, 0)).Length < 1e-9);
            Assert.True((after.Max - before.Max - new Vector3d(1, 2, 0)).Length < 1e-9);
        }

        [Fact]
        public void PhoneUserStateBecomesXRUserAndEvents()
        {
            var events = new List<UpdateEvent>();
            var meshes = new List<XRGeometryGoo>();
            var trackables = new List<XRTrackable>();
            // Handlers may be raised on networking threads, so every list is locked.
            EventHandler<XREvent.XRInteractorEventArgs> onInteractor = (s, e) => { lock (events) events.Add(e.NewState.TransientState); };
            EventHandler<XREvent.XRGeometryEventArgs> onMesh = (s, e) => { lock (meshes) meshes.Add(e.NewState); };
            EventHandler<XREvent.XRTrackableEventArgs> onTrackable = (s, e) => { lock (trackables) trackables.Add(e.NewState); };
            XREvent.InteractorUpdated += onInteractor;
            XREvent.MeshUpdated += onMesh;
            XREvent.TrackableUpdated += onTrackable;
            try
            {
                var rhinoSeen = studio.Phone.Clients[0];
                var wanted = FeatureFlags.UserFrames | FeatureFlags.EnvironmentDocuments | FeatureFlags.EnvironmentMeshes | FeatureFlags.EnvironmentTrackables;
                // Rhino's incoming features follow XREvent subscriptions, so this waits until the
                // handlers above have made Rhino ask the phone for user frames and environment
                // data.
                Wait.For(() => ((rhinoSeen.Properties.IncomingFeatures ?? 0) & wanted) == wanted, "Rhino asking for user frames and environment");
                var user = studio.Xr.Users.Single();
                int updates = 0, sent = 0;
                user.Updated += _ => Interlocked.Increment(ref updates);

                void Send(int ms, bool select, float x = 0)
                {
                    var pose = new Schema.Transform { Translation = new Schema.Vector3 { X = 1 + x, Y = 2, Z = 3 } };
                    studio.Phone.SetUserState(new UserState
                    {
                        Timestamp = ms,
                        Pose = pose,
                        Hands = new Dictionary<string, Hand> { ["left"] = new Hand { Handedness = Schema.Handedness.Left, Type = Schema.HandType.ArticulatedHand, Joints = new[] { new Schema.Vector3 { X = 1, Y = 2, Z = 3 } } } },
                        Interactors = new Dictionary<string, Interactor> { ["touch"] = new Interactor { Type = Schema.InteractorType.TouchRay, Handedness = Schema.Handedness.Right, Pose = pose, IsSelectActive = select, Length = 1 } },
                    });
                    sent++;
                    // Each send waits for its own Updated call, so states are handled one at a
                    // time and in timestamp order.
                    Wait.For(() => updates == sent, "user state at " + ms);
                }

                Send(1000, false);
                Send(1100, true);
                // Press at 1100 and release at 1300 is 200 ms, under the tap limit.
                Send(1300, false);          // released within TapDuration (0.5 s)
                Send(2000, true);
                // Pressed at 2000 and still held at 3500 is 1.5 s, past the hold limit, so
                // HoldStart fires.
                Send(3500, true);           // held past HoldDuration (1 s)
                Send(3600, false);
                Send(4000, true);
                // 100 ms after the press the ray has moved 0.5 in X, past the threshold, so a drag
                // starts before any hold could.
                Send(4100, true, 0.5f);     // moved past HoldThreshold (0.1)

                Assert.Equal(new[]
                {
                    UpdateEvent.None, UpdateEvent.Press, UpdateEvent.Release | UpdateEvent.Tap,
                    UpdateEvent.Press, UpdateEvent.HoldStart, UpdateEvent.Release | UpdateEvent.HoldStop,
                    UpdateEvent.Press, UpdateEvent.DragStart | UpdateEvent.Drag,
                }, events.ToArray());
                // The last pose (1.5, 2, 3) in schema space becomes Rhino (1.5, 3, 2) in metres,
                // and joints are swapped the same way.
                Assert.Equal(new Point3d(1.5, 3, 2), user.Device.Transform.ToPoint());
                Assert.Equal((Handedness.Left, HandType.ArticulatedHand, new Point3d(1, 3, 2)), (user.Hands["left"].Handedness, user.Hands["left"].Type, user.Hands["left"].Joints[0]));
                Assert.Equal((InteractorType.TouchRay, Handedness.Right, true), (user.Interactors["touch"].Type, user.Interactors["touch"].Handedness, user.Interactors["touch"].IsDragging));

                var env = new DocumentManager("env", new Document { Properties = { Type = DocumentType.Environment } }, null);
                env.SetGeometry("scan", Conversion.ExtractGeometry(Wait.Quad(), Conversion.FlipYZ));
                env.SetNode("scan", new GeometryNode { GeometryId = "scan" });
                env.SetNode("qr", new TrackableNode { Label = "A1", TrackableType = Schema.TrackableType.QRCode, SideLength = 0.2f, Transform = new Schema.Transform { Translation = new Schema.Vector3 { X = 1, Y = 0, Z = 0 } } });
                // The phone offers an environment document holding a scanned quad and a QR marker.
                // Rhino turns these into mesh and trackable events and into the user's
                // Environment.
                studio.Phone.AddDocument(env);
                Wait.For(() => { lock (meshes) lock (trackables) return meshes.Any(m => m?.Id == "scan") && trackables.Any(t => t?.Label == "A1"); }, "the environment");
                Assert.Equal(4, ((Mesh)user.Environment.Geometry["scan"].Value).Vertices.Count);
                var qr = user.Environment.Trackables["qr"].Value;
                // SideLength is rounded because 0.2f widened to double is not exactly 0.2.
                Assert.Equal(("A1", TrackableType.QRCode, 0.2), (qr.Label, qr.Type, Math.Round(qr.SideLength, 3)));
                Assert.Equal(new Point3d(1, 0, 0), qr.Transform.ToPoint());
            }
            finally
            {
                XREvent.InteractorUpdated -= onInteractor;
                XREvent.MeshUpdated -= onMesh;
                XREvent.TrackableUpdated -= onTrackable;
            }
        }

        [Fact]
        public void PartsTrackedFromTheirFirstUpdateInMillimetres()
        {
            var user = studio.Xr.Users.Single();
            var seen = false;
            EventHandler<XREvent.XRUserEventArgs> onUser = (s, e) => seen |= e.NewState.Controllers.ContainsKey("right");
            XREvent.UserUpdated += onUser;
            // Switching the document to millimetres changes the size of the generated controller
            // geometry; it is switched back in finally for the later tests.
            studio.Doc.ModelUnitSystem = UnitSystem.Millimeters;
            try
            {
                Wait.For(() => ((studio.Phone.Clients[0].Properties.IncomingFeatures ?? 0) & FeatureFlags.UserFrames) != 0, "Rhino asking for user frames");
                var pose = new Schema.Transform { Translation = new Schema.Vector3 { X = 1, Y = 2, Z = 3 } };
                studio.Phone.SetUserState(new UserState
                {
                    Pose = pose,
                    Controllers = new Dictionary<string, Controller> { ["right"] = new Controller { Pose = pose } },
                    Hands = new Dictionary<string, Hand> { ["right"] = new Hand { Handedness = Schema.Handedness.Right } },
                });
                Wait.For(() => seen, "the controller");

                // tracked from their first update, before any listener was attached
                Assert.NotEqual(default, user.Hands["right"].TrackingStartTime);
                Assert.NotEqual(default, user.Controllers["right"].TrackingStartTime);
                Assert.NotEqual(default, user.Device.TrackingStartTime);
                // 0.1 m each side of the controller (at 1, 3, 2: the phone placed no model), in millimetres
                var box = user.Controllers["right"].ToGoo().Boundingbox;
                // The controller sits at Rhino (1, 3, 2) and the box reaches 100 mm (0.1 m) each
                // side. 1 - 100 gives -99 and 1 + 100 gives 101, and the same holds for the 3 and
                // 2 coordinates.
                Assert.Equal((new Point3d(-99, -97, -98), new Point3d(101, 103, 102)), (box.Min, box.Max));
                Mesh mesh = null;
                Assert.False(user.Device.ToGoo().CastTo(ref mesh));     // a phone without a model mesh
            }
            finally
            {
                XREvent.UserUpdated -= onUser;
                studio.Doc.ModelUnitSystem = UnitSystem.Meters;
            }
        }
    }
}
