using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;
using Microsoft.Extensions.Logging;
using Grasshopper.Kernel.Types;

namespace Callaro.RhinoCore
{
    /// <summary>
    /// Core Rhino facilities for working with users.
    /// </summary>
    public static class XREvent
    {
        /// <summary>
        /// Logging instance.
        /// </summary>
        static readonly ILogger Log = LogFactory.CreateLogger("XREvent");

        /// <summary>
        /// Parameters that were used to filter user states when they were pulled from the server.
        /// Only these properties were received by this client and the update events.
        /// </summary>
        static XRProperties.FeatureFlags m_requiredFeatures = XRProperties.FeatureFlags.None;

        /// <summary>
        /// Count of the subscribers to the state update events.
        /// </summary>
        static int m_userStateSubscriptions = 0;

        /// <summary>
        /// Count of the subscribers to the trackable mesh update events.
        /// </summary>
        static int m_userTrackableSubscriptions = 0;
        
        /// <summary>
        /// Count of the subscribers to the mesh update events.
        /// </summary>
        static int m_userMeshSubscriptions = 0;
        
        /// <summary>
        /// Count of the subscribers to the point-cloud update events.
        /// </summary>
        static int m_userPointsSubscriptions = 0;

        /// <summary>
        /// Guards the subscription counts together with the required features they set.
        /// </summary>
        static readonly object featuresLock = new object();

        /// <summary>
        /// Raised when a user joins the session. The event will directly include information about the user.
        /// </summary>
        public static event EventHandler<XRUserEventArgs> UserAdded;

        /// <summary>
        /// Raised when a user leaves the session. The event will directly include information about the user.
        /// </summary>
        public static event EventHandler<XRUserEventArgs> UserRemoved;

        /// <summary>
        /// The current set of users in the user network.
        /// </summary>
        readonly static HashSet<XRUser> users = new HashSet<XRUser>();

        /// <summary>
        /// Raised only when the value actually changes, so a session can push its new filter to the
        /// server without redundant requests.
        /// </summary>
        internal static event Action<XRProperties.FeatureFlags> RequiredFeaturesChanged;
        /// <summary>
        /// Parameters that were used to filter user states when they were pulled from the server.
        /// Only these properties were received by this client and the update events.
        /// Writing a new value will produce a request on the network user network to restrict the properties to only those described by these flags.
        /// This is done to reduce bandwidth and performance costs.
        /// </summary>
        public static XRProperties.FeatureFlags RequiredFeatures
        {
            get
            {
                return m_requiredFeatures;
            }
            set
            {
                // Equal assignments are ignored, so nothing is logged or raised for them. Several
                // subscriptions to a feature that is already required therefore cost nothing.
                if (value != m_requiredFeatures)
                {
                    m_requiredFeatures = value;
                    Log.LogDebug($"{nameof(XREvent)} required features set to {m_requiredFeatures}");
                    RequiredFeaturesChanged?.Invoke(m_requiredFeatures);
                }
            }

        }

        /// <summary>
        /// Increments a value and add a flag if it was the first item.
        /// </summary>
        static void Increment(ref int store, XRProperties.FeatureFlags flag)
        {
            // Only the transition from zero to one subscriber adds the flag. With three
            // subscribers the counter reads 3 and the flag is set once. The count and the flags
            // change under one lock, so concurrent subscriptions lose no flag update.
            lock (featuresLock)
            {
                if (Interlocked.Increment(ref store) == 1)
                {
                    RequiredFeatures |= flag;
                }
            }
        }

        /// <summary>
        /// Decrement a value and remove a flag if it is zero.
        /// </summary>
        static void Decrement(ref int store, XRProperties.FeatureFlags flag)
        {
            // Only the transition back to zero clears the flag. Unsubscribing two of three
            // handlers leaves it set.
            lock (featuresLock)
            {
                if (Interlocked.Decrement(ref store) == 0)
                {
                    RequiredFeatures &= ~flag;
                }
            }
            // A remove that was never matched by an add pushes the counter negative. A later add
            // then reaches 0 instead of 1 and does not set the flag.
            if (store < 0)
            {
                Log.LogDebug("Event store should not be reduced below zero. An event has been unsubscribed too many times. Feature flags may not be correctly set.");
            }
        }

