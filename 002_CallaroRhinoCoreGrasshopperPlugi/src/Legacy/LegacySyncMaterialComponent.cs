/*
 * Upgrades an old one-input, one-output material component into a single Param_SyncMaterial
 * parameter. Upgrade wires every source of old input 0 into the new parameter and makes every
 * recipient of old output 0 read from it, so the parameter sits where the component was in the
 * graph. It then removes the old component and yields the parameter, but only once the sequence is
 * enumerated.
 */
namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy
{
    using Grasshopper.Kernel;
    using Grasshopper.Kernel.Parameters;
    using System;
    using System.Collections.Generic;

    public class LegacySyncMaterialComponent : UpgradeLegacyComponent
    {
        public override Guid ComponentGuid => new Guid("{52F67FB4-D3C1-466C-88E2-7D9FE63A8939}");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Material", "M", "The material or swatch", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Synchronized Material", "M", "A reference to the synchronized material", GH_ParamAccess.item);
        }

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            var input = this.AddInPlace(new Param_SyncMaterial());

            // Sources and recipients are read before RemoveObject, while the old parameters still
            // hold them.
            foreach (var source in Params.Input[0].Sources)
            {
                input.AddSource(source);
            }

            foreach (var recipient in Params.Output[0].Recipients)
            {
                recipient.AddSource(input);
            }

            doc.RemoveObject(this, false);
            // ExpireLayout makes the new parameter's display layout be recomputed after the
            // rewiring.
            input.Attributes.ExpireLayout();
            yield return input;
        }
    }
}
