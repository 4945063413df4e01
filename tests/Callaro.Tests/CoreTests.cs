/*
 * Tests the core library without Rhino. Session files are saved to a stream and loaded back,
 * keeping only scene documents and treating untyped ones as scenes. The licence service is checked
 * with a refusing HTTP stub, and connection links are built and parsed. Messages are fragmented
 * and gzipped by Packager and reassembled. Merger merges nodes and returns the diff, and Debouncer
 * batches actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Callaro;
using Callaro.Schema;
using Xunit;

namespace Callaro.Tests
{
    public class CoreTests
    {
        static DocumentManager SceneDocument()
        {
            // One geometry, one node referencing it and one material are enough to check that each
            // collection survives saving.
            var dm = new DocumentManager("doc", new Document { Properties = { Type = DocumentType.Scene, Name = "Model" } }, null);
            dm.SetGeometry("g", new Text { Content = "hello", Height = 2 });
            dm.SetNode("n", new GeometryNode { GeometryId = "g", Interactions = InteractionType.Move });
            dm.SetMaterial("m", new PbrMetallicRoughness { Metallic = 10 });
            return dm;
        }

        [Fact]
        public async Task SaveAndLoadRoundTripSceneDocuments()
        {
            // The session is never connected; Save works from the documents added to it.
            var session = new Session("ws://127.0.0.1:1/signal");
            session.AddDocument(SceneDocument());
            // The environment document is added too, yet only one document comes back, so Save
            // writes scene documents alone.
            session.AddDocument(new DocumentManager("env", new Document { Properties = { Type = DocumentType.Environment } }, null));
            var file = new MemoryStream();
            await session.Save(file);

            file.Position = 0;
            Assert.True(Serialization.Load(file, out var loaded));
            var doc = Assert.Single(loaded).Value.Document;
            Assert.Equal("Model", doc.Properties.Name);
            Assert.Equal("hello", ((Text)doc.Geometry["g"]).Content);
            Assert.Equal(InteractionType.Move, ((GeometryNode)doc.Nodes["n"]).Interactions);
            Assert.Equal((byte?)10, ((PbrMetallicRoughness)doc.Materials["m"]).Metallic);
        }

        [Fact]
        public async Task ADocumentWithoutATypeIsSavedAsAScene()
        {
            // The Grasshopper plug-in's document gives no type.
            var session = new Session("ws://127.0.0.1:1/signal");
            // The Document has no Properties.Type, and the load below still finds it.
            var grasshopper = new DocumentManager("gh", new Document(), null);
            grasshopper.SetGeometry("g", new Text { Content = "dot" });
            session.AddDocument(grasshopper);
            var file = new MemoryStream();
            await session.Save(file);

            file.Position = 0;
            Assert.True(Serialization.Load(file, out var loaded));
            Assert.Equal("dot", ((Text)Assert.Single(loaded).Value.Document.Geometry["g"]).Content);
        }

        [Fact]
        public async Task SaveWithoutSceneDocumentsThrowsAndLoadRejectsOtherFiles()
        {
            // Save needs at least one scene document. Load rejects a stream that is not a saved
            // session file by throwing rather than by returning false.
            await Assert.ThrowsAsync<ArgumentException>(() => new Session("ws://127.0.0.1:1/signal").Save(new MemoryStream()));
            Assert.Throws<ArgumentException>(() => Serialization.Load(new MemoryStream(new byte[20]), out _));
        }

        [Fact]
        public async Task RefusingLicenceServiceGivesFailure()
        {
            // A one-shot HttpListener stub answers with 403 and an invalid-licence body, and it
            // records the session_id query value that FetchAuthStatus sent.
            var port = Wait.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/license/");
            listener.Start();
            string asked = null;
            var serve = Task.Run(() =>
            {
                var context = listener.GetContext();
                asked = context.Request.QueryString["session_id"];
                var body = Encoding.UTF8.GetBytes("{\"license\":\"invalid\",\"message\":\"No licence.\"}");
                context.Response.StatusCode = 403;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });

            var answer = await Session.FetchAuthStatus($"http://127.0.0.1:{port}/license/", "s1", false, CancellationToken.None);
            // The stub's task is awaited before reading asked and stopping the listener.
            await serve;
            listener.Stop();
            Assert.Equal("s1", asked);
            Assert.False(answer.Success);
            Assert.Equal(AuthResponse.LicenseType.invalid, answer.License);
        }

        [Fact]
        public void ConnectionLinkBuildsAndParses()
        {
            var link = new ConnectionData("room 1");
            link.AddValue("h", "127.0.0.1");
            var text = link.ToString();
            // The built link uses the callaro scheme with the primary value and the extra
            // key/value pairs in the query.
            Assert.StartsWith("callaro://?", text);

            var parsed = new ConnectionData().FromUri(text);
            Assert.Equal("room 1", parsed.PrimaryValue);
            Assert.True(parsed.TryGetValue("h", out var host) && host == "127.0.0.1");
            // After ToString the link rejects further values with InvalidOperationException. A
            // bare query string holding only h is rejected with ArgumentException.
            Assert.Throws<InvalidOperationException>(() => link.AddValue("k", "x"));
            Assert.Throws<ArgumentException>(() => new ConnectionData().FromQueryString("?h=127.0.0.1"));
        }

        static IMessage Message(byte[] buffer) => new DocumentActionsMessage
        {
            Id = "doc",
            Actions = new IDocumentAction[] { new SetGeometryAction { Id = "g", Geometry = new Points { Vertices = new QuantizedArray { Buffer = buffer } } } }
        };

        /// <summary>
        /// A fresh Packager per call feeds packets in order. MessageReady may come later, so the
        /// result is awaited before the buffer is read back out of the Points geometry.
        /// </summary>
        static byte[] Reassemble(byte[][] packets)
        {
            var packager = new Packager();
            IMessage received = null;
            packager.MessageReady += (s, m) => received = m;
            foreach (var packet in packets) packager.Assemble(packet);
            Wait.For(() => received != null, "the reassembled message");
            var action = (SetGeometryAction)((DocumentActionsMessage)received).Actions[0];
            return ((Points)action.Geometry).Vertices.Buffer;
        }

        [Fact]
        public void LargeMessageSplitsIntoOrderedFragments()
        {
            // 40,000 seeded random bytes are kept uncompressed. The test expects type bytes 1, 1,
            // 2: two fragments of one type, then a final one of another, each at most 15,000
            // bytes.
            var buffer = new byte[40_000];
            new Random(1).NextBytes(buffer);
            var packets = Packager.Fragment(Message(buffer), gzip: false);
            Assert.Equal(new byte[] { 1, 1, 2 }, packets.Select(p => p[0]));
            Assert.All(packets, p => Assert.True(p.Length <= 15_000));
            Assert.Equal(buffer, Reassemble(packets));
        }

        [Fact]
        public void GzipPacksRepetitiveMessageIntoOnePacket()
        {
            var buffer = new byte[40_000];
            // With gzip left at its default, 40,000 zero bytes compress into a single CompleteGZip
            // packet under 1,000 bytes.
            var packet = Assert.Single(Packager.Fragment(Message(buffer)));
            Assert.Equal((byte)Packager.PackageType.CompleteGZip, packet[0]);
            Assert.True(packet.Length < 1_000);
            Assert.Equal(buffer, Reassemble(new[] { packet }));
        }

        [Fact]
        public void MergeKeepsOnlyChangedValuesInTheDiff()
        {
            var scale = new Vector3 { X = 2, Y = 2, Z = 2 };
            var current = new GeometryNode { GeometryId = "g", Visible = true, Transform = new Transform { Scale = scale } };
            var moved = new Vector3 { X = 1 };

            var diff = Merger.MergeIntoAndDiff(new GeometryNode { Visible = false, Transform = new Transform { Translation = moved } }, ref current);
            // The diff holds only what changed: Visible and the new translation. GeometryId and
            // Scale were not given, so they are null. The merged current keeps "g" and the old
            // scale.
            Assert.Equal((null, false, moved, (Vector3?)null), (diff.GeometryId, diff.Visible, diff.Transform.Translation, diff.Transform.Scale));
            Assert.Equal(("g", false, moved, (Vector3?)scale), (current.GeometryId, current.Visible, current.Transform.Translation, current.Transform.Scale));
            // Merging a value identical to the current one returns null, meaning there is nothing
            // to send.
            Assert.Null(Merger.MergeIntoAndDiff(new GeometryNode { GeometryId = "g" }, ref current));

            INode layer = new LayerNode { Name = "L" };
            // When the incoming node is a different type, the existing LayerNode is replaced by
            // the incoming object itself, and that same object is returned as the diff.
            var replaced = Merger.MergeIntoAndDiff<INode>(current, ref layer);
            Assert.Same(current, layer);
            Assert.Same(current, replaced);
        }

        [Fact]
        public void ThrottleSendsActionsOfOneWindowAsOneBatch()
        {
            var batches = new List<int[]>();
            // Actions added within one 1000 ms window arrive as a single batch. 4 comes after the
            // first batch was sent, so it forms a second batch.
            var debouncer = new Debouncer<int>(1000, true, list => { lock (batches) batches.Add(list.ToArray()); });
            debouncer.AddAction(1);
            debouncer.AddAction(2, 3);
            Wait.For(() => batches.Count == 1, "the first batch");
            debouncer.AddAction(4);
            Wait.For(() => batches.Count == 2, "the second batch");
            Assert.Equal(new[] { 1, 2, 3 }, batches[0]);
            Assert.Equal(new[] { 4 }, batches[1]);
        }

        [Fact]
        public void ReleaseSendsAtOnceAndAFailedBatchStopsNoLaterOne()
        {
            var batches = new List<int[]>();
            // The 60 s window never elapses during the test, so only ReleasePendingActions sends.
            // The first batch throws, and the second must still be delivered.
            var debouncer = new Debouncer<int>(60_000, true, list =>
            {
                lock (batches) batches.Add(list.ToArray());
                if (list[0] == 1) throw new InvalidOperationException("Data channel document is not open.");
            });
            debouncer.AddAction(1);
            debouncer.ReleasePendingActions();
            Assert.True(SpinWait.SpinUntil(() => batches.Count == 1, 5000), "the released batch");
            debouncer.AddAction(2);
            debouncer.ReleasePendingActions();
            Assert.True(SpinWait.SpinUntil(() => batches.Count == 2, 5000), "the batch after the failed one");
            Assert.Equal(new[] { 2 }, batches[1]);
        }
    }
}
