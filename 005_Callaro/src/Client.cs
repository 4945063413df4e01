using Callaro.Schema;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SIPSorcery.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using MessagePack;
using Callaro.Networking;

namespace Callaro
{
    public class Client : IDisposable
    {
        /// <summary>
        /// Raised when the connection is closed.
        /// This event is triggered on the main thread.
        /// </summary>
        public event EventHandler<ClientEventArgs> Closed;

        /// <summary>
        /// Raised when the connection state changes.
        /// This event is triggered on the main thread.
        /// </summary>
        public event EventHandler<ClientEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Called when a document is added to the Client.
        /// </summary>
        public event EventHandler<DocumentEventArgs> DocumentAdded;

        /// <summary>
        /// Called when a document is removed from the Client
        /// </summary>
        public event EventHandler<DocumentEventArgs> DocumentRemoved;

        /// <summary>
        /// Called when a new control message is received for <see cref="UserState"/>.
        /// </summary>
        public event EventHandler<ClientEventArgs> UserStateSet;

        /// <summary>
        /// Called when <see cref="Properties"/> is set.
        /// </summary>
        public event EventHandler<ClientEventArgs> PropertiesSet;

        /// <summary>
        /// Gets the state of the connection.
        /// </summary>
        public ClientConnectionState ConnectionState => (ClientConnectionState)peer.ConnectionState;

        /// <summary>
        /// Determines if the remote peer is getting data via the relay instead of the P2P network.
        /// </summary>
        public bool IsUsingRelay => peer.ConnectionState == RTCPeerConnectionState.connected && peer.IsUsingRelay;

        /// <summary>
        /// Gets the most recent user state of the client.
        /// </summary>
        public UserState UserState { get; private set; }

        /// <summary>
        /// Properties representing the client.
        /// </summary>
        public UserProperties Properties { get; private set; } = new UserProperties();

        /// <summary>
        /// Gets the name of the connected client.
        /// </summary>
        public string Name => peer.Info.device_name;

        /// <summary>
        /// Gets the session ID of the connected client.
        /// </summary>
        public string Id => peer.Info.session_id;

        public DeviceType DeviceType => peer.Info.device_type;

        /// <summary>
        /// Determines if this Client prefers connections to have an <see cref="document"/> channel, and requires one to operate normally.
        /// </summary>
        public bool IsEnvironmentRequired { get; private set; }

        /// <summary>
        /// Determines if this Client prefers connections to have an <see cref="document"/> channel, and requires one to operate normally.
        /// </summary>
        public bool IsSceneRequired { get; private set; }

        /// <summary>
        /// Determines if this Client prefers connections to have an <see cref="user"/> channel, and requires one to operate normally.
        /// </summary>
        public bool IsUserStateRequired { get; private set; }

        /// <summary>
        /// Gets an array of data channels associated with the connected client.
        /// </summary>
        public Channel[] Channels { get; private set; } = new Channel[0];

        /// <summary>
        /// All document managers associated with the connected client.
        /// </summary>
        public DocumentManager[] Documents => this.documents.Values.ToArray();

        /// <summary>
        /// Gets a data channel by its label.
        /// </summary>
        /// <param name="label">The label of the data channel to retrieve.</param>
        /// <returns>The <see cref="Channel"/> associated with the label, or null if not found.</returns>
        public Channel this[ChannelLabel label]
        {
            get
            {
                if (channels.TryGetValue(label, out var channel))
                    return channel;
                else
                    return null;
            }
        }

        /// <summary>
        /// Logging for Game/App instance.
        /// </summary>
        private static readonly ILogger Log = LogFactory.CreateLogger<Client>();

        /// <summary>
        /// Manager for the <see cref="Networking.Peer"/>
        /// </summary>
        private readonly Session session;

        /// <summary>
        /// Encapsulates the connection to the remote peer.
        /// </summary>
        private readonly Networking.Peer peer;

