/*
 * Keeps an old controllers-tracking component loadable. Upgrading it deletes the component without
 * adding a replacement, so wires on both its Devices input and its Controllers output are dropped.
 */
namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy
{
    using Grasshopper.Kernel;
    using Grasshopper.Kernel.Parameters;
    using Grasshopper.Kernel.Special;
    using System;
    using System.Collections.Generic;

    public class LegacyTrackControllersComponent : UpgradeLegacyComponent
    {
        public override Guid ComponentGuid => new Guid("{632E8608-9EF8-4D47-886E-DAA14A47F4F6}");

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            // Removing with no replacement means downstream components lose their controller
            // source entirely.
            doc.RemoveObject(this, false);
            yield break;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Devices", "D", "The connected devices", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Controllers", "C", "The tracked controllers", GH_ParamAccess.tree);
        }
    }
}
