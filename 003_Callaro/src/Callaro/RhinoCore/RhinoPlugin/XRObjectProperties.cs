using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;

namespace Callaro.RhinoCore.RhinoPlugin
{
    /// <summary>
    /// Fixed Guid identifies this user data in saved files; changing it stops existing files from
    /// loading it.
    /// </summary>
    [Guid("4A0510D7-EDCE-4090-AEA5-8E294CA15290")]
    public class XRObjectProperties : UserData, IXRObjectProperties
    {
        /// <summary>
        /// Null means the value is inherited rather than set on the object.
        /// </summary>
        public DisplayMode? DisplayMode { get; set; }
        public InteractionType? Interactivity { get; set; }


        public XRObjectProperties()
        {
        }

        public override string Description => "Callaro Properties";

        /// <summary>
        /// Used both for duplication and for reading, copying the nullable fields from source.
        /// </summary>
        protected override void OnDuplicate(UserData source)
        {
            var src = source as XRObjectProperties;

            if (!(source is null))
            {
                DisplayMode = src.DisplayMode;
                Interactivity = src.Interactivity;
            }
        }

        /// <summary>
        /// Nothing is saved when every nullable public property is null, i.e. the object only
        /// inherits. The members UserData adds, such as Description, are not counted.
        /// </summary>
        public override bool ShouldWrite
        {
            get
            {
                foreach (var prop in typeof(XRObjectProperties).GetProperties())
                {
                    if (Nullable.GetUnderlyingType(prop.PropertyType) != null && prop.GetValue(this) != null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        protected override bool Read(BinaryArchiveReader archive)
        {
            // Stored as a single JSON string, so new nullable properties are read as null from
            // older files.
            OnDuplicate(JsonConvert.DeserializeObject<XRObjectProperties>(archive.ReadString()));
            return true;
        }

        protected override bool Write(BinaryArchiveWriter archive)
        {
            // Only the object's own values are written, not the members UserData adds.
            archive.WriteString(JsonConvert.SerializeObject(new { DisplayMode, Interactivity }));
            return true;
        }
    }
}
