/*
 * Tests two sessions joined through a LocalServer on a free loopback port. Room is a class fixture
 * shared by both SessionTests facts: it starts the server, joins a desktop and a phone session to
 * room "room", and its Dispose closes both sessions and then stops the server. The SessionTests
 * constructor waits until each side sees the other with three open channels and its properties.
 * The facts then check document sync in both directions and delivery of user state. ServerTests
 * runs its own server to check that a second join with an id already in use leaves the first
 * client in place.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Callaro;
using Callaro.Networking;
using Callaro.Schema;
using Xunit;

namespace Callaro.Tests
{
    /// <summary>A desktop session and a phone session joined through the project's LocalServer on 127.0.0.1.</summary>
    public class Room : IDisposable
    {
        public readonly LocalServer Server = new LocalServer();
        public readonly Session Desktop, Phone;

        public Room()
        {
            // FreePort binds port 0 on loopback, reads the port the system chose and releases it
            // again before Start binds it.
            var port = Wait.FreePort();
            Server.Start(port);
            var url = $"ws://127.0.0.1:{port}/signal";
            // The desktop sends scene documents and user frames but accepts only user frames; the
            // phone sends only user frames but accepts both, so documents flow from desktop to
            // phone.
            Desktop = Join(url, "a-desktop", DeviceType.Rhino, FeatureFlags.SceneDocuments | FeatureFlags.UserFrames, FeatureFlags.UserFrames);
            Phone = Join(url, "b-phone", DeviceType.iOS, FeatureFlags.UserFrames, FeatureFlags.SceneDocuments | FeatureFlags.UserFrames);
        }

        /// <summary>
        /// Properties are set before Connect, and the test fails unless Connect's task, blocked on
        /// through Result, yields true.
        /// </summary>
        internal static Session Join(string url, string id, DeviceType type, FeatureFlags outgoing, FeatureFlags incoming)
        {
            var session = new Session(url);
            session.SetProperties(new UserProperties { OutgoingFeatures = outgoing, IncomingFeatures = incoming });
            var request = new ConnectionRequest { session_id = id, room_id = "room", device_name = id, device_type = type };
            Assert.True(session.Connect(request, CancellationToken.None).Result);
            return session;
        }

        public void Dispose()
        {
            Desktop.Dispose();
            Phone.Dispose();
            Server.Stop();
        }
    }

    /// <summary>
    /// xUnit builds one Room for this class and hands it to every fact, so a document added in one
    /// fact stays in the session for the other.
    /// </summary>
    public class SessionTests : IClassFixture<Room>
    {
        readonly Room room;

        public SessionTests(Room room)
        {
            this.room = room;
            // No fact may read Clients[0] before this holds: exactly one peer, all three of its
            // channels open, and its properties received, as shown by non-null IncomingFeatures.
            foreach (var session in new[] { room.Desktop, room.Phone })
                Wait.For(() => session.Clients.Length == 1 && session.Clients[0].Channels.Length == 3
                    && session.Clients[0].Channels.All(c => c.State == ChannelState.Open)
                    && session.Clients[0].Properties.IncomingFeatures != null, "clients, channels and properties");
        }

        [Fact]
        public void DocumentSyncsBothWays()
        {
            var phoneSeen = room.Desktop.Clients[0];
            var desktopSeen = room.Phone.Clients[0];
            Assert.Equal(("b-phone", DeviceType.iOS, ClientConnectionState.Connected), (phoneSeen.Id, phoneSeen.DeviceType, phoneSeen.ConnectionState));
            // Each side's view of the peer's properties must match what that peer set locally.
            Assert.Equal(room.Desktop.LocalProperties.IncomingFeatures, desktopSeen.Properties.IncomingFeatures);
            Assert.Equal(room.Phone.LocalProperties.IncomingFeatures, phoneSeen.Properties.IncomingFeatures);

            var owned = new DocumentManager("doc", new Document { Properties = { Type = DocumentType.Scene, Name = "Model" } }, null);
            room.Desktop.AddDocument(owned);
            // Looked up afresh: a snapshot sent twice (AddDocument racing the scene requirement) replaces the copy
            DocumentManager Copy() => desktopSeen.Documents.SingleOrDefault();
            Wait.For(() => Copy() != null, "the document on the phone");
            Assert.Equal("Model", Copy().Document.Properties.Name);

            // The geometry is set before the node that names it through GeometryId "g", and the
            // wait below needs both to reach the copy.
            owned.SetGeometry("g", new Polyline { Vertices = new QuantizedArray { Buffer = new byte[] { 1, 2, 3 }, ComponentType = ComponentType.UnsignedByte } });
            owned.SetNode("n", new GeometryNode { GeometryId = "g", Color = new Color { R = 255, A = 255 } });
            Wait.For(() => Copy().Document.Nodes.ContainsKey("n") && Copy().Document.Geometry.ContainsKey("g"), "incremental changes");
            Assert.Equal(new byte[] { 1, 2, 3 }, ((Polyline)Copy().Document.Geometry["g"]).Vertices.Buffer);

            NodeEventArgs edit = null;
            owned.NodeSet += (s, e) => edit = e;
            // The edit is made on the phone's copy and carries only Visible = false. The owner
            // hears it through NodeSet. The check below shows GeometryId still "g", so the change
            // merges into the existing node instead of replacing it.
            Copy().SetNode("n", new GeometryNode { Visible = false });
            Wait.For(() => edit != null, "the remote edit at the owner");
            Assert.Equal(false, edit.Change.Visible);
            Assert.Equal(("g", false), (((GeometryNode)owned.Document.Nodes["n"]).GeometryId, owned.Document.Nodes["n"].Visible));
        }

        [Fact]
        public void UserStateReachesClientThatAskedForFrames()
        {
            var phoneSeen = room.Desktop.Clients[0];
            var pose = new Transform { Translation = new Vector3 { X = 1, Y = 2, Z = 3 } };
            room.Phone.SetUserState(new UserState { Timestamp = 7, Pose = pose });
            // UserState stays null until the first state arrives; the ?. keeps the check false
            // until then.
            Wait.For(() => phoneSeen.UserState?.Timestamp == 7, "the user state");
            Assert.Equal(pose.Translation, phoneSeen.UserState.Pose.Translation);
        }
    }

    public class ServerTests
    {
        [Fact]
        public void AClientJoiningWithATakenIdLeavesTheFirstConnected()
        {
            // A separate server keeps the repeatedly returning twin away from the Room fixture's
            // sessions.
            var server = new LocalServer();
            var port = Wait.FreePort();
            server.Start(port);
            var sessions = new System.Collections.Generic.List<Session>();
            // Every session is recorded so the finally block disposes it even when a wait times
            // out.
            Session Join(string id)
            {
                sessions.Add(Room.Join($"ws://127.0.0.1:{port}/signal", id, DeviceType.iOS, FeatureFlags.UserFrames, FeatureFlags.UserFrames));
                return sessions.Last();
            }
            try
            {
                var desktop = Join("a-desktop");
                Join("b-phone");
                Wait.For(() => desktop.Clients.Length == 1, "the phone");
                var phone = desktop.Clients[0];

                // The server refuses the twin, which comes back again and again (each time with new ICE credentials).
                var twin = Join("b-phone").ConnectionManager;
                Wait.For(() => twin.IceCredentials != null, "the twin's credentials");
                var first = twin.IceCredentials;
                // Passes once the credentials differ from the first value seen, which happens
                // after the refused twin comes back.
                Wait.For(() => twin.IceCredentials != first, "the refused twin to come back");

                // A new id must still be admitted while the twin keeps retrying, and the original
                // phone object must remain in the desktop's list.
                Join("c-phone");
                Wait.For(() => desktop.Clients.Any(c => c.Id == "c-phone"), "the next phone");
                Assert.Contains(phone, desktop.Clients);
            }
            finally
            {
                foreach (var session in sessions) session.Dispose();
                server.Stop();
            }
        }
    }
}
