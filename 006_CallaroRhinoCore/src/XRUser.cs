/*
 * Mirrors one remote client as a user in Rhino: its device pose, hands, controllers and
 * interactors, plus an environment document holding geometry and trackables. The constructor
 * subscribes to the client's events and then applies the client's current state directly. Each
 * state update is marshalled to the Rhino UI thread. There the environment origin, the part
 * dictionaries and the device are refreshed in that order, and then Updated fires. Parts are
 * created the first time they appear and announced through the Added events. AllPreviewData
 * collects whatever the display flags allow for viewport drawing.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using Rhino;
using Rhino.Geometry.Collections;
using Microsoft.Extensions.Logging;
using Callaro.Schema;
using Mesh = Rhino.Geometry.Mesh;
using Transform = Rhino.Geometry.Transform;

namespace Callaro.RhinoCore
{
    public class XRUser
    {
        public System.Drawing.Color Color { get; private set; } = System.Drawing.Color.MediumBlue;
        /// <summary>
        /// DisplayMaterial's second argument is transparency, so the default material is MediumBlue
        /// at 0.8 transparency.
        /// </summary>
        public DisplayMaterial Material { get; private set; } = new DisplayMaterial(System.Drawing.Color.MediumBlue, 0.8);
        public string Id => Client.Id;

        public string Name { get; private set; }

        public DeviceType DeviceType { get; private set; }

        public bool IsDeleted { get; internal set; }
        public DateTime CreationTime;

        public int UpdateTime;

        public XRDevice Device { get; private set; }

        public XRDocument Environment { get; private set; }

        public ClientConnectionState ConnectionState => Client.ConnectionState;

        public event Action<XRUser> ConnectionStateUpdated;

        /// <summary>
        /// Keyed by the ids in the client's state maps. Entries are added but never removed here; a
        /// part missing from a later update is kept and reset with Set(null).
        /// </summary>
        public readonly Dictionary<string, XRHand> Hands = new Dictionary<string, XRHand>();
        public readonly Dictionary<string, XRInteractor> Interactors = new Dictionary<string, XRInteractor>();
        public readonly Dictionary<string, XRController> Controllers = new Dictionary<string, XRController>();

        /// <summary>
        /// The transfomation from the model (world) space to the document's (world) space.
        /// </summary>
        public Transform TransformToDocumentCoordinates => Environment.TransformToDocumentCoordinates;
        /// <summary>
        /// Tied to the same Users flag that gates device, hand, interactor and controller preview
        /// in AllPreviewData.
        /// </summary>
        public bool RenderToViewport => XRProperties.Instance.UserDisplay.HasFlag(XRProperties.FeatureFlags.Users);

        /// <summary>
        /// This is a lazy iterator: the flags and collections are read when it is enumerated, not
        /// when it is called, so each enumeration reflects the current settings.
        /// </summary>
        public IEnumerable<IGH_PreviewData> AllPreviewData()
        {
            if (XRProperties.Instance.UserDisplay.HasFlag(XRProperties.FeatureFlags.Users))
            {
                // Device stays null until the first state update creates it, and untracked parts
                // are skipped.
                if (Device != null && Device.IsTracked)
                    yield return new XRDeviceGoo(Device);
                foreach (var hand in Hands.Values)
                {
                    if (hand.IsTracked)
                        yield return new XRHandGoo(hand);
                }
                foreach (var interactor in Interactors.Values)
                {
                    if (interactor.IsTracked)
                        yield return new XRInteractorGoo(interactor);
                }
                foreach (var controller in Controllers.Values)
                {
                    if (controller.IsTracked)
                        yield return new XRControllerGoo(controller);
                }
            }

            if (XRProperties.Instance.UserDisplay.HasFlag(XRProperties.FeatureFlags.Points) || XRProperties.Instance.UserDisplay.HasFlag(XRProperties.FeatureFlags.Meshes))
            {
                foreach (var geo in Environment.Geometry.Values)
                {
                    // A geometry item whose Source is neither a point cloud nor a mesh is never
                    // yielded. Since one source cannot be both, no item is yielded twice.
                    if (geo.Source is PointCloud && XRProperties.Instance.UserDisplay.HasFlag(XRProperties.FeatureFlags.Points))
                    {
                        yield return geo;
                    }

                    if (geo.Source is Mesh && XRProperties.Instance.UserDisplay.HasFlag(XRProperties.FeatureFlags.Meshes))
                        yield return geo;
                }
            }

            if (XRProperties.Instance.UserDisplay.HasFlag(XRProperties.FeatureFlags.Trackables))
            {
                // Trackables are yielded without any tracking check, unlike the user's parts.
                foreach (var trackable in Environment.Trackables.Values)
                {
                    yield return trackable;
                }
            }
        }

        internal XRUser(Client user)
        {
            Client = user;
            DeviceType = (DeviceType)user.DeviceType;

            user.ConnectionStateChanged += OnStateUpdated;

            Name = user.Name;
            user.UserStateSet += OnUserStateSet;

            user.DocumentAdded += OnDocumentAdded;
            user.DocumentRemoved += OnDocumentRemoved;

            // The environment must exist before the initial OnUserStateSet call below, whose
            // queued work updates its origin.
            Environment = new XRDocument(this);

            // Applies the state the client already holds at construction; sender is null for this
            // direct call.
            OnUserStateSet(null, new ClientEventArgs(user));
        }

        void OnStateUpdated(object sender, ClientEventArgs e)
        {
            ConnectionStateUpdated?.Invoke(this);
        }

        void OnDocumentRemoved(object sender, DocumentEventArgs e)
        {
            // Removal only logs a message, and nothing here clears the environment.
            if (e.Document.Document.Properties.Type == DocumentType.Environment)
            {
                Log.LogDebug("Environment document removed.");
            }
        }

        void OnDocumentAdded(object sender, DocumentEventArgs e)
        {
            // Only environment documents are accepted; any other type is logged as a warning and
            // dropped.
            if (e.Document.Document.Properties.Type == DocumentType.Environment)
            {
                Environment.SetDocument(e.Document);
                Log.LogDebug("Environment document added.");
            }
            else
            {
                Log.LogWarning("Received an unexpected document of type \"{DOCTYPE}\"", e.Document.Document.Properties.Type);
            }
        }

        void OnUserStateSet(object sender, ClientEventArgs e)
        {
            var user = e.Client.UserState;
            // With no user state there is nothing to apply, and no Updated event is raised.
            if (user == null) return;

            // All changes to the dictionaries, device and environment happen on the Rhino UI
            // thread. Updated is raised there too, so its subscribers run on that thread.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // When the update has no timestamp, the local millisecond tick count, which fits
                // an int, is used in its place.
                UpdateTime = user.Timestamp == null ? System.Environment.TickCount : user.Timestamp.GetValueOrDefault();

                // The document origin is set before the parts, and Updated fires only after all
                // four part updates, so handlers see a complete state.
                UpdateTransforms(user);

                UpdateControllers(user.Controllers);
                UpdateInteractors(user.Interactors);
                UpdateHands(user.Hands);
                UpdateDevice(user);

                Updated?.Invoke(this);
            }));

        }

        void UpdateDevice(UserState user)
        {
            if (Device == null)
            {
                // The device is created once with the user's id, and DeviceAdded fires after its
                // first pose is set.
                Device = new XRDevice(this, Id);
                Device.SetTransform(user.Pose);
                DeviceAdded?.Invoke(Device);
            }
            else
            {
                Device.SetTransform(user.Pose);
            }
        }

        void UpdateTransforms(UserState user)
        {
            Environment.UpdateOrigin(user.DocumentTransforms);
        }

        /// <summary>
        /// A null map means the update carries no interactors, and the existing entries are left
        /// untouched rather than reset.
        /// </summary>
        void UpdateInteractors(Dictionary<string, Interactor> newObjs)
        {
            if (newObjs != null)
            {
                //Check if existing interactors no longer exist
                foreach (var interactor in Interactors)
                {
                    if (!newObjs.ContainsKey(interactor.Key))
                    {
                        // Old interactor doesn't exist in new
                        interactor.Value.Set(null);
                    }
                }

                // Add/Update new interactors
                foreach (var interactor in newObjs)
                {
                    // check if interactor already exists, add new if not
                    if (!Interactors.TryGetValue(interactor.Key, out var newInteractor))
                    {
                        Interactors.Add(interactor.Key, newInteractor = new XRInteractor(this, interactor.Key));
                        newInteractor.Set(interactor.Value);
                        // Raised after the first Set, so handlers receive an initialized
                        // interactor; the continue skips a second Set.
                        InteractorAdded?.Invoke(newInteractor);
                        continue;
                    }

                    //if interactor exists, only update the fields that need updating
                    newInteractor.Set(interactor.Value);
                }
            }
        }
        /// <summary>
        /// Follows the same pattern as UpdateInteractors: a null map changes nothing, a missing key
        /// gets Set(null), and a new key is created, set and announced through ControllerAdded.
        /// </summary>
        void UpdateControllers(Dictionary<string, Controller> newObjs)
        {
            if (newObjs != null)
            {
                //Check if existing controllers no longer exist
                foreach (var controller in Controllers)
                {
                    if (!newObjs.ContainsKey(controller.Key))
                    {
                        // Old controller doesn't exist in new
                        controller.Value.Set(null);
                    }
                }

                // Add/Update new controllers
                foreach (var controller in newObjs)
                {
                    // check if controller already exists, add new if not
                    if (!Controllers.TryGetValue(controller.Key, out var newController))
                    {
                        Controllers.Add(controller.Key, newController = new XRController(this, controller.Key));
                        newController.Set(controller.Value);
                        ControllerAdded?.Invoke(newController);
                        continue;
                    }

                    //if controller exists, only update the fields that need updating
                    newController.Set(controller.Value);
                }
            }
        }
        /// <summary>
        /// Same pattern for hands, announced through HandAdded after the first Set.
        /// </summary>
        void UpdateHands(Dictionary<string, Hand> newObjs)
        {
            if (newObjs != null)
            {
                //Check if existing hands no longer exist
                foreach (var hand in Hands)
                {
                    if (!newObjs.ContainsKey(hand.Key))
                    {
                        // Old hand doesn't exist in new
                        hand.Value.Set(null);
                    }
                }

                // Add/Update new hands
                foreach (var hand in newObjs)
                {
                    // check if hand already exists, add new if not
                    if (!Hands.TryGetValue(hand.Key, out var newHand))
                    {
                        Hands.Add(hand.Key, newHand = new XRHand(this, hand.Key));
                        newHand.Set(hand.Value);
                        HandAdded?.Invoke(newHand);
                        continue;
                    }

                    //if hand exists, only update the fields that need updating
                    newHand.Set(hand.Value);
                }
            }
        }

        /// <summary>
        /// The wrapped client connection; Id and ConnectionState read through to it.
        /// </summary>
        readonly Client Client;

        static readonly ILogger Log = LogFactory.CreateLogger<XRUser>();

        /// <summary>
        /// Raised on the UI thread after every applied user state.
        /// </summary>
        public event Action<XRUser> Updated;
        public event Action<XRDevice> DeviceAdded;
        public event Action<XRInteractor> InteractorAdded;
        public event Action<XRController> ControllerAdded;
        public event Action<XRHand> HandAdded;
    }
}