        /// <summary>
        /// Each backing event starts with a no-op handler, so its delegate is never null.
        /// </summary>
        static event EventHandler<XRUserEventArgs> event_UserUpdated = (_, __) => { };
        /// <summary>
        /// The state of any user updated. New user states are ignored.
        /// Subscribing to this event adds a <see cref="XRProperties.FeatureFlags.Users"/> to the required filters.
        /// </summary>
        public static event EventHandler<XRUserEventArgs> UserUpdated
        {
            add
            {
                // The counter is incremented even when the same handler is added twice. Removing
                // it once then leaves the flag set, because the count stays above zero.
                event_UserUpdated += value;
                Increment(ref m_userStateSubscriptions, XRProperties.FeatureFlags.Users);
            }
            remove
            {
                // The counter is decremented even when the handler was not attached. That is how
                // the count can go below zero.
                event_UserUpdated -= value;
                Decrement(ref m_userStateSubscriptions, XRProperties.FeatureFlags.Users);
            }
        }

        static event EventHandler<XRHandEventArgs> event_HandUpdated = (_, __) => { };
        /// <summary>
        /// The state of any hand changed.
        /// Subscribing to this event adds a <see cref="XRProperties.FeatureFlags.Users"/> to the required filters.
        /// </summary>
        public static event EventHandler<XRHandEventArgs> HandUpdated
        {
            add
            {
                event_HandUpdated += value;
                // Users, hands, interactors, controllers and devices all share one counter. The
                // Users flag stays required while any of these five events has a subscriber.
                Increment(ref m_userStateSubscriptions, XRProperties.FeatureFlags.Users);
            }
            remove
            {
                event_HandUpdated -= value;
                Decrement(ref m_userStateSubscriptions, XRProperties.FeatureFlags.Users);
            }
        }

        static event EventHandler<XRInteractorEventArgs> event_InteractorUpdated = (_, __) => { };
        /// <summary>
        /// The state of any interactor changed.
        /// Subscribing to this event adds a <see cref="XRProperties.FeatureFlags.Users"/> to the required filters.
        /// </summary>
        public static event EventHandler<XRInteractorEventArgs> InteractorUpdated
        {
            add
            {
                event_InteractorUpdated += value;
                Increment(ref m_userStateSubscriptions, XRProperties.FeatureFlags.Users);
            }
            remove
            {
                event_InteractorUpdated -= value;
                Decrement(ref m_userStateSubscriptions, XRProperties.FeatureFlags.Users);
            }
        }

        static event EventHandler<XRControllerEventArgs> event_ControllerUpdated = (_, __) => { };
        /// <summary>
        /// The state of any controller changed.
        /// Subscribing to this event adds a <see cref="XRProperties.FeatureFlags.Users"/> to the required filters.
        /// </summary>
        public static event EventHandler<XRControllerEventArgs> ControllerUpdated
        {
            add
            {
                event_ControllerUpdated += value;
                Increment(ref m_userStateSubscriptions, XRProperties.FeatureFlags.Users);
            }
            remove
            {
                event_ControllerUpdated -= value;
                Decrement(ref m_userStateSubscriptions, XRProperties.FeatureFlags.Users);
            }
        }

        static event EventHandler<XRDeviceEventArgs> event_DeviceUpdated = (_, __) => { };
        /// <summary>
        /// The state of any device changed.
        /// Subscribing to this event adds a <see cref="XRProperties.FeatureFlags.Users"/> to the required filters.
        /// </summary>
        public static event EventHandler<XRDeviceEventArgs> DeviceUpdated
        {
            add
            {
                event_DeviceUpdated += value;
                Increment(ref m_userStateSubscriptions, XRProperties.FeatureFlags.Users);
            }
            remove
            {
                event_DeviceUpdated -= value;
                Decrement(ref m_userStateSubscriptions, XRProperties.FeatureFlags.Users);
            }
        }

