using Callaro.Networking;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Callaro
{
    public class LocalServer
    {

        public class SignalingBehaviour : WebSocketBehavior
        {
            private static ILogger Log = LogFactory.CreateLogger<SignalingBehaviour>();

            /// <summary>
            /// Set by the factory lambda in Start; OnOpen, OnClose and OnMessage all call back into
            /// it.
            /// </summary>
            public LocalServer Owner;
            /// <summary>
            /// Stays null until OnOpen has parsed the query string, so OnClose uses it to tell
            /// whether registration was attempted at all.
            /// </summary>
            public ClientInfo ClientInfo { get; private set; }

            protected override void OnClose(CloseEventArgs e)
            {
                if (ClientInfo != null)
                {
                    Owner.OnClientDisconnected(this);
                }
            }

            protected override void OnError(ErrorEventArgs e)
            {
                Log.LogError("Websocket error: " + e.Message);
                Log.LogError(e.Exception?.ToString() ?? "No exception.");
            }

            protected override void OnOpen()
            {
                try
                {
                    var session_id = Context.QueryString["session_id"];
                    var deviceName = Context.QueryString["device_name"];

                    // device_type must match a DeviceType name, ignoring case; if it is missing or
                    // unknown, TryParse fails and the connection is refused.
                    if (string.IsNullOrEmpty(session_id) 
                        || string.IsNullOrEmpty(deviceName)
                        || !Enum.TryParse(Context.QueryString["device_type"], true, out Callaro.Schema.DeviceType deviceType)
                        )
                    {
                        // Throwing lands in the catch below, so a malformed query never reaches
                        // SendIceCredentials or registration.
                        throw new ArgumentException("Unable to parse query string");
                    }

                    this.ClientInfo = new ClientInfo()
                    {
                        device_name = deviceName,
                        session_id = session_id,
                        device_type = deviceType
                    };

                    // For WebRTC to work, we need to provide the STUN servers and any TURN
                    // relay servers.
                    SendIceCredentials();

                    // Now this client is ready to be registered and used as a peer.
                    Owner.OnClientConnected(this);
                }
                catch (Exception ex)
                {
                    Log.LogError("Unable to initialize connection.");
                    Log.LogError(ex.ToString());
                    // Closing from inside OnOpen leads to OnClose; if parsing failed, ClientInfo
                    // is still null and nothing is unregistered.
                    Sessions.CloseSession(ID);
                }
            }

            /// <summary>
            /// Messages go out as JSON text frames; Send throws InvalidOperationException once the
            /// socket is no longer open, which BroadcastClientList relies on.
            /// </summary>
            internal void SendMessage(SignalMessage message)
            {
                var json = SignalMessage.Serialize(message);
                base.Send(json);
            }

            private void SendIceCredentials()
            {
                // One credential entry holds the three STUN URLs and no other fields are set; it
                // is sent before registration, so a client has it before it appears in anyone's
                // list.
                var message = new IceCredentialsMessage()
                {
                    credentials = new IceCredential[] { 
                    new IceCredential()
                    { 
                        urls = new string[]
                        {
                            "stun.l.google.com:19302",
                            "stun1.l.google.com:19302",
                            "stun2.l.google.com:19302"
                        }
                    }
                    }
                };
                SendMessage(message);
            }

            /// <summary>
            /// A frame that fails to deserialize is logged and dropped; the socket stays open.
            /// </summary>
            protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
            {
                try
                {
                    var message = SignalMessage.Deserialize(e.Data);
                    // A client is sending a message to another client. Forward it.
                    Owner.OnMessage(this, message);
                }
                catch (Exception ex)
                {
                    Log.LogError("Error handling signal message: " + e.Data);
                    Log.LogDebug(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated session id, so a second socket with the same id
        /// fails in OnOpen and is closed.
        /// </summary>
        Dictionary<string, SignalingBehaviour> clients = new Dictionary<string, SignalingBehaviour>();
        private WebSocketServer server;
        
        private static ILogger Log = LogFactory.CreateLogger<LocalServer>();

        public void Start(int port)
        {
            Log.LogDebug("Starting local server");

            server = new WebSocketServer(port);
            // The factory runs once per connection, giving each new behaviour this server as its
            // Owner.
            server.AddWebSocketService("/signal", () => new SignalingBehaviour() { Owner = this });
            server.Start();
        }

        public void Stop()
        {
            Log.LogDebug("Stopping local server");
            // Stop only logs when Start was never called, and still clears the table.
            if (server == null)
            {
                Log.LogError("Unable to stop LocalServer; it was not started.");
            }

            server?.Stop();

            lock (clients) clients.Clear();
        }

        // Each client's socket calls in on a thread of its own: the table is used under its lock.
        public void OnClientConnected(SignalingBehaviour behaviour)
        {
            // A duplicate id throws here, before the broadcast, and the exception reaches OnOpen's
            // catch.
            lock (clients) clients.Add(behaviour.ClientInfo.session_id, behaviour);
            // Count is read outside the lock and is only used for logging.
            Log.LogDebug($"Client added. Broadcasting client list ({clients.Count})");
            BroadcastClientList();
        }

        public void OnClientDisconnected(SignalingBehaviour behaviour)
        {
            var id = behaviour.ClientInfo.session_id;
            // A client refused for an id already in use leaves the one registered under it.
            lock (clients) if (clients.TryGetValue(id, out var known) && known == behaviour) clients.Remove(id);
            Log.LogDebug($"Client removed. Broadcasting client list ({clients.Count})");
            BroadcastClientList();
        }

        // The list is made and sent under the lock, so that every client gets the lists in the order in which the table changed.
        public void BroadcastClientList()
        {
            lock (clients)
            {
                // Each client receives every registered ClientInfo, including its own.
                var items = clients.Values.Select((client) => client.ClientInfo).ToArray();
                var msg = new ClientListMessage() { items = items, };
                foreach (var client in clients.Values)
                {
                    // A client whose socket is closing is no longer Open; its removal sends the list again.
                    try { client.SendMessage(msg); }
                    catch (InvalidOperationException) { }
                }
            }
        }

        internal void OnMessage(SignalingBehaviour source, SignalMessage msg)
        {
            if (msg is SignalPeerMessage peerMsg)
            {
                // Ensure that the source is accurate.
                peerMsg.source = source.ClientInfo.session_id;

                // Route the message to the correct client.
                if (string.IsNullOrEmpty(peerMsg.destination))
                {
                    Log.LogError("Received a signaling message without a destination");
                    return;
                }

                SignalingBehaviour dest;
                bool found;
                // Only the lookup holds the lock; the send to the destination happens after it is
                // released.
                lock (clients) found = clients.TryGetValue(peerMsg.destination, out dest);
                if (!found)
                {
                    Log.LogError("Received a message for a client that was not connected (" + peerMsg.destination + ")");
                    return;
                }

                dest.SendMessage(msg);
            }
            else
            {
                // Non-peer signals are dropped; ping is the only one dropped without a warning.
                if (msg.object_type != Callaro.Networking.SignalType.ping)
                {
                    Log.LogWarning("Received an unexpected signal: " + msg.object_type);
                }
            }
        }

        public string GetConnectionAddress()
        {
            // Only interfaces that are up and of type Wireless80211 or Ethernet are kept. They are
            // ranked by name: "Wi-Fi" gets -2, "Ethernet 2" gets -1, "virtual adapter" gets 1 and
            // anything else 0. A name such as "vEthernet" contains "ethernet", so it gets -1
            // before the virtual check is reached. OrderBy is stable, so ties keep the order in
            // which the system lists them. The first IPv4 unicast address of the best-ranked
            // interface wins. If there is none, localAddress is null and the host part of the URL
            // is empty.
            var localAddress = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up) // Process only operational interfaces.
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || n.NetworkInterfaceType == NetworkInterfaceType.Ethernet) // Wireless and ethernet only.
                .OrderBy(n => // Sort adapter names that match typical wireless naming conventions to the top.
                {
                    var name = n.Name.ToLower();
                    if (name.Contains("wifi") || name.Contains("wi-fi") || name.Contains("wireless"))
                    {
                        return -2;
                    }
                    else if (name.Contains("ethernet"))
                    {
                        return -1;
                    }
                    else if (name.Contains("virtual")) // Virtual profiles are the least likely to be correct.
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                })
                .SelectMany(g => g.GetIPProperties()?.UnicastAddresses)
                .Where(n => n.Address.AddressFamily == AddressFamily.InterNetwork) // IPv4.
                .Select(g => g?.Address)
                .Where(a => a != null)
                .FirstOrDefault();

            // server is only assigned in Start, so this must come after it.
            var port = server.Port;

            return $"ws://{localAddress}:{port}/signal";
        }
    }
}
