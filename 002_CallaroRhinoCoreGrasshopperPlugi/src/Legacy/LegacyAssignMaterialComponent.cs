/*
 * Keeps an old assign-material component loadable and upgrades it into a SyncGeometryComponent.
 * Upgrade adds the new component through AddInPlace and moves wires from inputs 0 and 1 to its
 * geometry and material inputs. It then removes the old component and yields the replacement.
 * Because Upgrade is an iterator, none of this runs until its result is enumerated.
 */
namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy
{
    using Grasshopper.Kernel;
    using Grasshopper.Kernel.Parameters;
    using System;
    using System.Collections.Generic;

    public class LegacyAssignMaterialComponent : UpgradeLegacyComponent
    {
        public override Guid ComponentGuid => new Guid("{E5D07541-40BF-4829-AE4A-C448DD99DCA1}");

        /// <summary>
        /// The input order, geometry then material, must stay as is, because Upgrade migrates by
        /// positions 0 and 1.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Synchronized Geometry", "G", "A reference to the synchronized geometry", GH_ParamAccess.item);
            pManager.AddParameter(new Param_GenericObject(), "Material", "M", "A reference to the synchronized material", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            var syncGeomComponent = this.AddInPlace(new SyncGeometryComponent());

            // Copy over any input params wired.
            MigrateInputParameters(this, syncGeomComponent, new[] { 0, 1 }, new[] { syncGeomComponent.InputParamIndexGeometry, syncGeomComponent.InputParamIndexMaterial });

            // Removal comes after migration, while the old parameters still list their sources.
            doc.RemoveObject(this, false);
            yield return syncGeomComponent;
        }
    }
}
