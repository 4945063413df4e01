/*
 * Starts one shared test environment for the Grasshopper plug-in tests. It points the settings
 * folder at a fresh temporary directory and stores the discovery setting. It then opens a Rhino
 * document and runs Grasshopper's editor, with the plug-in loaded, on its own message-loop thread.
 * After that it starts a local signalling server on a free port, connects an XRSession and a phone
 * Session to one room, and blocks until each side sees the other over three open channels. The
 * helper methods marshal canvas and document work onto that UI thread through Editor.Invoke, so
 * tests touch Grasshopper only as the editor itself would.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Callaro.Networking;
using Callaro.Schema;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Callaro.RhinoCore.GrasshopperPlugin.Tests
{
    /// <summary>
    /// Tests marked with the "studio" collection share one Studio, built once before the first of
    /// them and disposed after the last.
    /// </summary>
    [CollectionDefinition("studio")]
    public class StudioCollection : ICollectionFixture<Studio> { }

    /// <summary>
    /// Grasshopper's editor on its own UI thread with the plug-in loaded, an XRSession holding the Rhino and
    /// Grasshopper documents, and a phone (a core-library Session) in the same room on a LocalServer on 127.0.0.1.
    /// LAN discovery stays off.
    /// </summary>
    public sealed class Studio : IDisposable
    {
        public readonly LocalServer Server = new LocalServer();
        public readonly RhinoDoc Rhino;
        public readonly XRSession Xr;
        public readonly Session Phone;
        /// <summary>The phone's environment document: its markers and scans.</summary>
        public readonly DocumentManager Environment;
        public GH_DocumentEditor Editor { get; private set; }
        /// <summary>
        /// Set by the constructor, so code without the fixture at hand can reach the most recently
        /// built Studio.
        /// </summary>
        public static Studio Instance { get; private set; }
        public Grasshopper.GUI.Canvas.GH_Canvas Canvas => Instances.ActiveCanvas;

        public Studio()
        {
            // Grasshopper's and Rhino's settings files go to a fresh folder, so no run sees another's toggles.
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "callaro-gh-" + Guid.NewGuid().ToString("N")));
            // The setting is written before the XRSession is built below, so it is already stored
            // when the session is created.
            PersistentSettings.FromPlugInId(new Guid("468A328B-20D9-494B-B9E1-CBE9F827D3A2")).SetBool("LocalSessionDiscovery", false);
            Rhino = StandInHost.NewDocument(UnitSystem.Meters);
            Instance = this;

            // The constructor blocks on this until the editor and its window handle exist; Ui and
            // Show call Editor.Invoke, which needs that handle.
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                Editor = new GH_DocumentEditor();
                Editor.CreateControl();
                // Reading Handle forces the window handle to be created on this thread, so later
                // Invoke calls from test threads run their delegates here.
                _ = Editor.Handle;
                Instances.ComponentServer.LoadAssembly(typeof(XRPluginInfo).Assembly);
                ready.Set();
                // Runs the message loop that services Invoke; without it every Ui call would block
                // forever.
                Application.Run();
            }) { IsBackground = true };
            // WinForms controls need a single-threaded apartment, and the apartment must be set
            // before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait();

            var port = Wait.FreePort();
            Server.Start(port);
            var url = $"ws://127.0.0.1:{port}/signal";
            // XRSession is built through its non-public three-string constructor with the room,
            // this side's session id and the server URL.
            Xr = (XRSession)typeof(XRSession).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string), typeof(string), typeof(string) }, null)
                .Invoke(new object[] { "room", "a-rhino", url });
            Assert.True(Xr.Session.Connect(Request("a-rhino", Schema.DeviceType.Rhino), CancellationToken.None).Result);

            Phone = new Session(url);
            Phone.SetProperties(new UserProperties { IncomingFeatures = FeatureFlags.SceneDocuments | FeatureFlags.UserFrames, OutgoingFeatures = FeatureFlags.UserFrames | FeatureFlags.EnvironmentDocuments });
            Environment = new DocumentManager("env-phone", new Document { Properties = new DocumentProperties { Type = DocumentType.Environment, Name = "phone" } }, null);
            Phone.AddDocument(Environment);
            Assert.True(Phone.Connect(Request("b-phone", Schema.DeviceType.iOS), CancellationToken.None).Result);
            // The setup counts as ready only when each side sees exactly one other client with
            // three open channels and has received that client's features.
            foreach (var session in new[] { Xr.Session, Phone })
                Wait.For(() => session.Clients.Length == 1 && session.Clients[0].Channels.Length == 3 && session.Clients[0].Channels.All(c => c.State == ChannelState.Open)
                    && session.Clients[0].Properties.IncomingFeatures != null, "clients, channels and properties");
            Wait.For(() => Xr.Users.Length == 1, "the phone user");
        }

        static ConnectionRequest Request(string id, Schema.DeviceType type) => new ConnectionRequest { session_id = id, room_id = "room", device_name = id, device_type = type };

        /// <summary>Runs on Grasshopper's UI thread, as the editor would.</summary>
        public T Ui<T>(Func<T> f) => (T)Editor.Invoke(f);
        public void Ui(Action a) => Editor.Invoke(a);

        /// <summary>A new definition shown on the canvas, so the plug-in mirrors it into the session.</summary>
        public GH_Document Show()
        {
            var doc = new GH_Document();
            Ui(() => Canvas.Document = doc);
            return doc;
        }

        public T Add<T>(GH_Document doc, T obj) where T : IGH_DocumentObject
        {
            Ui(() => doc.AddObject(obj, false));
            return obj;
        }

        /// <summary>
        /// Solving runs on the UI thread, and the call returns only after the delegate finishes.
        /// </summary>
        public void Solve(GH_Document doc) => Ui(() => doc.NewSolution(false));

        /// <summary>The phone's copy of a Grasshopper definition.</summary>
        public DocumentManager OnPhone(GH_Document doc)
            => Phone.Clients.FirstOrDefault()?.Documents.FirstOrDefault(d => d.DocumentId == XRDocumentManager.GetDocument(doc).DocumentId);

        /// <summary>Sends the phone's user state again and again (as a device streams it) until done.</summary>
        public void Stream(UserState state, Func<bool> done, string what)
            => Wait.For(() => { Phone.SetUserState(state); return done(); }, what);

        public static Schema.Transform At(float x, float y, float z) => new Schema.Transform { Translation = new Vector3 { X = x, Y = y, Z = z }, Rotation = new Vector4 { W = 1 } };

        /// <summary>
        /// Each float becomes four bytes in the machine's byte order, so Floats(1, 2) yields an
        /// 8-byte buffer.
        /// </summary>
        public static QuantizedArray Floats(params float[] values) => new QuantizedArray { ComponentType = ComponentType.Float32, Buffer = values.SelectMany(BitConverter.GetBytes).ToArray() };

        public static Interactor Pointer(Schema.InteractorType type, float x, bool pressed = false, string target = null)
            => new Interactor { Type = type, Pose = At(x, 0, 0), Length = 5, IsSelectActive = pressed, IsHoverActive = false, Handedness = Schema.Handedness.Right, TargetId = target };

        /// <summary>
        /// The sessions close before the server stops, and ExitThread then ends the UI thread's
        /// message loop; that thread is a background thread, so it cannot keep the process alive.
        /// </summary>
        public void Dispose()
        {
            Xr.Dispose();
            Phone.Dispose();
            Server.Stop();
            Ui(Application.ExitThread);
        }
    }
}
