/*
 * Upgrades an old hand-tracking component into a GetHandsComponent chained into a
 * DeconstructHandComponent. Output 0 of the getter feeds input 0 of the deconstructor. Wires on
 * the old Hands output move to the deconstructor's points output, so downstream points now come
 * through the two-step chain. The old Devices input wiring is not migrated.
 */
namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy
{
    using Grasshopper.Kernel;
    using Grasshopper.Kernel.Parameters;
    using Grasshopper.Kernel.Special;
    using System;
    using System.Collections.Generic;

    public class LegacyTrackHandsComponent : UpgradeLegacyTrackComponent
    {
        public override Guid ComponentGuid => new Guid("7557E541-5449-40F6-A394-5891BA10A983");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Devices", "D", "The connected devices", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Hands", "H", "The points of the tracked hands", GH_ParamAccess.tree);
        }

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            // Opposite x offsets, -36 and 36, put the two components at different spots, with the
            // getter on the negative side.
            var getHandsComponent = this.AddInPlace(new GetHandsComponent(), x: -36);
            var deconstructHandComponent = this.AddInPlace(new DeconstructHandComponent(), x: 36);
            // Without this link, the deconstructor would have no hand data to produce points from.
            Connect(getHandsComponent, 0, deconstructHandComponent, 0);

            // useless, we don't save this.
            ConfigureUpdateEvent(getHandsComponent);

            // Copy over any output params wired.
            MigrateOutputParameters(this, deconstructHandComponent, new[] { 0 }, new[] { deconstructHandComponent.OutputParamIndexPoints });


            // Both new components are yielded, the getter first, after the old one is removed.
            doc.RemoveObject(this, false);
            yield return getHandsComponent;
            yield return deconstructHandComponent;
        }
    }
}
