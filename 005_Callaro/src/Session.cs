/*
 * Runs one multi-device session. Connect creates a Signaler and subscribes to its peer and
 * connection events. Each remote peer is mirrored as a Client, kept in a dictionary and an array
 * snapshot. Local user properties and state, and the documents this session owns, are pushed to
 * clients' open channels through Channel.Broadcast. Receivers are filtered by the feature flags
 * each client advertises as incoming. Remote edits to owned documents are applied, then relayed to
 * the other receivers. Static helpers warm peer resources and query an authorization endpoint.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using Callaro.Schema;
using Callaro.Networking;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Callaro
{
    public class Session : System.IDisposable
    {
        private static readonly ILogger Log = LogFactory.CreateLogger<Session>();

        public readonly string SignalingUrl;

        private SessionState state = SessionState.New;
        public event System.EventHandler<SessionEventArgs> StateChanged;

        public event EventHandler<ClientEventArgs> ClientConnected;
        public event EventHandler<ClientEventArgs> ClientDisconnected;

        /// <summary>
        /// Raises StateChanged only when the value differs. Handler exceptions are logged and
        /// swallowed, so a failing subscriber cannot break the code that changed state.
        /// </summary>
        public SessionState State
        {
            get => state;
            set
            {
                if (value != state)
                {
                    state = value;
                    try
                    {
                        StateChanged?.Invoke(this, new SessionEventArgs(this));
                    }
                    catch (Exception e)
                    {
                        Log.LogError("An exception occurred while running the StateChanged event.");
                        Log.LogDebug(e.ToString());
                    }   
                }
            }
        }

        /// <summary>
        /// Only usable after Connect has created ConnectionManager.
        /// </summary>
        public bool Enumerated => ConnectionManager.Enumerated;

        internal Signaler ConnectionManager { get; private set; }

        /// <summary>
        /// Unlike Enumerated, this yields false before Connect instead of reading a null manager.
        /// </summary>
        public bool IsConnected => ConnectionManager?.IsConnected ?? false;

        public UserProperties LocalProperties { get; private set; } = new UserProperties();

        public UserState LocalState { get; private set; }

        /// <summary>
        /// A snapshot rebuilt from the clients dictionary on every add and remove, so callers can
        /// iterate it while the dictionary changes.
        /// </summary>
        public Client[] Clients { get; private set; } = new Client[0];

        /// <summary>
        /// Keyed by Client.Id. OnClientRemoved looks entries up by the peer's session_id, so the
        /// two values must match.
        /// </summary>
        private readonly Dictionary<string, Client> clients = new Dictionary<string, Client>();

        /// <summary>
        /// Documents owned by this session, keyed by DocumentId. Only these accept remote
        /// modifications.
        /// </summary>
        internal readonly Dictionary<string, DocumentManager> Documents = new Dictionary<string, DocumentManager>();

        public int ClientCount => clients.Values.Count;

        public Session(string signalingUrl)
        {
            SignalingUrl = signalingUrl;
        }

        /// <summary>
        /// Make initial attempt to connect to signaling server.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public async Task<bool> Connect(ConnectionRequest requestInfo, CancellationToken token)
        {
            // Both ids are required. A null throws before any Signaler is created or any state
            // change happens.
            if (requestInfo.session_id == null || requestInfo.room_id == null)
            {
                throw new ArgumentException($"Invalid ConnectionRequest");
            }
            // Each Connect call builds a new Signaler and attaches handlers to it. Dispose later
            // detaches ClientAdded and ClientRemoved.
            ConnectionManager = new Signaler();
            ConnectionManager.ClientAdded += OnClientAdded;
            ConnectionManager.ClientRemoved += OnClientRemoved;
            ConnectionManager.Connected += OnConnected;
            ConnectionManager.Disconnected += OnDisconnected;

            State = SessionState.Connecting;

            // State moves from Connecting to Connected or Failed by this result. Every registered
            // channel's parameters are passed along.
            bool connected = await ConnectionManager.Connect(SignalingUrl, requestInfo, Channel.ChannelParameters.Values.ToArray(), token);
            State = connected ? SessionState.Connected : SessionState.Failed;
            return connected;
        }

        public static async Task<string> Warm(string cache = null)
        {
            return await Peer.Warm(cache);
        }

        /// <summary>
        /// Query the XR server to see if we are authorized to start a session.
        /// </summary>
        public static async Task<AuthResponse> FetchAuthStatus(string baseUri, string sessionId, bool defaultToSuccess, CancellationToken token)
        {
            // A token already cancelled returns Cancelled without sending any request.
            if (token.IsCancellationRequested)
            {
                return AuthResponse.Cancelled();
            }
            string source = $"{baseUri}?session_id={sessionId}";
            Log.LogDebug($"Querying license status at {source}");
            WebRequest request = WebRequest.Create(source);
            request.Method = "GET";
            // 10 seconds converted to 10000 milliseconds.
            request.Timeout = (int)System.TimeSpan.FromSeconds(10).TotalMilliseconds;

            HttpWebResponse response;

            try
            {
                response = await request.GetResponseAsync() as HttpWebResponse;
            }
            catch (WebException e)
            {
                // Error responses arrive inside the WebException. When none arrived at all,
                // response is null and the else branch below runs.
                response = e.Response as HttpWebResponse;
            }

            // avoid unnecessary allocation
            if (token.IsCancellationRequested)
            {
                return AuthResponse.Cancelled();
            }

            if (response != null)
            {
                using (Stream stream = response.GetResponseStream())
                using (StreamReader sr = new StreamReader(stream))
                {
                    string text = await sr.ReadToEndAsync();
                    try
                    {
                        ServerAuthResponse status = JsonConvert.DeserializeObject<ServerAuthResponse>(text);
                        // Success or failure is decided only by defaultToSuccess. The parsed JSON
                        // supplies just the license and message.
                        return defaultToSuccess ? AuthResponse.Successful(status.license, status.message) : AuthResponse.Failed(status.license, status.message);
                    }
                    catch
                    {
                        Log.LogError("Invalid status response. Server response was: " + text);
                        // For an unparseable body, the success path reports a valid license. The
                        // failure path embeds the raw server text in its message.
                        return defaultToSuccess ? AuthResponse.Successful(AuthResponse.LicenseType.valid.ToString(), "Auth succeeded but license rationalization failed.") : AuthResponse.Failed(AuthResponse.LicenseType.unset.ToString(), "Auth failed and we were unable to determine why. The server provided the reason: " + text);
                    }
                }
            }
            else
            {
                // With no response, defaultToSuccess still yields success with a valid license.
                if (defaultToSuccess)
                {
                    return AuthResponse.Successful(AuthResponse.LicenseType.valid.ToString(), "Unable to query license status.");
                }
                else
                {
                    return AuthResponse.Failed(AuthResponse.LicenseType.unset.ToString(), "Unable to contact server. Please check your internet connection, and contact support if issues persist.");
                }
            }
        }

        /// <summary>
        /// Lazily walks every channel of every client in the current Clients snapshot.
        /// </summary>
        public IEnumerable<Channel> GetChannels()
        {
            foreach (var client in Clients)
            {
                foreach (var channel in client.Channels)
                {
                    yield return channel;
                }
            }
            yield break;
        }

        public IEnumerable<DocumentManager> GetDocuments()
        {
            foreach (var document in Documents.Values)
            {
                yield return document;
            }
            yield break;
        }

        public bool TryGetDocument(string id, out DocumentManager docMan)
        {
            return Documents.TryGetValue(id, out docMan);
        }

        public void Dispose()
        {
            if (ConnectionManager != null)
            {
                ConnectionManager.ClientAdded -= OnClientAdded;
                ConnectionManager.ClientRemoved -= OnClientRemoved;
            }
            Log.LogTrace("Session disposed");
            foreach (var client in clients.Values)
            {
                client.Dispose();
            }
            ConnectionManager?.Dispose();
        }

        private void OnDisconnected(object sender, System.EventArgs e)
        {
            State = SessionState.Closed;
        }

        private void OnConnected(object sender, System.EventArgs e)
        {
            State = SessionState.Connected;
        }


        /// <summary>
        /// Dictionary.Add throws on a duplicate Id. The snapshot is refreshed before
        /// ClientConnected fires, so handlers already see the new client in Clients.
        /// </summary>
        private void OnClientAdded(object sender, PeerEventArgs e)
        {
            Client client = new Client(e.Peer, this);
            clients.Add(client.Id, client);
            Clients = clients.Values.ToArray();

            ClientConnected?.Invoke(this, new ClientEventArgs(client));

            // For example, a count of 1 logs "1 device in session" and a count of 2 logs "2
            // devices in session".
            Log.LogInformation($"{ClientCount} device{(ClientCount == 1 ? "" : "s")} in session");
        }

        private void OnClientRemoved(object sender, PeerEventArgs e)
        {
            // The indexer throws KeyNotFoundException for a peer that was never added.
            Client client = clients[e.Peer.Info.session_id];
            clients.Remove(client.Id);
            Clients = clients.Values.ToArray();

            ClientDisconnected?.Invoke(this, new ClientEventArgs(client));

            Log.LogInformation($"{ClientCount} device{(ClientCount == 1 ? "" : "s")} in session");
        }

        public void SetProperties(UserProperties properties)
        {
            // patch starts as the current LocalProperties and is merged by ref. A null diff means
            // nothing changed, so nothing is stored or sent.
            UserProperties patch = LocalProperties;
            var diff = Merger.MergeIntoAndDiff(properties, ref patch);
            if (diff != null)
            {
                // we had a diff!
                LocalProperties = patch;
                // Every client is sent the new properties before any client's OnPropertiesChanged
                // runs.
                foreach (var client in Clients)
                {
                    client.SendControlMessage(LocalProperties);
                }
                foreach (var client in Clients)
                {
                    client.OnPropertiesChanged();
                }
            }
        }

        /// <summary>
        /// True when any one of the four flags is set.
        /// </summary>
        private static bool RequiresDocumentTransforms(FeatureFlags flags)
        {
            return
                flags.HasFlag(FeatureFlags.UserFrames)
                || flags.HasFlag(FeatureFlags.EnvironmentTrackables)
                || flags.HasFlag(FeatureFlags.EnvironmentMeshes)
                || flags.HasFlag(FeatureFlags.EnvironmentPoints);
        }

        /// <summary>
        /// Stores LocalState first, then sends only to open user channels whose client accepts
        /// UserFrames or one of the environment flags.
        /// </summary>
        public void SetUserState(UserState user, int maxOutstandingBufferSize = 0)
        {
            // set the local as we'll ask for it later
            LocalState = user;
            // A maxOutstandingBufferSize of 0 disables the backlog check. Otherwise a channel
            // whose backlog is at or above the limit skips this update; for example, a limit of
            // 1000 with 1200 buffered skips it.
            Channel.Broadcast(GetChannels().Where(x => x.Label == ChannelLabel.user && x.State == ChannelState.Open
                && (maxOutstandingBufferSize == 0 || x.BufferedAmount < (ulong)maxOutstandingBufferSize)
                && ((x.Client.Properties.IncomingFeatures ?? 0).HasFlag(FeatureFlags.UserFrames) || RequiresDocumentTransforms(x.Client.Properties.IncomingFeatures ?? 0))
            ), new UserStateMessage() { State = user });
        }



        #region Document APIs

        // selects the open document channels whose clients accept the given document type
        private IEnumerable<Channel> GetSceneReceivers(DocumentType type) =>
            GetChannels().Where(channel => channel.Label == ChannelLabel.document && channel.State == ChannelState.Open && (type == DocumentType.Scene ? (channel.Client.Properties.IncomingFeatures ?? 0).HasFlag(FeatureFlags.SceneDocuments) : (channel.Client.Properties.IncomingFeatures ?? 0).HasFlag(FeatureFlags.EnvironmentDocuments)));

        /// <summary>
        /// Dictionary.Add throws on a duplicate DocumentId. The whole document is sent at once.
        /// Later local actions go through a debounced handler that groups them into one message.
        /// </summary>
        public void AddDocument(DocumentManager dm)
        {
            Documents.Add(dm.DocumentId, dm);

            // Actions arriving within 25 ms are collected and broadcast together as one
            // DocumentActionsMessage.
            Debouncer<IDocumentAction> broadcastBuffer = new Debouncer<IDocumentAction>(25 /*wait 25ms before pushing*/, true, (actions) =>
            {
                // The type is read again at each flush. A null Properties or Type falls back to
                // Scene receivers.
                Channel.Broadcast(GetSceneReceivers(dm.Document.Properties?.Type ?? DocumentType.Scene), new DocumentActionsMessage() { Id = dm.DocumentId, Actions = actions.ToArray() });
            });

            // The DocumentManager hands each local action to this handler instead of broadcasting
            // it directly.
            dm.ActionHandler = (action) => { broadcastBuffer.AddAction(action); };

            Channel.Broadcast(GetSceneReceivers(dm.Document.Properties.Type ?? DocumentType.Scene), dm.AsDocumentActionsMessage(false));
        }


        public void DeleteDocument(string id)
        {
            if (Documents.TryGetValue(id, out DocumentManager dm))
            {
                // Clearing ActionHandler first keeps further local actions from being queued once
                // the document is gone.
                dm.ActionHandler = null;
                Documents.Remove(id);
                Channel.Broadcast(GetSceneReceivers(dm.Document.Properties.Type ?? DocumentType.Scene), dm.AsDocumentActionsMessage(true));
            }
        }

        /// <summary>
        /// handles scene actions coming from a remote source
        /// </summary>
        internal void OnDocumentModifiedRemotely(DocumentActionsMessage message, Client source)
        {
            // Messages for documents this session does not hold are logged and dropped.
            if (!Documents.TryGetValue(message.Id, out DocumentManager doc))
            {
                Log.LogWarning($"Client \"{source.Id}\" modified document \"{message.Id}\" that we didn't own.");
                return;
            }
            // The change is applied to the owned copy before being relayed, so the owner's state
            // leads the broadcast.
            doc.ApplyActions(message);
            // The flag is reset before relaying. The source client is excluded so the change is
            // not echoed back to it.
            message.IsRemoteChange = false;
            Channel.Broadcast(GetSceneReceivers(doc.Document.Properties.Type ?? DocumentType.Scene).Where(x => x.Client != source), message);
            return;
        }

        #endregion
    }
}