        static event EventHandler<XRTrackableEventArgs> event_TrackableUpdated = (_, __) => { };
        /// <summary>
        /// Trackable geometry tracked by the interpretor changed.
        /// Subscribing to this event adds a <see cref="XRProperties.FeatureFlags.Trackables"/> to the required filters.
        /// </summary>
        public static event EventHandler<XRTrackableEventArgs> TrackableUpdated
        {
            add
            {
                event_TrackableUpdated += value;
                // Trackables, meshes and points each have their own counter, so each flag follows
                // only its own event.
                Increment(ref m_userTrackableSubscriptions, XRProperties.FeatureFlags.Trackables);
            }
            remove
            {
                event_TrackableUpdated -= value;
                Decrement(ref m_userTrackableSubscriptions, XRProperties.FeatureFlags.Trackables);
            }
        }

        static event EventHandler<XRGeometryEventArgs> event_MeshUpdated = (_, __) => { };
        /// <summary>
        /// Mesh tracked by the interpretor changed.
        /// Subscribing to this event adds a <see cref="XRProperties.FeatureFlags.Meshes"/> to the required filters.
        /// </summary>
        public static event EventHandler<XRGeometryEventArgs> MeshUpdated
        {
            add
            {
                event_MeshUpdated += value;
                Increment(ref m_userMeshSubscriptions, XRProperties.FeatureFlags.Meshes);
            }
            remove
            {
                event_MeshUpdated -= value;
                Decrement(ref m_userMeshSubscriptions, XRProperties.FeatureFlags.Meshes);
            }
        }

        static event EventHandler<XRGeometryEventArgs> event_PointsUpdated = (_, __) => { };
        /// <summary>
        /// Point-clouds tracked by the interpretor changed.
        /// Subscribing to this event adds a <see cref="XRProperties.FeatureFlags.Points"/> to the required filters.
        /// </summary>
        public static event EventHandler<XRGeometryEventArgs> PointsUpdated
        {
            add
            {
                event_PointsUpdated += value;
                Increment(ref m_userPointsSubscriptions, XRProperties.FeatureFlags.Points);
            }
            remove
            {
                event_PointsUpdated -= value;
                Decrement(ref m_userPointsSubscriptions, XRProperties.FeatureFlags.Points);
            }
        }

        /// <summary>
        /// Event base. Stores old and new state objects. If one is null it means it was added or deleted from the network.
        /// </summary>
        public class UpdateEventArgs<T> : XREventArgs
        {
            /// <summary>
            /// State before update.
            /// </summary>
            public readonly T OldState;
            /// <summary>
            /// State after update.
            /// </summary>
            public readonly T NewState;

            /// <summary>
            /// Is there a next state?
            /// </summary>
            public bool Added => OldState == null && NewState != null;

            /// <summary>
            /// Is there a previous state?
            /// </summary>
            public bool Deleted => OldState != null && NewState == null;

            /// <summary>
            /// Creates a new event args with a given previous and next state.
            /// </summary>
            public UpdateEventArgs(T oldState, T newState)
            {
                OldState = oldState;
                NewState = newState;
            }
        }

        /// <summary>
        /// Arguments for <see cref="XREvent.InteractorUpdated"/>. Describes and carry state.
        /// </summary>
        public class XRInteractorEventArgs : UpdateEventArgs<XRInteractor>
        {
            public XRInteractorEventArgs(XRInteractor oldState, XRInteractor newState) : base(oldState, newState) { }
        }

        /// <summary>
        /// Arguments for <see cref="XREvent.HandUpdated"/>. Describes and carry state.
        /// </summary>
        public class XRHandEventArgs : UpdateEventArgs<XRHand>
        {
            public XRHandEventArgs(XRHand oldState, XRHand newState) : base(oldState, newState) { }
        }

        /// <summary>
        /// Arguments for <see cref="XREvent.ControllerUpdated"/>. Describes and carry state.
        /// </summary>
        public class XRControllerEventArgs : UpdateEventArgs<XRController>
        {
            public XRControllerEventArgs(XRController oldState, XRController newState) : base(oldState, newState) { }
        }

