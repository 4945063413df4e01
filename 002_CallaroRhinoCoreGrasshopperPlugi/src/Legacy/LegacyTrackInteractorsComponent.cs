/*
 * Replaces an old tracking component that produced interactors with a GetRaysComponent at the same
 * spot. The old component keeps its Devices input and Interactors output so saved definitions
 * still load. Its Upgrade builds the replacement, applies the saved update mode and rewires
 * whatever read its output. It then removes itself from the document.
 */
using System;
using System.Collections.Generic;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.GUI;
using Grasshopper;
using Grasshopper.Kernel.Parameters.Hints;
using Grasshopper.Kernel.Types.Transforms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System.Windows.Forms;

namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy {
    public class LegacyTrackInteractorsComponent : UpgradeLegacyTrackComponent {
        public override Guid ComponentGuid { get { return new Guid("1F7BB7EF-CF50-4C9C-9DEC-84BE10B992BB"); } }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_GenericObject(), "Devices", "D", "The connected devices", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_GenericObject(), "Interactors", "I", "The tracked interactors", GH_ParamAccess.tree);
        }

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            var newComponent = AddInPlace(new GetRaysComponent());
            ConfigureUpdateEvent(newComponent);

            // This must run before RemoveObject, because the recipients are read from this
            // component's output 0. Only output wires move; nothing wired into Devices is carried
            // over.
            MigrateOutputParameters(this, newComponent, [0], [0]);

            doc.RemoveObject(this, false);
            yield return newComponent;
        }

    }
}
