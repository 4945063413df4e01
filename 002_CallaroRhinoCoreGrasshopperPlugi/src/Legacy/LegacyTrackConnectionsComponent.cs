/*
 * Keeps an old connections-tracking component loadable. Its upgrade only deletes it and yields no
 * replacement, so any wires to its Devices output are dropped with it.
 */
namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy
{
    using Grasshopper.Kernel;
    using Grasshopper.Kernel.Parameters;
    using Grasshopper.Kernel.Special;
    using System;
    using System.Collections.Generic;

    public class LegacyTrackConnectionsComponent : UpgradeLegacyComponent
    {
        public override Guid ComponentGuid => new Guid("{93FF3A4F-2304-455F-9376-96E673F5365E}");

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            // There is no replacement component, so there is nothing to migrate before removal.
            doc.RemoveObject(this, false);
            yield break;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Upgrade maps this output to nothing, so recipients lose this source.
            pManager.AddParameter(new Param_GenericObject(), "Devices", "D", "The connected devices", GH_ParamAccess.list);
        }
    }
}