        /// <summary>
        /// Arguments for <see cref="XREvent.DeviceUpdated"/>. Describes and carry state.
        /// </summary>
        public class XRDeviceEventArgs : UpdateEventArgs<XRDevice>
        {
            public XRDeviceEventArgs(XRDevice oldState, XRDevice newState) : base(oldState, newState) { }
        }

        /// <summary>
        /// Arguments for <see cref="XREvent.TrackableUpdated"/>. Describes and carry state.
        /// </summary>
        public class XRTrackableEventArgs : UpdateEventArgs<XRTrackable>
        {
            public XRTrackableEventArgs(XRTrackable oldState, XRTrackable newState) : base(oldState, newState) { }
        }

        /// <summary>
        /// Arguments for <see cref="XREvent.MeshUpdated"/>. Describes and carry state.
        /// </summary>
        public class XRGeometryEventArgs : UpdateEventArgs<XRGeometryGoo>
        {
            public XRGeometryEventArgs(XRGeometryGoo oldState, XRGeometryGoo newState) : base(oldState, newState) { }
        }

        /// <summary>
        /// Arguments for <see cref="XREvent.UserAdded"/>. Describes and carry state.
        /// </summary>
        public class XRUserEventArgs : UpdateEventArgs<XRUser>
        {
            public XRUserEventArgs(XRUser oldState, XRUser newState) : base(oldState, newState) { }
        }

        /// <summary>
        /// Base type for event args.
        /// </summary>
        public class XREventArgs : EventArgs { }

        /// <summary>
        /// Get a copy of the current user set. The first positions are the oldest users.
        /// </summary>
        public static IEnumerable<XRUser> CurrentUsers()
        {
            // The result is built lazily over the live set. Enumerating it while users join or
            // leave can throw.
            return users.OrderBy(x => x.CreationTime);
        }