        /// <summary>
        /// Channels this peer has open.
        /// </summary>
        /// <remarks>
        /// The PeerConnection should return a consolidated reference to these channels as they're created.
        /// Using a dictionary structure lets us do that lookup based on the channel name when new channels are added
        /// at the other end.
        /// </remarks>
        private readonly Dictionary<ChannelLabel, Channel> channels = new Dictionary<ChannelLabel, Channel>();

        /// <summary>
        /// Document Managers for the peer
        /// </summary>
        private readonly Dictionary<string, DocumentManager> documents = new Dictionary<string, DocumentManager>();

        /// <summary>
        /// Creates a new instance of <see cref="Client"/>.
        /// </summary>
        /// <param name="rtcPeer">The underlying <see cref="Networking.Peer"/> that manages the WebRTC peer.</param>
        internal Client(Networking.Peer rtcPeer, Session owner)
        {
            // Channels the peer already holds are wrapped here, since DataChannelCreated only
            // reports those created after subscription.
            this.session = owner;
            peer = rtcPeer;
            peer.DataChannelCreated += OnDataChannelCreated;
            peer.ConnectionStateChanged += OnConnectionStateChanged;
            foreach (var chan in peer.DataChannels)
            {
                OnDataChannelCreated(this, chan);
            }
            Log.LogTrace("Client created");
        }

        private void OnConnectionStateChanged(object sender, RTCPeerConnectionState e)
        {
            ConnectionStateChanged?.Invoke(this, new ClientEventArgs(this));
            Log.LogInformation($"{Name} is {e}");
        }

        /// <summary>
        /// Disposes of resources associated with this Client.
        /// </summary>
        public void Dispose()
        {
            Log.LogTrace("Client disposed");

            peer.DataChannelCreated -= OnDataChannelCreated;
            peer.ConnectionStateChanged -= OnConnectionStateChanged;

            // Channels are disposed before Closed is raised, so Closed handlers see channels that
            // already raised their own Closed events.
            foreach (var channel in Channels)
                channel.Dispose();

            foreach (var doc in this.documents.Values)
                doc.ActionHandler = null;

            Closed?.Invoke(this, new ClientEventArgs(this));
        }

        /// <summary>
        /// Called when a new data channel is created on the connected client.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="chan">The newly created data channel.</param>
        private void OnDataChannelCreated(object sender, RTCDataChannel chan)
        {
            // Unknown labels are ignored here rather than letting the Channel constructor throw.
            if (!System.Enum.TryParse(chan.label, out ChannelLabel label))
            {
                Log.LogWarning("Unrecognised channel will be ignored: " + chan.label);
                return;
            }

            var channel = new Channel(this, chan);
            // Dictionary.Add throws if a second channel arrives with a label already present.
            channels.Add(label, channel);
            // Channels is rebuilt as a snapshot array so callers can iterate it while new channels
            // are added.
            this.Channels = channels.Values.ToArray();
            channel.MessageReceived += OnMessage;
            channel.Opened += OnChannelOpened;
            channel.Closed += OnChannelClosed;
        }

        public override string ToString() => "Client " + Id;

        /// <summary>
        /// Called when a message is received from the connected client.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="args">Event arguments containing the received message and channel.</param>
        private void OnMessage(object sender, MessageEventArgs args)
        {
            try
            {
                switch (args.Message)
                {
                    case UserStateMessage st:
                        UserState = st.State;
                        UserStateSet?.Invoke(this, args);
                        break;

                    case DocumentActionsMessage acts:
                        // Actions flagged as remote changes are handed to the session; unflagged
                        // ones update this client's copy of a document.
                        if (acts.IsRemoteChange == true)
                        {
                            session.OnDocumentModifiedRemotely(acts, args.Client);
                        }
                        else
                        {
                            ApplyActions(acts);
                        }
                        break;

                    case ControlMessage control:
                        ApplyControl(control);
                        break;

                    default:
                        Log.LogWarning($"Unexpected message type on channel {args.Channel.Label}: {args.Message.GetType()}");
                        break;

                }
            }
            catch (Exception ex)
            {
                Log.LogError("An exception occurred while executing OnMessage: {ex}", ex);
            }
        }

