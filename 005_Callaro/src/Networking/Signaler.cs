/*
 * Keeps a websocket to the signaling server and one Peer per other client in the room, keyed by
 * session id. Connect opens the socket with the request as a query string. Each incoming message
 * is deserialized and dispatched: credentials are stored for peers created later, client lists
 * reconcile the peer set, and peer messages are routed by source. Peers send back through
 * SendSignal. Dispose closes the socket and every peer; a socket error or a failed peer setup
 * triggers it. Of any two clients, only the one whose session id sorts first makes the offer.
 */
#nullable enable

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;

using WebSocketSharp;
using SIPSorcery.Net;
using Microsoft.Extensions.Logging;

namespace Callaro.Networking
{
    class Signaler
    {
        public event EventHandler? Connected;
        public event EventHandler? Disconnected;
        public event EventHandler<PeerEventArgs>? ClientAdded, ClientRemoved;

        /// <summary>
        /// Null until an ice_credentials message arrives. Each later message replaces the whole
        /// list.
        /// </summary>
        public List<RTCIceServer>? IceCredentials { get; private set; }
        public Peer[] Clients
        {
            // Returns a snapshot array, so callers can iterate while peers are added or removed.
            get => clients.Values.ToArray();
        }

        public bool IsConnected => socket?.IsAlive ?? false;

        private readonly ConcurrentDictionary<string, Peer> clients = new();
        private AutoSocket? socket;
        private static readonly ILogger Log = LogFactory.CreateLogger<Signaler>();
        private static readonly ILogger WSLog = LogFactory.CreateLogger<WebSocket>();
        /// <summary>
        /// Used to find the local client's own entry in each client list.
        /// </summary>
        private string? sessionId;

        private Uri? SignalingUrl { get; set; }
        private DataChannelInit[] Channels { get; set; }
        /// <summary>
        /// Becomes true after the first client list that contains the local session id, and is
        /// never reset.
        /// </summary>
        public bool Enumerated { get; private set; }

        /// <summary>
        /// Throws if a socket already exists or no channels are given. Returns false when the
        /// socket fails to connect, and raises Connected only on success.
        /// </summary>
        public async Task<bool> Connect(string signalingUrl, ConnectionRequest requestInfo, DataChannelInit[] channels, CancellationToken cancellationToken)
        {
            var url = signalingUrl + "?" + requestInfo.ToQueryString();
            sessionId = requestInfo.session_id;

            if (socket is not null) throw new InvalidOperationException("Can start session, already running!");
            if (channels.Length == 0) throw new ArgumentException("Can not start a session with no channels.");

            SignalingUrl = new(url);
            Channels = channels;

            Log.LogInformation("Connecting...");
            socket = new(url);
            socket.OnMessage += OnMessage;
            socket.OnError += OnSocketError;
            if (!await socket.Connect(cancellationToken))
            {
                if (socket != null)
                {
                    socket.OnMessage -= OnMessage;
                    socket.OnError -= OnSocketError;
                }
                return false;
            }
            Connected?.Invoke(this, new());
            return true;
        }

        /// <summary>
        /// Any socket error tears down the whole signaler, including every peer.
        /// </summary>
        private void OnSocketError(string obj)
        {
            Log.LogInformation(obj);
            Dispose();
        }

        public void Dispose()
        {
            Log.LogTrace("Signaler disposed");
            // A second call returns here, so Disconnected is raised only once per socket.
            if (socket is null) return; // already disposed

            socket?.Dispose();
            socket = null;

            Disconnected?.Invoke(this, null!);

            foreach (var c in clients.Values) c.Dispose();
            clients.Clear();
        }

        /// <summary>
        /// Produces one RTCIceServer per URL; a credential listing two URLs yields two entries. An
        /// unparsable credentialType leaves the enum's default value.
        /// </summary>
        private void HandleIceCredentials(IceCredentialsMessage credentials)
        {
            var rtcIceCredentials = new List<RTCIceServer>();

            foreach (var credential in credentials.credentials)
            {
                Enum.TryParse(credential.credentialType, out RTCIceCredentialType parsedCredentialType);

                foreach (var url in credential.urls)
                {
                    var item = new RTCIceServer
                    {
                        username = credential.username,
                        credential = credential.credential,
                        credentialType = parsedCredentialType,
                        urls = url,
                    };

                    rtcIceCredentials.Add(item);
                }
            }

            IceCredentials = rtcIceCredentials;
        }