        /// <summary>
        /// Invokes each handler of an event, logging exceptions instead of propagating them.
        /// </summary>
        static void SafeInvoke<T>(EventHandler<T> ev, T args) where T : EventArgs
        {
            // Without subscribers the static UserAdded and UserRemoved events are null. The update
            // events always carry their no-op handler.
            if (ev == null) return;
            // Each handler runs on its own, so a throwing handler does not prevent the remaining
            // handlers from being called.
            foreach (var d in ev.GetInvocationList())
            {
                // DynamicInvoke wraps a handler's exception, so the logged message is usually the
                // wrapper's text and not the handler's own.
                try { d.DynamicInvoke(null, args); }
                catch (Exception e) 
                { 
                    Log.LogWarning("Exception in XR event handler: " + e.Message);
                    Log.LogDebug(e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Hook into user network status.
        /// </summary>
        static XREvent()
        {
            // Subscribing before reading Instance means a session created afterwards is still
            // picked up. A session that already exists is attached by hand below.
            XRSession.Created += OnSyncCreated;
            XRSession.Disposed += OnSyncDisposed;
            var instance = XRSession.Instance;
            if (instance != null)
            {
                OnSyncCreated(instance);
            }
        }

        static void OnSyncCreated(XRSession sync)
        {
            // Hooks are attached before existing users are replayed, so a user joining during the
            // replay is not missed. A user seen both ways is deduplicated by the set.
            sync.UserAdded += OnUserAdded;
            sync.UserRemoved += OnUserRemoved;
            // In case some users were added before the session was established.
            foreach (var u in sync.Users)
            {
                OnUserAdded(u);
            }
        }
        static void OnSyncDisposed(XRSession sync)
        {
            // A copy is taken because OnUserRemoved removes from the set while it is being
            // iterated.
            foreach (var user in users.ToArray())
            {
                OnUserRemoved(user);
            }
            sync.UserAdded -= OnUserAdded;
            sync.UserRemoved -= OnUserRemoved;
        }

        static void OnUserRemoved(XRUser user)
        {
            // Handlers are detached before the membership check, so a user who is not in the set
            // still loses this class's hooks.
            DeregisterUser(user);
            if (!users.Remove(user)) return;
            SafeInvoke(UserRemoved, new XRUserEventArgs(user, null));
        }

        static void OnUserAdded(XRUser user)
        {
            // Handlers are attached only when the user is new to the set, so a user seen both by
            // the join and by the replay is subscribed once.
            if (!users.Add(user)) return;
            RegisterUser(user);
            SafeInvoke(UserAdded, new XRUserEventArgs(null, user));
        }

        static void RegisterUser(XRUser user)
        {
            user.Updated += OnUserUpdated;
            user.ControllerAdded += OnControllerAdded;
            user.DeviceAdded += OnDeviceAdded;
            user.HandAdded += OnHandAdded;
            user.InteractorAdded += OnInteractorAdded;
            user.Environment.TrackableUpdated += OnUserTrackableUpdated;
            user.Environment.GeometryUpdated += OnUserGeometryUpdated;
        }

        static void DeregisterUser(XRUser user)
        {
            user.Updated -= OnUserUpdated;
            user.ControllerAdded -= OnControllerAdded;
            user.DeviceAdded -= OnDeviceAdded;
            user.HandAdded -= OnHandAdded;
            user.InteractorAdded -= OnInteractorAdded;
            user.Environment.TrackableUpdated -= OnUserTrackableUpdated;
            user.Environment.GeometryUpdated -= OnUserGeometryUpdated;
        }

        static void OnInteractorAdded(XRInteractor obj)
        {
            // The item's later updates are forwarded to the shared event. The call below reports
            // the item itself as an addition, with a null old state.
            obj.Updated += OnInteractorUpdated;
            OnInteractorUpdated(null, obj);
        }

        static void OnInteractorUpdated(XRInteractor oldState, XRInteractor newState)
        {
            SafeInvoke(event_InteractorUpdated, new XRInteractorEventArgs(oldState, newState));
        }

        static void OnDeviceAdded(XRDevice device)
        {
            device.Updated += OnDeviceUpdated;
            OnDeviceUpdated(null, device);
        }

        static void OnDeviceUpdated(XRDevice oldState, XRDevice newState)
        {
            SafeInvoke(event_DeviceUpdated, new XRDeviceEventArgs(oldState, newState));
        }

        static void OnHandAdded(XRHand obj)
        {
            obj.Updated += OnHandUpdated;
            OnHandUpdated(null, obj);
        }

        static void OnHandUpdated(XRHand oldState, XRHand newState)
        {
            SafeInvoke(event_HandUpdated, new XRHandEventArgs(oldState, newState));
        }

        static void OnControllerAdded(XRController obj)
        {
            obj.Updated += OnControllerUpdated;
            OnControllerUpdated(null, obj);
        }

        static void OnControllerUpdated(XRController oldState, XRController newState)
        {
            SafeInvoke(event_ControllerUpdated, new XRControllerEventArgs(oldState, newState));
        }

        static void OnUserGeometryUpdated(XRGeometryGoo oldGeom, XRGeometryGoo newGeom)
        {
            // The old state decides the type, with the new state as a fallback. A geometry that is
            // neither a Mesh nor a PointCloud raises no event.
            var type = oldGeom?.Value.GetType() ?? newGeom?.Value.GetType();
            if (type == typeof(Mesh)) SafeInvoke(event_MeshUpdated, new XRGeometryEventArgs(oldGeom, newGeom));
            else if (type == typeof(PointCloud)) SafeInvoke(event_PointsUpdated, new XRGeometryEventArgs(oldGeom, newGeom));
        }

        static void OnUserTrackableUpdated(XRTrackableGoo oldTrackable, XRTrackableGoo newTrackable)
        {
            // The goo wrappers are unwrapped, so subscribers receive the bare XRTrackable, or null
            // on addition or removal.
            SafeInvoke(event_TrackableUpdated, new XRTrackableEventArgs(oldTrackable?.Value, newTrackable?.Value));
        }

        static void OnUserUpdated(XRUser user)
        {
            // No previous state is kept, so both states are the same object and neither Added nor
            // Deleted is ever true.
            SafeInvoke(event_UserUpdated, new XRUserEventArgs(user, user));
        }
    }
}
