/*
 * Upgrades an old text-tag component into a ConstructTextDotComponent feeding a
 * SyncGeometryComponent. The text-dot component takes over wires on the three old inputs in order,
 * and the sync component takes over the wires on the old output. The text-dot output 0 is then
 * wired into the sync geometry input, so data still flows from the old inputs to the old
 * recipients. Both new components are yielded after the old one is removed.
 */
namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy
{
    using Grasshopper.Kernel;
    using Grasshopper.Kernel.Parameters;
    using System;
    using System.Collections.Generic;

    public class LegacySyncTextTagComponent : UpgradeLegacyComponent
    {
        public override Guid ComponentGuid => new Guid("{48CF1A36-41C8-4A3F-AAD0-FE5626DC93D5}");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Text, point and size must stay at positions 0, 1 and 2, which Upgrade maps
            // one-to-one onto the text-dot component's inputs.
            pManager[pManager.AddGenericParameter("Text", "T", "The text to synchronize", GH_ParamAccess.item)].Optional = false;
            pManager[pManager.AddGenericParameter("Point", "P", "The location of the text", GH_ParamAccess.item)].Optional = true;
            pManager[pManager.AddGenericParameter("Size", "S", "The size of the text, in your Rhino document units", GH_ParamAccess.item)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Synchronized Geometry", "S", "A reference to the synchronized geometry", GH_ParamAccess.item);
        }

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            // Opposite x offsets, 36 and -36, keep the two new components from being added at the
            // same spot.
            var syncGeomComponent = this.AddInPlace(new SyncGeometryComponent(), x: 36);
            var constructTextDotComponent = this.AddInPlace(new ConstructTextDotComponent(), x: -36);

            // Copy over any input params wired.
            MigrateInputParameters(this, constructTextDotComponent, new[] { 0, 1, 2 }, new[] { 0, 1, 2 });

            // Copy over any output params wired.
            MigrateOutputParameters(this, syncGeomComponent, new[] { 0 }, new[] { syncGeomComponent.OutputParamIndexGeometry });

            // This wire links the two new components. Without it, the sync component would get no
            // geometry from the migrated inputs.
            syncGeomComponent.Params.Input[syncGeomComponent.InputParamIndexGeometry].AddSource(constructTextDotComponent.Params.Output[0]);

            doc.RemoveObject(this, false);
            yield return syncGeomComponent;
            yield return constructTextDotComponent;
        }
    }
}