        private void ApplyControl(ControlMessage controlMessage)
        {
            switch (controlMessage.Data)
            {
                case UserProperties props:
                    var original = Properties;
                    // Properties is replaced and events raised only when the merge reports a
                    // difference, so repeated identical properties raise nothing.
                    if (Merger.MergeIntoAndDiff(props, ref original) != null)
                    {
                        Properties = original;
                        OnPropertiesChanged();
                        PropertiesSet?.Invoke(this, new ClientEventArgs(this));
                    }
                    break;

                default:
                    Log.LogWarning("Unrecognised control message: " + controlMessage?.GetType().Name);
                    break;
            }
        }

        private void OnChannelOpened(object sender, ChannelEventArgs e)
        {
            var label = e.Channel.Label;
            switch (label)
            {
                // Opening the control channel sends our properties; the peer's reply arrives
                // through ApplyControl, which triggers the requirement checks.
                case ChannelLabel.control:
                    // Send our properties
                    this.SendControlMessage(session.LocalProperties);
                    return;

                // These are all handled by OnPropertiesChanged()
                case ChannelLabel.document:
                case ChannelLabel.user:
                    break;

                default:
                    return;
            }

            OnPropertiesChanged();
        }

        private void OnChannelClosed(object obj, ChannelEventArgs e)
        {
            // Losing the document channel drops every remote document, raising DocumentRemoved for
            // each before the requirements are re-evaluated.
            if (e.Channel.Label == ChannelLabel.document)
            {
                foreach (var doc in this.documents.Values)
                {
                    doc.ActionHandler = null;
                    this.DocumentRemoved?.Invoke(this, new DocumentEventArgs(doc));
                }
                this.documents.Clear();
                OnPropertiesChanged();
            }
        }

        internal void SendControlMessage(IControlMessage control)
        {
            var chan = this[ChannelLabel.control];
            if (chan != null && chan.State == ChannelState.Open)
            {
                chan.Send(new ControlMessage() { Data = control });
            }
            else
            {
                Log.LogWarning("Failed to send control message: channel not connected.");
            }
        }

        internal void OnPropertiesChanged()
        {
            // Channel and control threads both get here: the checks toggle their flags, so they take turns.
            lock (requirementsLock)
            {
                CheckEnvironmentRequirements();
                CheckSceneRequirements();
                CheckUserStateRequirements();
            }
        }

        private readonly object requirementsLock = new object();

        /// <summary>
        /// The flag is required when we send the feature, the peer accepts it and the document
        /// channel is open; a toggle sends or deletes the documents.
        /// </summary>
        private void CheckEnvironmentRequirements()
        {
            var already = this.IsEnvironmentRequired;
            var required =
                session.LocalProperties.OutgoingFeatures.GetValueOrDefault().HasFlag(FeatureFlags.EnvironmentDocuments)
                && Properties.IncomingFeatures.GetValueOrDefault().HasFlag(FeatureFlags.EnvironmentDocuments)
                && this[ChannelLabel.document]?.State == ChannelState.Open;

            if (already != required)
            {
                this.IsEnvironmentRequired = !this.IsEnvironmentRequired;
                OnDocumentRequirementsChanged(this.IsEnvironmentRequired, DocumentType.Environment);
            }
        }

        /// <summary>
        /// Like the environment check: the flag drops when the document channel closes, so the
        /// scene documents are sent again when it opens.
        /// </summary>
        private void CheckSceneRequirements()
        {
            if (this.IsSceneRequired !=
                (session.LocalProperties.OutgoingFeatures.GetValueOrDefault().HasFlag(FeatureFlags.SceneDocuments)
                && Properties.IncomingFeatures.GetValueOrDefault().HasFlag(FeatureFlags.SceneDocuments)
                && this[ChannelLabel.document]?.State == ChannelState.Open))
            {
                this.IsSceneRequired = !this.IsSceneRequired;
                OnDocumentRequirementsChanged(this.IsSceneRequired, DocumentType.Scene);
            }
        }

