/*
 * Upgrades an old device-tracking component into a GetDevicesComponent. Upgrade configures the new
 * component's update event and moves wires from old output 0 to new output 0. Wires on the old
 * Devices input are not migrated. The old component is then removed and the new one yielded.
 */
namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy
{
    using Grasshopper.Kernel;
    using Grasshopper.Kernel.Parameters;
    using Grasshopper.Kernel.Special;
    using System;
    using System.Collections.Generic;

    public class LegacyTrackDeviceComponent : UpgradeLegacyTrackComponent
    {
        public override Guid ComponentGuid => new Guid("{AA4548E6-DE22-461A-866A-567BC64C3128}");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Devices", "D", "The connected devices", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Device(), "Device", "D", "The tracked device", GH_ParamAccess.tree);
        }

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            // The new component is added through AddInPlace before any wiring is moved to it.
            var component = this.AddInPlace(new GetDevicesComponent());

            // useless, we don't save this.
            ConfigureUpdateEvent(component);

            // copy over stuff
            MigrateOutputParameters(this, component, new[] { 0 }, new[] { 0 });

            // Removal comes after the output migration, while the old recipients are still
            // attached.
            doc.RemoveObject(this, false);
            yield return component;
        }
    }
}
