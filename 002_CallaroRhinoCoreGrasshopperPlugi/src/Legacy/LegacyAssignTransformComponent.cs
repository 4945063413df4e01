/*
 * Keeps an old assign-transform component loadable and upgrades it into a SyncGeometryComponent.
 * Upgrade moves wires on inputs 0 and 1 to the new component's geometry and transform inputs, then
 * removes the old component and yields the new one. As an iterator, Upgrade does nothing until its
 * sequence is enumerated.
 */
namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy
{
    using Grasshopper.Kernel;
    using Grasshopper.Kernel.Parameters;
    using System;
    using System.Collections.Generic;

    public class LegacyAssignTransformComponent : UpgradeLegacyComponent
    {
        public override Guid ComponentGuid => new Guid("{A716660C-8B4F-455E-9330-283520C01AF1}");

        /// <summary>
        /// Upgrade maps inputs by position, so geometry must stay at 0 and transform at 1.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Synchronized Geometry", "G", "A reference to the synchronized geometry", GH_ParamAccess.item);
            pManager.AddParameter(new Param_GenericObject(), "Transform", "T", "The trnasform to assign", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            var syncGeomComponent = this.AddInPlace(new SyncGeometryComponent());

            // Copy over any input params wired.
            MigrateInputParameters(this, syncGeomComponent, new[] { 0, 1 }, new[] { syncGeomComponent.InputParamIndexGeometry, syncGeomComponent.InputParamIndexTransform });

            // Removal follows migration so the old wiring is still available to copy.
            doc.RemoveObject(this, false);
            yield return syncGeomComponent;
        }
    }
}
