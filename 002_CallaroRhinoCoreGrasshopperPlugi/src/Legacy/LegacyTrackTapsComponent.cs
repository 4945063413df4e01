/*
 * Upgrades an old tap detection component to a GetTapsComponent. Read restores a flag for empty
 * taps from the saved file. Upgrade uses that flag, the geometry input's wiring and data mapping,
 * and the wiring of the Index output to set up the replacement, then removes the old component.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;

namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy {
    public class LegacyTrackTapsComponent : UpgradeLegacyTrackComponent {
        /// <summary>
        /// This stays false when the file has no IncludeEmptyTaps entry, because TryGetBoolean
        /// leaves the ref value unchanged if the key is missing.
        /// </summary>
        private bool allowEmptyTaps;

        public override Guid ComponentGuid { get { return new Guid("125B025E-73D0-49E0-9495-FB8C1E65B129"); } }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_GenericObject(), "Devices", "D", "The connected devices", GH_ParamAccess.list);
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_GenericObject(), "Geometry", "G", "The synchronized geometry for tap detection", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_GenericObject(), "User", "U", "The user that initiated the tap", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Index", "I", "The index of the object that was tapped", GH_ParamAccess.item);
        }

        public override bool Read(GH_IReader reader)
        {
            reader.TryGetBoolean("IncludeEmptyTaps", ref this.allowEmptyTaps);

            return base.Read(reader);
        }

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            var newComponent = AddInPlace(new GetTapsComponent());

            // Old output 1 is Index and old input 1 is Geometry; the User output and Devices input
            // have no counterpart in this mapping.
            MigrateOutputParameters(this, newComponent, [1], [newComponent.OutputParamIndexGeometryIndex]);
            MigrateInputParameters(this, newComponent,  [1], [newComponent.InputParamIndexGeometry]);
            // Copies the flatten or graft setting so the new geometry input shapes incoming trees
            // the way the old one did.
            newComponent.Params.Input[newComponent.InputParamIndexGeometry].DataMapping = Params.Input[1].DataMapping;

            ((Grasshopper.Kernel.Parameters.Param_Boolean)(newComponent.Params.Input[newComponent.InputParamIndexAllowEmpty] as Grasshopper.Kernel.Parameters.Param_Boolean)!).SetPersistentData(new GH_Boolean(this.allowEmptyTaps));

            doc.RemoveObject(this, false);
            yield return newComponent;
        }
    }
}
