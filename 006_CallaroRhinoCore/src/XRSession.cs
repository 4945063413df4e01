/*
 * Holds the single active link between Rhino and the user network. The constructor disposes any
 * earlier instance and registers itself as Instance. It then maps client connect and disconnect
 * callbacks onto a user dictionary keyed by client id, raises the static Created event, and pushes
 * the feature flags that XREvent requires as session properties. XREvent listens to Created,
 * UserAdded and UserRemoved to keep its own user set. Dispose marks users deleted, unhooks
 * handlers, disposes the session and broadcaster, and raises Disposed last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace Callaro.RhinoCore
{
    public class XRSession : IDisposable
    {
        public static event Action<XRSession> Created;
        public static event Action<XRSession> Disposed;

        protected static ILogger Log = LogFactory.CreateLogger<XRSession>();

        internal readonly string RoomId;
        internal readonly string SessionId;
        public readonly Session Session;
        internal readonly UserDisplayConduit UserRenderer;
        internal readonly DocumentWatcher DocumentWatcher;

        private static XRSession instance;

        private SessionBroadcaster discoveryBroadcaster; 

        /// <summary>
        /// Raised when a user joins this  session.
        /// </summary>
        public event Action<XRUser> UserAdded;
        /// <summary>
        /// Raised when a user leaves the network.
        /// </summary>
        public event Action<XRUser> UserRemoved;

        private readonly Dictionary<string, XRUser> users = new Dictionary<string, XRUser>();

        /// <summary>
        /// Array of users currently in the network.
        /// </summary>
        public XRUser[] Users => (from user in users.Values
                                  orderby user.CreationTime
                                  select user).ToArray();
        public bool TryGetUser(string id, out XRUser user) => users.TryGetValue(id, out user);

        /// <summary>
        /// Single instance of client linked to the data-network.
        /// </summary>
        public static XRSession Instance => instance;

        public bool Enumerated => this.Session.Enumerated;

        internal XRSession(string roomId, string sessionId, string signalingAddress)
        {
            if (XRSession.Instance != null)
            {
                Log.LogError("Sync instance is already initialized! The old one will be disposed.");
                XRSession.Instance.Dispose();
            }
            // Instance is assigned before Created fires, so handlers that read XRSession.Instance
            // see this session.
            instance = this;

            RoomId = roomId;
            SessionId = sessionId;

            Session = new Session(signalingAddress);
            Session.ClientConnected += OnUserAdded;
            Session.ClientDisconnected += OnUserRemoved;
            DocumentWatcher = new DocumentWatcher(Session);

            // Session handlers are already attached here, so subscribers such as XREvent can hook
            // UserAdded and UserRemoved and replay Users.
            Created?.Invoke(this);

            //Push feature flags
            XREvent.RequiredFeaturesChanged += OnRequiredFeaturesChanged;
            // The flags are pushed once right away, so features requested before this session
            // existed reach the server; later changes arrive through the event.
            OnRequiredFeaturesChanged(XREvent.RequiredFeatures);
            // The setting is read only at construction, so changing it later does not affect this
            // session.
            if (XRSettings.LocalSessionDiscovery)
            {
                Session.StateChanged += OnSessionStateChangeHandleDiscovery;
            }
        }

        private void OnSessionStateChangeHandleDiscovery(object sender, SessionEventArgs e)
        {
            // The broadcaster advertises the session id, the connection string and the local user
            // name while the state is Connected; any other state disposes it.
            if (e.Session.State == SessionState.Connected)
            {
                discoveryBroadcaster = new SessionBroadcaster(
                    SessionId, 
                    GetConnectionString(),
                    Environment.UserName ?? Environment.MachineName);
            }
            else
            {
                discoveryBroadcaster?.Dispose();
                discoveryBroadcaster = null;
            }
        }

        internal string GetConnectionString()
        {
            var connStr = new ConnectionData(RoomId);
            // The signaling URL is added under the key "h" only when it differs from the
            // configured default, so a default session carries only the room id.
            if (Session.SignalingUrl != XRSettings.SignalingAddress)
            {
                connStr.AddValue("h", Session.SignalingUrl);
            }
            return connStr.ToString();
        }

        private void OnRequiredFeaturesChanged(XRProperties.FeatureFlags flags)
        {
            Session.SetProperties(Properties);
        }

        Schema.UserProperties Properties
        {
            get
            {
                var flags = XREvent.RequiredFeatures;
                var incomingFlags = (Schema.FeatureFlags)0;
                // Each environment feature also requests the environment documents that carry it.
                if (flags.HasFlag(XRProperties.FeatureFlags.Meshes)) incomingFlags |= Schema.FeatureFlags.EnvironmentMeshes | Schema.FeatureFlags.EnvironmentDocuments;
                if (flags.HasFlag(XRProperties.FeatureFlags.Points)) incomingFlags |= Schema.FeatureFlags.EnvironmentPoints | Schema.FeatureFlags.EnvironmentDocuments;
                if (flags.HasFlag(XRProperties.FeatureFlags.Trackables)) incomingFlags |= Schema.FeatureFlags.EnvironmentTrackables | Schema.FeatureFlags.EnvironmentDocuments;
                // Users maps to UserFrames alone, without environment documents. Example: Meshes
                // plus Users requests EnvironmentMeshes, EnvironmentDocuments and UserFrames.
                if (flags.HasFlag(XRProperties.FeatureFlags.Users)) incomingFlags |= Schema.FeatureFlags.UserFrames;

                // Outgoing features stay fixed to scene documents, whatever flags are required.
                var outgoingFlags = Schema.FeatureFlags.SceneDocuments;
                return new Schema.UserProperties()
                {
                    IncomingFeatures = incomingFlags,
                    OutgoingFeatures = outgoingFlags,
                };
            }
        }

        public void Dispose()
        {
            // Users are flagged as deleted but stay in the dictionary, and no UserRemoved is
            // raised; XREvent clears its own set from its Disposed handler.
            foreach (var user in users.Values)
            {
                user.IsDeleted = true;
            }

            XREvent.RequiredFeaturesChanged -= OnRequiredFeaturesChanged;
            DocumentWatcher.Dispose();
            Session.ClientConnected -= OnUserAdded;
            Session.ClientDisconnected -= OnUserRemoved;
            Session.Dispose();

            discoveryBroadcaster?.Dispose();
            discoveryBroadcaster = null;
            // If this session was already replaced, the newer Instance is left in place.
            if (instance == this) instance = null;

            Disposed?.Invoke(this);
        }

        private void OnUserRemoved(object sender, ClientEventArgs e)
        {
            // Unknown client ids are ignored, so a disconnect without a matching connect raises
            // nothing.
            if (users.TryGetValue(e.Client.Id, out XRUser user))
            {
                user.IsDeleted = true;
                users.Remove(e.Client.Id);
                UserRemoved?.Invoke(user);
            }
        }

        private void OnUserAdded(object sender, ClientEventArgs e)
        {
            var user = new XRUser(e.Client);

            // A repeated id replaces the stored user and raises UserAdded again.
            users[user.Id] = user;
            UserAdded?.Invoke(user);
        }
    }
}
