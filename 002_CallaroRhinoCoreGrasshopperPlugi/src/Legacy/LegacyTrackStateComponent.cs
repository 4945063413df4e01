/*
 * Replaces an old state tracking component with a GetInteractorStateComponent at the same spot. It
 * moves the wires reading its State output onto the new first output, then deletes itself.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Microsoft.Extensions.Logging;
using Rhino.Geometry;

namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy {
    public class LegacyTrackStateComponent : UpgradeLegacyTrackComponent {
        public override Guid ComponentGuid { get { return new Guid("04478BE6-6703-4ADE-8C95-CF4DE62EC602"); } }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_GenericObject(), "Devices", "D", "The connected devices", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_GenericObject(), "State", "S", "The tracked state", GH_ParamAccess.tree);
        }

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            // No ConfigureUpdateEvent call follows, unlike the other track upgrades, so the update
            // mode read from the file is not applied here.
            var newComponent = AddInPlace(new GetInteractorStateComponent());

            MigrateOutputParameters(this, newComponent, [0], [0]);

            doc.RemoveObject(this, false);
            yield return newComponent;
        }
    }
}
