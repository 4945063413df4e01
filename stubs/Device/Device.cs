// Stands in for a phone/headset app (the XR device side of a session). Devices are not rebuilt: this
// console program joins a room through the signaling server with the project's own core library (005),
// prints the documents, nodes, geometry, parameters and users it receives, and sends what it is told on
// standard input, one command a line: properties, user state (pose, hands, gaze, pointers), environment
// scans and markers, node edits and parameter changes, and where it placed the received model in its room.
// Coordinates are the device's: metres, Y up. With `lan` it finds the session on the local network (LAN
// discovery, which multicasts: run it only inside a private network namespace) and joins it with its link.
// Usage: Callaro.Device <callaro://?r=ROOM[&h=URL] [URL] | URL ROOM | lan [URL]> [name] [deviceType]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Callaro;
using Callaro.Networking;
using Callaro.Schema;
using Microsoft.Extensions.Logging;

static class Device
{
    const string Help = "commands: props <in-flags> [out-flags] | pose x y z [dx dy dz] | place x y z [yawDegrees] | hand left|right x y z|off | gaze x y z [dx dy dz]"
        + " | pointer <id> x y z [dx dy dz] | press <id> [nodeId] | release <id> | tap <id> [nodeId] | hover <id> <nodeId>|off"
        + " | marker <label> x y z [side] | scan-mesh <id> x y z x y z x y z ... | scan-points <id> x y z ..."
        + " | move <nodeId> dx dy dz | hide <nodeId> | show <nodeId> | param <id> <value> | list | wait <seconds> [id] | quit";

    static readonly object Gate = new object();
    static readonly Dictionary<string, Interactor> pointers = new Dictionary<string, Interactor>();
    static readonly Dictionary<string, Hand> hands = new Dictionary<string, Hand>();
    static readonly Dictionary<string, string> lastState = new Dictionary<string, string>();
    static Session session;
    static DocumentManager environment;
    static Transform pose, placed;

    static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        if (args.Length == 0) { Console.Error.WriteLine("usage: Callaro.Device <callaro://?r=ROOM[&h=URL] [URL] | URL ROOM | lan [URL]> [name] [deviceType]"); return 2; }
        LogFactory.Set(new ErrorLog());

        // The room is what the connection string (the QR code) names; h carries a non-default signaling URL.
        var rest = new Queue<string>(args);
        string url = null, room, first = rest.Dequeue();
        if (first == "lan")
        {
            if (rest.Count > 0 && rest.Peek().Contains("://")) url = rest.Dequeue();
            first = FindNearby();
        }
        if (first.StartsWith("callaro:"))
        {
            var data = new ConnectionData().FromQueryString(first.Substring(first.IndexOf('?')));
            room = data.PrimaryValue;
            url = data.TryGetValue("h", out var h) ? h : url ?? rest.Dequeue();
        }
        else { url = first; room = rest.Dequeue(); }
        var name = rest.Count > 0 ? rest.Dequeue() : "Device";
        var type = rest.Count > 0 ? (DeviceType)Enum.Parse(typeof(DeviceType), rest.Dequeue(), true) : DeviceType.Android;

        var id = Guid.NewGuid().ToString();
        session = new Session(url);
        session.StateChanged += (s, e) => Print("session " + session.State);
        session.ClientConnected += (s, e) => OnClient(e.Client);
        session.ClientDisconnected += (s, e) => Print($"user - {e.Client.Name} ({e.Client.DeviceType}) {e.Client.Id}");
        // A device wants the scene documents and the others' user frames, and sends its frames and environment.
        session.SetProperties(new UserProperties { IncomingFeatures = FeatureFlags.SceneDocuments | FeatureFlags.UserFrames, OutgoingFeatures = FeatureFlags.UserFrames | FeatureFlags.EnvironmentDocuments });
        environment = new DocumentManager("env-" + id, new Document { Properties = new DocumentProperties { Type = DocumentType.Environment, Name = name } }, null);
        session.AddDocument(environment);

        Print($"device {name} ({type}) {id} joining room {room} at {url}");
        var request = new ConnectionRequest { session_id = id, room_id = room, device_name = name, device_type = type, device_id = id, device_model = type.ToString(), app_name = "Callaro device stand-in", app_version = "1.0", operating_system = Environment.OSVersion.ToString() };
        if (!session.Connect(request, CancellationToken.None).Result) { Print("unable to connect"); return 1; }

