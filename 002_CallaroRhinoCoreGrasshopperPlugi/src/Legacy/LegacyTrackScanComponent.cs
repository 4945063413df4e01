/*
 * Turns an old scan component into a GetMeshesComponent at the same position. It maps the saved
 * update mode onto the new event input and moves consumers of its Geometry output onto the new
 * first output, then removes the old component.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using System;
using System.Collections.Generic;

namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy {
    public class LegacyTrackScanComponent : UpgradeLegacyTrackComponent {
        public override Guid ComponentGuid { get { return new Guid("CB5868A1-A21B-44C9-88BB-EB8C0E9AB6B4"); } }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_GenericObject(), "Devices", "D", "The connected devices", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_GenericObject(), "Geometry", "G", "The geometry", GH_ParamAccess.tree);
        }

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            // AddInPlace's default zero offsets put the new pivot exactly on this one's, so a
            // pivot of (120, 40) is copied as (120, 40).
            var newComponent = AddInPlace(new GetMeshesComponent());
            ConfigureUpdateEvent(newComponent);

            MigrateOutputParameters(this, newComponent, [0], [0]);

            doc.RemoveObject(this, false);
            yield return newComponent;
        }
    }
}
