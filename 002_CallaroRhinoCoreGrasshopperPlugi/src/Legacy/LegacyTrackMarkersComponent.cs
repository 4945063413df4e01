/*
 * Swaps an old marker tracking component for a GetTrackablesComponent at the same position. It
 * carries over the saved update mode and the wires that read its Markers output, then deletes the
 * old component.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Microsoft.Extensions.Logging;
using Rhino.Geometry;

namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy {
    public class LegacyTrackMarkersComponent : UpgradeLegacyTrackComponent {
        public override Guid ComponentGuid { get { return new Guid("{55841262-85B4-4262-B712-A220F256115F}"); } }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_GenericObject(), "Devices", "D", "The connected devices", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_GenericObject(), "Markers", "M", "The tracked markers", GH_ParamAccess.tree);
        }

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            var newComponent = AddInPlace(new GetTrackablesComponent());
            ConfigureUpdateEvent(newComponent);

            // Each recipient of old output 0 gains new output 0 as a source. The recipients are
            // read from this component, so this step comes before the removal below.
            MigrateOutputParameters(this, newComponent, [0], [0]);

            doc.RemoveObject(this, false);
            yield return newComponent;
        }
    }
}