        // Like a real device, the user state streams: it is sent again once a second.
        using (new Timer(_ => { lock (Gate) SendState(); }, null, 1000, 1000))
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0 || a[0].StartsWith("#")) continue;
                if (a[0] == "quit") break;
                try
                {
                    if (a[0] == "wait") Wait(F(a[1]), a.Length > 2 ? a[2] : null);
                    else lock (Gate) Run(a);
                }
                catch (Exception ex) { Print("error: " + (ex is IndexOutOfRangeException ? "missing arguments; " + Help : ex.Message)); }
            }
        }
        session.Dispose();
        return 0;
    }

    static void Run(string[] a)
    {
        switch (a[0])
        {
            case "props":
                session.SetProperties(new UserProperties { IncomingFeatures = Flags(a[1]), OutgoingFeatures = a.Length > 2 ? Flags(a[2]) : (FeatureFlags?)null });
                Print($"props in={session.LocalProperties.IncomingFeatures} out={session.LocalProperties.OutgoingFeatures}");
                return;
            case "pose": pose = Pose(a, 1); break;
            case "place":
                var yaw = a.Length > 4 ? F(a[4]) : 0;
                placed = Place(Vec(a, 1), yaw);
                var scenes = SceneIds();
                Print($"placed the model at {V(Vec(a, 1))} turned {yaw:0.###} degrees in " + (scenes.Length == 0 ? "the scene documents to come" : "scene documents " + string.Join(", ", scenes)));
                break;
            case "hand":
                if (a[2] == "off") hands.Remove(a[1]);
                else
                {
                    // 26 joints: palm, wrist, then the thumb (4) and four fingers (5 each) reaching forward (+Z).
                    var palm = Vec(a, 2);
                    Vector3 Joint(int i) => i < 2 ? new Vector3 { X = palm.X, Y = palm.Y, Z = palm.Z - 0.05f * i }
                        : new Vector3 { X = palm.X + 0.02f * ((i < 6 ? 0 : (i - 6) / 5 + 1) - 2), Y = palm.Y, Z = palm.Z + 0.02f * (1 + (i < 6 ? i - 2 : (i - 6) % 5)) };
                    hands[a[1]] = new Hand { Type = HandType.ArticulatedHand, Handedness = a[1] == "left" ? Handedness.Left : Handedness.Right, Joints = Enumerable.Range(0, 26).Select(Joint).ToArray() };
                }
                break;
            case "gaze": pointers["gaze"] = new Interactor { Type = InteractorType.Gaze, Pose = Pose(a, 1), Length = 5, IsSelectActive = false, IsHoverActive = false }; break;
            case "pointer": Pointer(a[1]).Pose = Pose(a, 2); break;
            case "press": Press(a, true); break;
            case "release": Press(a, false); break;
            case "tap": Press(a, true); SendState(); Thread.Sleep(50); Press(a, false); break;
            case "hover":
                var hover = Pointer(a[1]);
                hover.IsHoverActive = a[2] != "off";
                Target(hover, a[2] == "off" ? null : a[2]);
                break;

            // Markers and scans go in this device's environment document, which the host reads per user.
            case "marker":
                environment.SetNode("marker-" + a[1], new TrackableNode { Label = a[1], TrackableType = TrackableType.QRCode, SideLength = a.Length > 5 ? F(a[5]) : 0.1f, Transform = new Transform { Translation = Vec(a, 2), Rotation = new Vector4 { W = 1 } }, Visible = true });
                return;
            case "scan-mesh":
            case "scan-points":
                var points = Enumerable.Range(0, (a.Length - 2) / 3).Select(i => Vec(a, 2 + 3 * i)).ToArray();
                IGeometry scan = a[0] == "scan-points" ? new Points { Vertices = Floats(points) }
                    // The vertices are a polygon, triangulated as a fan from the first one.
                    : (IGeometry)new Mesh { Vertices = Floats(points), Triangles = Indices(Enumerable.Range(1, points.Length - 2).SelectMany(i => new[] { 0, i, i + 1 })) };
                environment.SetGeometry(a[1], scan);
                environment.SetNode(a[1], new GeometryNode { GeometryId = a[1], Transform = new Transform { Translation = new Vector3() }, Visible = true });
                return;

            // Edits of the received documents go back to their owner as partial nodes and parameters.
            case "move":
                var (moved, node) = Find(a[1], d => d.Nodes);
                var at = node.Transform?.Translation ?? new Vector3();
                var by = Vec(a, 2);
                var move = (INode)Activator.CreateInstance(node.GetType());
                move.Transform = new Transform { Translation = new Vector3 { X = at.X + by.X, Y = at.Y + by.Y, Z = at.Z + by.Z } };
                moved.SetNode(a[1], move);
                Print("sent " + Describe(a[1], node));
                return;
            case "hide":
            case "show":
                var (shown, old) = Find(a[1], d => d.Nodes);
                var edit = (INode)Activator.CreateInstance(old.GetType());
                edit.Visible = a[0] == "show";
                shown.SetNode(a[1], edit);
                Print("sent " + Describe(a[1], old));
                return;
            case "param":
                var (owner, p) = Find(a[1], d => d.Parameters);
                var v = a[2];
                owner.SetParameter(a[1], p switch
                {
                    Slider _ => new Slider { Value = F(v) },
                    Toggle _ => new Toggle { State = v == "true" || v == "on" || v == "1" },
                    Button b => new Button { Count = (b.Count ?? 0) + 1 },
                    Select s => new Select { Index = int.TryParse(v, out var i) ? i : Array.IndexOf(s.Values, v) },
                    _ => throw new ArgumentException("unknown parameter type " + p.GetType().Name),
                });
                Print("sent " + Param(a[1], p));
                return;
            case "list": List(); return;
            default: throw new ArgumentException($"unknown command {a[0]}; {Help}");
        }
        SendState();
    }

    // Waits the given seconds, or less once a node, parameter or user of the given id or name has arrived.
    static void Wait(float seconds, string id)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        bool Arrived() { lock (Gate) return session.Clients.Any(c => c.Id == id || c.Name == id || c.Documents.Any(d => d.Document.Nodes.ContainsKey(id) || d.Document.Parameters.ContainsKey(id))); }
        while (DateTime.Now < until && !(id != null && Arrived())) Thread.Sleep(50);
        if (id != null) Print(Arrived() ? "arrived " + id : "timed out waiting for " + id);
    }

    static void SendState()
    {
        if (pose == null && placed == null && pointers.Count == 0 && hands.Count == 0) return;
        session.SetUserState(new UserState
        {
            Timestamp = Environment.TickCount,
            Pose = pose,
            Interactors = new Dictionary<string, Interactor>(pointers),
            Hands = new Dictionary<string, Hand>(hands),
            // The placement holds for every scene document received, also those received after the place command.
            DocumentTransforms = placed == null ? null : SceneIds().ToDictionary(id => id, id => placed),
        });
    }

    static string[] SceneIds() => session.Clients.SelectMany(c => c.Documents).Where(d => d.Document.Properties?.Type == DocumentType.Scene).Select(d => d.DocumentId).Distinct().ToArray();

    // Waits for the first session that a host announces on the local network and returns its link.
    static string FindNearby()
    {
        Print("looking for a session on the local network");
        var found = new TaskCompletionSource<NearbySession>();
        using (var finder = new SessionFinder())
        {
            finder.OnSessionFound += s => found.TrySetResult(s);
            var nearby = found.Task.Result;
            Print($"found session {nearby} {nearby.Link}");
            return nearby.Link;
        }
    }

    // A pointer named left or right is a hand ray, any other a touch ray, starting at the device.
    static Interactor Pointer(string id)
    {
        if (!pointers.TryGetValue(id, out var p))
        {
            var side = id == "left" ? Handedness.Left : id == "right" ? Handedness.Right : Handedness.Unset;
            pointers[id] = p = new Interactor { Type = side == Handedness.Unset ? InteractorType.TouchRay : InteractorType.HandRay, Handedness = side, Pose = pose ?? new Transform { Translation = new Vector3(), Rotation = new Vector4 { W = 1 } }, Length = 5, IsSelectActive = false, IsHoverActive = false };
        }
        return p;
    }

    static void Press(string[] a, bool down)
    {
        var p = Pointer(a[1]);
        p.IsSelectActive = down;
        if (a.Length > 2) Target(p, a[2]);
    }

    static void Target(Interactor p, string nodeId)
    {
        p.TargetId = nodeId;
        p.TargetOwnerId = nodeId == null ? null : session.Clients.FirstOrDefault(c => c.Documents.Any(d => d.Document.Nodes.ContainsKey(nodeId)))?.Id;
    }

    static (DocumentManager, T) Find<T>(string id, Func<Document, Dictionary<string, T>> table)
    {
        foreach (var dm in session.Clients.SelectMany(c => c.Documents))
            if (table(dm.Document).TryGetValue(id, out var found)) return (dm, found);
        throw new ArgumentException("nothing received with id " + id);
    }

    #region Printing what arrives

    static void OnClient(Client c)
    {
        Print($"user + {c.Name} ({c.DeviceType}) {c.Id}");
        c.PropertiesSet += (s, e) => Print($"user {c.Name} properties in={c.Properties.IncomingFeatures} out={c.Properties.OutgoingFeatures}");
        c.UserStateSet += (s, e) =>
        {
            lock (Gate)
            {
                var text = State(c.UserState);
                if (lastState.TryGetValue(c.Id, out var last) && last == text) return;
                lastState[c.Id] = text;
                Print($"user {c.Name} state {text}");
            }
        };
        c.DocumentRemoved += (s, e) => Print($"doc - {e.Document.DocumentId}");
        c.DocumentAdded += (s, e) =>
        {
            var dm = e.Document;
            var d = dm.Document;
            lock (Gate)
            {
                Print($"doc + {dm.DocumentId} {d.Properties?.Type} \"{d.Properties?.Name}\" from {c.Name}: {d.Nodes.Count} nodes, {d.Geometry.Count} geometry, {d.Materials.Count} materials, {d.Textures.Count} textures, {d.Parameters.Count} parameters");
                dm.NodeSet += (_, n) => Print((n.Object == null ? "node - " + n.ObjectId : (ReferenceEquals(n.Object, n.Change) ? "node + " : "node ~ ") + Describe(n.ObjectId, n.Object)) + $" [{n.DocumentId}]");
                dm.GeometrySet += (_, g) => Print($"geometry {(g.Object == null ? "-" : "+")} {g.ObjectId} {Geometry(g.Object)} [{g.DocumentId}]");
                dm.ParameterSet += (_, p) => Print(p.Object == null ? "param - " + p.ObjectId : "param " + Param(p.ObjectId, p.Object));
                dm.DocumentPropertiesSet += (_, p) => Print($"doc ~ {p.DocumentId} \"{p.Object?.Name}\" active layer {p.Object?.ActiveLayerId}");
                // Replays the received document through the handlers above, parents before children.
                dm.RaiseEvents();
            }
        };
    }

    static void List()
    {
        Print($"session {session.State}, me {session.LocalProperties.IncomingFeatures}/{session.LocalProperties.OutgoingFeatures}, {session.ClientCount} other users");
        foreach (var c in session.Clients)
        {
            Print($"user {c.Name} ({c.DeviceType}) {c.Id} {c.ConnectionState} in={c.Properties.IncomingFeatures} out={c.Properties.OutgoingFeatures} state {State(c.UserState)}");
            foreach (var dm in c.Documents)
            {
                var d = dm.Document;
                Print($"  doc {dm.DocumentId} {d.Properties?.Type} \"{d.Properties?.Name}\": {d.Nodes.Count} nodes, {d.Geometry.Count} geometry, {d.Materials.Count} materials, {d.Parameters.Count} parameters");
                foreach (var n in d.Nodes)
                    Print("    node " + Describe(n.Key, n.Value) + (n.Value is GeometryNode g && d.Geometry.TryGetValue(g.GeometryId ?? n.Key, out var geo) ? " " + Geometry(geo) : ""));
                foreach (var p in d.Parameters) Print("    param " + Param(p.Key, p.Value));
            }
        }
        Print($"my environment: {string.Join(", ", environment.Document.Nodes.Select(n => Describe(n.Key, n.Value)))}");
    }

    static string Describe(string id, INode n)
    {
        var text = $"{n.GetType().Name} {id}";
        if (n is LayerNode layer) text += $" \"{layer.Name}\"";
        if (n is AnchorNode anchor) text += $" \"{anchor.Label}\"";
        if (n is TrackableNode trackable) text += $" \"{trackable.Label}\" {trackable.TrackableType}";
        if (n is GeometryNode geometry) text += $" geometry {geometry.GeometryId}";
        return text + $" parent {n.ParentId ?? "-"} visible {n.Visible} at {V(n.Transform?.Translation)}";
    }

    static string Geometry(IGeometry g) => g switch
    {
        Mesh m => $"Mesh {Count(m.Vertices, 3)} vertices {Count(m.Triangles, 3)} triangles",
        Points p => $"Points {Count(p.Vertices, 3)}",
        Polyline l => $"Polyline {Count(l.Vertices, 3)} vertices",
        Text t => $"Text \"{t.Content}\"",
        null => "",
        _ => g.GetType().Name,
    };

    static string Param(string id, IParameter p) => $"{id} {p.GetType().Name} \"{p.Name}\" " + p switch
    {
        Slider s => $"{s.Value} [{s.Min}..{s.Max}] step {s.Step}",
        Toggle t => $"{t.State}",
        Button b => $"pressed {b.Count ?? 0}",
        Select s => $"{s.Index} of [{string.Join(", ", s.Values ?? new string[0])}]",
        _ => "",
    };

    static string State(UserState u) => u == null ? "none" : $"pose {V(u.Pose?.Translation)}"
        + string.Concat((u.Interactors ?? new Dictionary<string, Interactor>()).Select(i => $", {i.Key} {i.Value.Type}{(i.Value.IsSelectActive == true ? " pressed" : "")}{(i.Value.IsHoverActive == true ? " hovering" : "")}{(i.Value.TargetId != null ? " on " + i.Value.TargetId : "")}"))
        + $", hands [{string.Join(" ", (u.Hands ?? new Dictionary<string, Hand>()).Keys)}]";

    static string V(Vector3? v) => v is Vector3 p ? $"({p.X:0.###} {p.Y:0.###} {p.Z:0.###})" : "-";

    static int Count(QuantizedArray q, int dims) => q?.Buffer == null ? 0 : q.Buffer.Length / (q.ComponentType == ComponentType.UnsignedByte ? 1 : q.ComponentType == ComponentType.UnsignedShort ? 2 : 4) / dims;

    static void Print(string line) { lock (Gate) Console.WriteLine(line); }

    #endregion

    #region Parsing and packing

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static FeatureFlags Flags(string s) => (FeatureFlags)Enum.Parse(typeof(FeatureFlags), s, true);

    static Vector3 Vec(string[] a, int i) => new Vector3 { X = F(a[i]), Y = F(a[i + 1]), Z = F(a[i + 2]) };

    // A pose looks along +Z (the device's forward) unless a direction is given: the rotation turns +Z onto it.
    static Transform Pose(string[] a, int i)
    {
        var t = new Transform { Translation = Vec(a, i), Rotation = new Vector4 { W = 1 } };
        if (a.Length < i + 6) return t;
        var d = Vec(a, i + 3);
        var length = (float)Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        var q = new Vector4 { X = -d.Y / length, Y = d.X / length, Z = 0, W = 1 + d.Z / length };
        var norm = (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.W * q.W);
        t.Rotation = norm < 1e-6f ? new Vector4 { Y = 1 } : new Vector4 { X = q.X / norm, Y = q.Y / norm, W = q.W / norm };
        return t;
    }

    // The model is put down with its origin at the given room point, turned by yaw degrees about the room's up
    // axis (Y; positive turns +Z toward +X). Rhino maps the device's room coordinates into the document with
    // this transform, so it is the placement's inverse: the room seen from the model.
    static Transform Place(Vector3 at, float yawDegrees)
    {
        var yaw = yawDegrees * Math.PI / 180;
        float cos = (float)Math.Cos(yaw), sin = (float)Math.Sin(yaw);
        return new Transform
        {
            Translation = new Vector3 { X = -(at.X * cos - at.Z * sin), Y = -at.Y, Z = -(at.X * sin + at.Z * cos) },
            Rotation = new Vector4 { Y = -(float)Math.Sin(yaw / 2), W = (float)Math.Cos(yaw / 2) },
        };
    }

    static QuantizedArray Floats(Vector3[] points) => new QuantizedArray
    {
        ComponentType = ComponentType.Float32,
        Buffer = points.SelectMany(p => new[] { p.X, p.Y, p.Z }).SelectMany(BitConverter.GetBytes).ToArray(),
    };

    static QuantizedArray Indices(IEnumerable<int> indices) => new QuantizedArray
    {
        ComponentType = ComponentType.UnsignedInteger,
        Buffer = indices.SelectMany(i => BitConverter.GetBytes((uint)i)).ToArray(),
    };

    #endregion

    // Warnings and errors of the core library go to standard error (CALLARO_DEVICE_LOG=Debug shows more).
    class ErrorLog : ILoggerFactory, ILogger
    {
        static readonly LogLevel Level = Enum.TryParse(Environment.GetEnvironmentVariable("CALLARO_DEVICE_LOG"), out LogLevel l) ? l : LogLevel.Warning;
        /// <summary>
        /// Every category gets this same logger, and AddProvider drops its argument, so all output
        /// goes only to standard error. This differs from the LoggerFactory of
        /// Microsoft.Extensions.Logging, which keeps each added provider and writes each category's
        /// messages through them.
        /// </summary>
        public ILogger CreateLogger(string category) => this;
        public void AddProvider(ILoggerProvider provider) { }
        public void Dispose() { }
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel level) => level >= Level;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception e, Func<TState, Exception, string> format)
        {
            if (IsEnabled(level)) Console.Error.WriteLine($"[{level}] {format(state, e)}");
        }
    }
}
