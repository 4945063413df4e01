using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

using static Callaro.RhinoCore.XRMarker;

namespace Callaro.RhinoCore.RhinoPlugin
{
    public class XRMarkerSelectCommand : Command
    {
        public XRMarkerSelectCommand()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static XRMarkerSelectCommand Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "SelMarker";

        /// <summary>
        /// Returns null, not an empty sequence, for a null document; callers that enumerate the
        /// result must pass a document.
        /// </summary>
        public static IEnumerable<RhinoObject> GetVisibleMarkers(RhinoDoc doc)
        {
            if(doc is null)
            {
                return default;
            }
            
            // Only visible text dots are candidates; TryParseMarker then keeps those that parse as
            // markers.
            RhinoObject[] markers = doc.Objects.FindByFilter(new ObjectEnumeratorSettings()
            {
                ClassTypeFilter = typeof(TextDotObject),
                HiddenObjects = false,
                VisibleFilter = true
            });
            return markers.Where(x => TryParseMarker(x, out _, out _));
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Select returns how many objects were selected, so the count is used directly for the
            // message.
            var markerCount = doc.Objects.Select(GetVisibleMarkers(doc).Select(x => x.Id));

            if(markerCount == 0)
            {
                RhinoApp.WriteLine("No objects added to selection.");
            }
            else
            {
                // Pluralises the message, e.g. "1 marker" and "3 markers".
                RhinoApp.WriteLine($"{markerCount} marker{(markerCount == 1 ? "" : "s")} added to selection.");
                // Redraw only when the selection changed.
                doc.Views.Redraw();
            }

            return Result.Success;
        }
    }
}
