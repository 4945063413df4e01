using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using System;
using System.Linq;

namespace Callaro.RhinoCore
{
    public static class XRObjectPropertiesExtensions
    {
        public static IXRObjectProperties XRGetProperties(this Rhino.DocObjects.RhinoObject obj)
        {
            // Returns the first matching user data, or null when none is attached.
            return (IXRObjectProperties) obj.Attributes.UserData.Where(x => x is IXRObjectProperties).FirstOrDefault();
        }
        private static IXRObjectProperties XRGetOrCreateProperties<T>(this Rhino.DocObjects.RhinoObject obj) where T : IXRObjectProperties
        {
            var retVal = obj.XRGetProperties();
            if (retVal != null)
            {
                return retVal;
            }
            // The type T is used only when no properties exist yet. Properties that are already
            // attached are returned even if they are of another implementation.
            retVal = Activator.CreateInstance<T>();
            // The cast gives null for a T that is not UserData, and adding null to the user data
            // list is not a valid entry.
            obj.Attributes.UserData.Add(retVal as UserData);

            return retVal;
        }

        public static void XRSetDisplayMode<T>(this Rhino.DocObjects.RhinoObject obj, DisplayMode? mode, DocumentManager manager) where T : IXRObjectProperties
        {
            var props = obj.XRGetOrCreateProperties<T>();
            props.DisplayMode = mode;

            if (manager != null)
            {
                var id = ObjectIdShortener.XRId(obj);

                // Only geometry nodes that already exist in the shared document are updated. The
                // node is never created here.
                if (manager.Document.Nodes.TryGetValue(id, out var node) && node is Callaro.Schema.GeometryNode existingNode)
                {
                    manager.SetNode(id, new Callaro.Schema.GeometryNode()
                    {
                        DisplayMode = (Schema.DisplayMode)(mode ?? XRProperties.Instance.ObjectDisplay),
                    }, broadcast: true);
                }
            }
        }

        public static void XRSetInteractivity<T>(this Rhino.DocObjects.RhinoObject obj, InteractionType? interactivity, DocumentManager manager) where T : IXRObjectProperties
        {
            var props = obj.XRGetOrCreateProperties<T>();
            props.Interactivity = interactivity;
            if (manager != null)
            {
                var id = ObjectIdShortener.XRId(obj);

                if (manager.Document.Nodes.TryGetValue(id, out var node) && node is Callaro.Schema.GeometryNode existingNode)
                {
                    manager.SetNode(id, new Callaro.Schema.GeometryNode()
                    {
                        Interactions = (Schema.InteractionType)(interactivity ?? XRProperties.Instance.Interactivity),
                    }, broadcast: true);
                }
            }
        }
    }

    public class XRProperties
    {

        /// <summary>
        /// Raised when the properties have changed.
        /// </summary>
        public static event Action<XRProperties> Changed;


        internal static Schema.DocumentProperties GetDocumentProperties(RhinoDoc doc)
        {
            return new Schema.DocumentProperties()
            {
                Name = doc.Name ?? "Unnamed Rhino Document",
                Type = Schema.DocumentType.Scene,
                ActiveLayerId = ObjectIdShortener.XRId(doc.Layers[doc.Layers.CurrentLayerIndex]),
                Scale = Instance.Scale,
                EnforceZUp = Instance.EnforceZUp,
                IsPrimary = true,
                FarClipDistance = Instance.FarClipDistance,
            };
        }

        public static XRProperties Instance { get; private set; } = new XRProperties();

        /// <summary>
        /// Writes all properties in the object to their defaults.
        /// </summary>
        public static void Reset()
        {
            // A new instance is assigned instead of the fields being cleared, so a caller holding
            // the old instance keeps stale values.
            Instance = new XRProperties();
            Instance.RaiseOnChanged();
        }

        /// <summary>
        /// Creates quick copy with enforced reflection.
        /// </summary>
        public XRProperties Duplicate()
        {
            var duplicate = new XRProperties();
            // Only public fields are copied, and the copy is shallow. The static members and the
            // event are not copied.
            foreach (var f in typeof(XRProperties).GetFields())
            {
                f.SetValue(duplicate, f.GetValue(this));
            }
            return duplicate;
        }

        /// <summary>
        /// Default interactivity of objects.
        /// </summary>
        public InteractionType Interactivity;
        /// <summary>
        /// Default display mode of objects.
        /// </summary>
        public DisplayMode ObjectDisplay;

        /// <summary>
        /// Limits the texture size of the material instances.
        /// </summary>
        public int MaxTextureDimension = 1024;

        /// <summary>
        /// Features that will be included when sending user state to other clients.
        /// </summary>
        public RhinoCore.XRProperties.FeatureFlags UserDisplay = FeatureFlags.Users;

        /// <summary>
        /// Scale factor to convert Rhino units to the user network.
        /// </summary>
        public float Scale = 1;

        /// <summary>
        /// When set, global +Z is explicitly set as up when receiving data from a XR client.
        /// Coordinates will be flipped as needed.
        /// </summary>
        public bool EnforceZUp = true;

        /// <summary>
        /// Distance (in meters) to the clip plane for XR camera rendering.
        /// Lower this value to reduce draw calls.
        /// </summary>
        public float FarClipDistance = 100;

        private static readonly ILogger Log = LogFactory.CreateLogger<DocumentManager>();

        /// <summary>
        /// Flags for enabling user data features.
        /// </summary>
        [Flags]
        public enum FeatureFlags
        {
            None = 0,
            /// <summary>
            /// Users state, including hand, controller and device-related information. 
            /// </summary>
            Users = 1,
            /// <summary>
            /// Meshes in <see cref="XREnvironment"/> instances.
            /// </summary>
            Meshes = 2,
            /// <summary>
            /// Points in <see cref="XREnvironment"/> instances.
            /// </summary>
            Points = 4,
            /// <summary>
            /// <see cref="XRPlane"/> and <see cref="XRAnchor"/> instances in <see cref="XREnvironment"/> instances.
            /// </summary>
            Trackables = 8,
        }

        internal void RaiseOnChanged()
        {
            // Always passes the current Instance, which is not necessarily the object this method
            // was called on.
            Changed?.Invoke(Instance);
        }

        /// <summary>
        /// Saves the XR properties to the Rhino document.
        /// </summary>
        internal static void OnWriteRhinoDocument(RhinoDoc doc, ArchivableDictionary data, FileWriteOptions options)
        {
            Log.LogDebug($"Saving XR Properties...");
            // Save to document
            if (Instance != null)
            {
                // The public fields are serialized to JSON and stored under the key that
                // OnReadRhinoDocument looks up.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(Instance);
                data.Set("xrProperties", json); 
            }
        }

        /// <summary>
        /// Reads the XR properties from the Rhino document.
        /// Falls back to defaults when none were stored.
        /// </summary>
        internal static void OnReadRhinoDocument(RhinoDoc doc, ArchivableDictionary data, FileReadOptions options)
        {
            Log.LogDebug($"Reading XR Properties...");
            // Only read when a document is opened.
            if (!options.OpenMode) return; 

            // Load from document
            if (data != null && 
                data.TryGetString("xrProperties", out var json))
            {
                // Fields missing from older JSON keep their initializer defaults. Null JSON would
                // leave Instance null, and the call below would then throw.
                Instance = Newtonsoft.Json.JsonConvert.DeserializeObject<XRProperties>(json);
                Instance.RaiseOnChanged();
            }
            else
            {
                // A document without stored settings resets them, so values from the previously
                // open document do not carry over.
                Instance = new XRProperties();
                Instance.RaiseOnChanged();
            }
        }
    }
}
