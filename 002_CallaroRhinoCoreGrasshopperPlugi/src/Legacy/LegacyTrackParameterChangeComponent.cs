/*
 * Removes an obsolete parameter-change component from the document without creating any
 * replacement.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Microsoft.Extensions.Logging;
using Rhino.Geometry;

namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy {
    /// <summary>
    /// It derives from the plain legacy base rather than the track base, so no update mode is read
    /// from the file.
    /// </summary>
    public class LegacyTrackParameterChangeComponent : UpgradeLegacyComponent {
        public override Guid ComponentGuid { get { return new Guid("{2FB15AD9-3756-4D4D-BDFB-809ADBFE6A38}"); } }

        /// <summary>
        /// Because it yields nothing, the base class's loop over upgraded objects does no work.
        /// That loop still redraws the canvas and may rename the file and show the upgrade message.
        /// </summary>
        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            doc.RemoveObject(this, false);
            yield break;
        }
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Obsolete", "O", "Obsolete", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Obsolete", "O", "Obsolete", GH_ParamAccess.tree);
        }
    }
}
