using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Drawing;
using Resources = Callaro.GrasshopperUtils.Properties.Resources;

namespace Callaro.GrasshopperUtils
{
    /// <summary>
    /// Stores its input tree under its input's nickname for the top-level document, notifying the
    /// getters subscribed to that name.
    /// </summary>
    public class SetGlobalVariableComponent : GH_Component
    {
        public override Guid ComponentGuid => new Guid("E605C1E4-56E5-42F9-BCB5-6885285E24BB");
        protected override Bitmap Icon => Resources.set_global;
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public SetGlobalVariableComponent() : base("Set Global Value", "Set Global", "Stores a global value.\nGet Global Value components with the same name output it.", CallaroForGrasshopperUtilitiesInfo.FOLD_PRIMARY, CallaroForGrasshopperUtilitiesInfo.FOLD_FLOW)
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager[pManager.AddGenericParameter("Global", "Global", "Rename this parameter to the global variable ", GH_ParamAccess.tree)].Optional = true;

            Params.Input[0].Attributes = new GetGlobalVariableComponent.CustomHeightAttributes(Params.Input[0], this);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        public string GlobalVariableName => Params.Input[0].NickName;

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            DA.GetDataTree(0, out GH_Structure<IGH_Goo> tree);
            // A shallow copy keeps the items, which getters compare by identity, while the stored
            // tree outlives the input's data being cleared on the next expiry.
            GlobalVariableContainer.SetKeyValuePair(OnPingDocument(), GlobalVariableName, tree?.ShallowDuplicate() ?? new GH_Structure<IGH_Goo>());
        }
    }
}
