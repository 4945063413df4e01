/*
 * Creates, finds and reads marker points, stored as text dots in a Rhino document. CreateMarker
 * tags a dot with a user string under USER_STRING_KEY and gives it a fixed color on the current
 * layer. FindMarkers and TryParseMarker then recognise markers by that tag.
 */
using Rhino.DocObjects;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Callaro.RhinoCore
{
    internal static class XRMarker
    {
        internal const string USER_STRING_KEY = "IS_QR_CODE";

        public static Color MARKER_COLOR => Color.BlueViolet;

        public static Guid CreateMarker(RhinoDoc doc, Point3d pos, string label)
        {
            var attribue = new ObjectAttributes
            {

            };
            // Readers test only whether the key is present, never its value.
            attribue.SetUserString(USER_STRING_KEY, "1");
            attribue.ColorSource = ObjectColorSource.ColorFromObject;
            attribue.ObjectColor = MARKER_COLOR;
            attribue.LayerIndex = doc.Layers.CurrentLayerIndex;
            return doc.Objects.AddTextDot(label, pos, attribue);
        }

        public static bool TryParseMarker(RhinoObject obj, out Point3d pos, out string label)
        {
            // The dot must also be visible, so a hidden tagged dot is not parsed as a marker.
            if (obj is TextDotObject dotObj &&
                dotObj.Geometry is TextDot &&
                dotObj.Visible &&
                dotObj.Attributes.GetUserString(USER_STRING_KEY) != null)
            {
                pos = ((TextDot)dotObj.Geometry).Point;
                label = ((TextDot)dotObj.Geometry).Text;
                return true;
            }
            // On failure pos is the zero point and label is null, so callers must check the return
            // value.
            pos = default;
            label = null;
            return false;
        }

        public static IEnumerable<TextDotObject> FindMarkers(RhinoDoc doc)
        {
            var objs = doc.Objects;

            var objSettings = new ObjectEnumeratorSettings()
            {
                ObjectTypeFilter = ObjectType.TextDot,
            };

            var results = objs.FindByFilter(objSettings);

            foreach (var obj in results)
            {
                if (obj.Attributes.GetUserString(USER_STRING_KEY) == null)
                    continue;
                // The type test guards the cast, so a filtered object that is not a TextDotObject
                // is skipped.
                if (obj is TextDotObject result) yield return result;
            }
        }
    }
}