        /// <summary>
        /// Any exception while parsing or handling is logged and the message is dropped, so nothing
        /// propagates back into the socket callback.
        /// </summary>
        void OnMessage(string? data)
        {
            try
            {
                var message = SignalMessage.Deserialize(data);
                Log.LogDebug($"Received Signaling Message: {message}");
                HandleSignal(message);
            }
            catch (Exception e)
            {
                Log.LogWarning("An error occurred while processing a message from the server. Please restart and contact support if issues persist.");
                Log.LogDebug(e.ToString());
            }
        }

        public void SendSignal(SignalPeerMessage? message)
        {
            if (socket is null)
            {
                Log.LogWarning("Can not send signal; disposed.");
                return;
            }

            // Signal sources are applied when messages arrive at server
            var packet = SignalMessage.Serialize(message);

            Log.LogDebug($"Sending signaling message {message.object_type}");
            socket.Send(packet);
        }

        private void HandleSignal(SignalMessage message)
        {
            if (message is IceCredentialsMessage cm) HandleIceCredentials(cm);
            else if (message is ClientListMessage clm) HandleClientListUpdate(clm);
            else if (message is SignalPeerMessage spm)
            {
                // Peer messages whose source is not a registered client are dropped with a
                // warning.
                if (!clients.TryGetValue(spm.source!, out var item))
                {
                    Log.LogWarning($"Received a {message.object_type} from an unregistered client");
                    return;
                }
                item.HandleSignal(spm);
            }
            else throw new InvalidCastException($"No handler for message type {message.object_type}");
        }

        private void ClearClientList()
        {
            foreach (var client in new List<Peer>(clients.Values))
            {
                RemoveClient(client.Info);
            }
        }

        /// <summary>
        /// Treats the list as the full membership. Peers absent from it are removed, and ids not
        /// yet known become candidates to add. If the local session id is missing, removals still
        /// happen but additions wait for a later list.
        /// </summary>
        private void HandleClientListUpdate(ClientListMessage clientList)
        {
            var localItem = default(ClientInfo);
            var missingList = new List<ClientInfo>();

            foreach (var item in clientList.items)
            {
                if (item.session_id == sessionId)
                {
                    localItem = item;
                    continue;
                }

                if (!clients.TryGetValue(item.session_id, out var _))
                {
                    missingList.Add(item);
                }
            }

            // Also contains the local id. That is harmless, because the local client is never
            // stored in clients.
            var newIds = new HashSet<string>(clientList.items.Select(x => x.session_id));
            foreach (var client in new List<Peer>(clients.Values))
            {
                if (!newIds.Contains(client.Info.session_id))
                {
                    RemoveClient(client.Info);
                }
            }

            if (localItem is null)
            {
                Log.LogDebug($"Local user was not in signal client list. Waiting for new list...");
                return;
            }

            foreach (var item in missingList)
            {
                Log.LogDebug("Add client: " + item.session_id);
                // Not awaited; AddClient handles its own errors. With local "a1" and remote "b2",
                // CompareOrdinal is negative, so a1 offers while b2 waits.
                _ = AddClient(item, string.CompareOrdinal(localItem.session_id, item.session_id) < 0);
            }

            Enumerated = true;
        }

        private async Task AddClient(ClientInfo info, bool initiateCall)
        {
            if ((IceCredentials?.Count ?? 0) == 0) Log.LogWarning("Attempting to connect without credentials; only host connections will be permitted.");

            var client = new Peer(this, info);

            // Registered before channels are created, so signals that arrive during setup can
            // already be routed to it.
            clients[info.session_id] = client;
            ClientAdded?.Invoke(null, new(client));

            try
            {
                await client.CreateDataChannels(Channels);
                if (initiateCall) await client.InitialiateCall();
            }
            catch (Exception error)
            {
                Log.LogError($"An exception occurred while connecting to {info.device_name}. If issues persist, please contact support with the following message: {error}");
                // A failure while setting up one peer disposes the whole signaler, not just that
                // peer.
                Dispose();
            }
        }

        /// <summary>
        /// Closes the peer before raising ClientRemoved. An unknown session id only logs a warning.
        /// </summary>
        private void RemoveClient(ClientInfo info)
        {
            if (clients.TryRemove(info.session_id, out var client))
            {
                client.Close();
                ClientRemoved?.Invoke(null, new(client));
            }
            else Log.LogWarning("Unable to remove client from signaler");
        }
    }
}