        /// <summary>
        /// This only tracks the flag; it sends nothing when the requirement changes.
        /// </summary>
        private void CheckUserStateRequirements()
        {
            var already = this.IsUserStateRequired;
            var required =
                session.LocalProperties.OutgoingFeatures.GetValueOrDefault().HasFlag(FeatureFlags.UserFrames)
                && Properties.IncomingFeatures.GetValueOrDefault().HasFlag(FeatureFlags.UserFrames)
                && this[ChannelLabel.user]?.State == ChannelState.Open;

            if (already != required)
            {
                this.IsUserStateRequired = !this.IsUserStateRequired;
            }

        }

        /// <summary>
        /// Sends each matching local document as a full snapshot when required, or a deletion
        /// message when no longer required and the channel is still open.
        /// </summary>
        private void OnDocumentRequirementsChanged(bool isRequired, DocumentType type)
        {
            if (isRequired)
            {
                // Hook up to send document actions
                var managers = session.GetDocuments().Where(doc => doc.Document.Properties.Type.GetValueOrDefault() == type);
                foreach (var dm in managers)
                {
                    // Send initial document
                    this[ChannelLabel.document].Send(dm.AsDocumentActionsMessage());
                }
            }
            else
            {
                // Delete documents
                var chan = this[ChannelLabel.document];
                if (chan != null && chan.State == ChannelState.Open)
                {
                    var managers = session.GetDocuments().Where(doc => doc.Document.Properties.Type.GetValueOrDefault() == type);
                    foreach (var dm in managers)
                    {
                        this[ChannelLabel.document].Send(dm.AsDocumentActionsMessage(isDelete: true));
                    }
                }
            }
        }

        // This gets invoked off a non-Unity thread
        private void ApplyActions(DocumentActionsMessage received)
        {
            // Check for new/deleted documents
            foreach (var act in received.Actions)
            {
                // A SetDocumentAction with a document replaces or creates the remote document; a
                // null document deletes it.
                if (act is SetDocumentAction setDoc)
                {
                    if (setDoc.Document != null)
                    {
                        RemoteDocumentAdded(new DocumentManager(received.Id, setDoc.Document, this));
                    }
                    else
                    {
                        RemoteDocumentDeleted(received.Id);
                    }
                }
            }

            // Actions are applied after any add or delete, so a message that creates a document
            // also applies its remaining actions to it.
            if (documents.TryGetValue(received.Id, out var documentManager))
            {
                documentManager.ApplyActions(received);
            }
            else
            {
                Log.LogDebug("Attempted to apply actions to a document that was not found. If it was recently deleted, this message can be ignored.");
            }

        }

        private void RemoteDocumentAdded(DocumentManager dm)
        {
            // A duplicate id replaces the earlier document, raising DocumentRemoved for the old
            // one before DocumentAdded for the new one.
            if (this.documents.TryGetValue(dm.DocumentId, out var existing))
            {
                Log.LogWarning("A remote document had already been added with id " + dm.DocumentId + ". The existing document will be deleted.");
                RemoteDocumentDeleted(dm.DocumentId);
            }

            this.documents.Add(dm.DocumentId, dm);

            // Local edits to a remote document are throttled into batches at most every 25 ms and
            // flagged as remote changes; batches are dropped if the document channel is not open.
            var sendBuffer = new Debouncer<IDocumentAction>(25, true, actions =>
            {
                var channel = this[ChannelLabel.document];
                if (channel != null && channel.State == ChannelState.Open)
                {
                    channel.Send(new DocumentActionsMessage()
                    {
                        Id = dm.DocumentId,
                        Actions = actions.ToArray(),
                        IsRemoteChange = true
                    });
                }
            });

            dm.ActionHandler = (IDocumentAction action) => sendBuffer.AddAction(action);

            this.DocumentAdded?.Invoke(null, new DocumentEventArgs(dm));
        }

        private void RemoteDocumentDeleted(string documentId)
        {
            if (this.documents.TryGetValue(documentId, out var doc))
            {
                doc.ActionHandler = null;
                this.documents.Remove(documentId);
                this.DocumentRemoved?.Invoke(null, new DocumentEventArgs(doc));
            }
            else
            {
                Log.LogDebug("Document was not found to delete.");
            }
        }
    }
}
