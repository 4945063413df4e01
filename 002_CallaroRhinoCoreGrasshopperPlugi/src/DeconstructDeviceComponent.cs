using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Drawing;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Deconstructs a device into it's constituent parts
    /// </summary>
    public class DeconstructDeviceComponent : GH_Component, IGH_PreviewObject
    {
        /// <summary>
        /// Each implementation of GH_Component must provide a public 
        /// constructor without any arguments.
        /// Category represents the Tab in which the component will appear, 
        /// Subcategory the panel. If you use non-existing tab or panel names, 
        /// new tabs/panels will automatically be created.
        /// </summary>
        public DeconstructDeviceComponent()
          : base("Deconstruct Device", "Device",
            "Deconstructs a device into it's constituent parts",
            "Callaro", "Get")
        {
        }

        /// <summary>
        /// Places the component in the third group of the Get panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon => Resources.Deconstruct_Devices;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("191F682C-4B4C-4EA4-A708-A621DB1B6E41");

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Takes a single device per solve. Lists and trees are split by Grasshopper and this
            // runs once per item.
            pManager.AddParameter(new Param_Device(), "Device", "D", "The device to deconstruct", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("Plane", "P", "The device position and orientation", GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "N", "The name of the device", GH_ParamAccess.item);
            pManager.AddTextParameter("Type", "T", "The type of device", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Retrieve the device
            XRDeviceGoo device = null;
            // When the input is missing or cannot be converted, no outputs are set for this solve.
            if (!DA.GetData(0, ref device)) return;

            // Outputs are addressed by index, so 0 is Plane, 1 is Name and 2 is Type, following
            // the registration order above. The order of these SetData calls does not matter, but
            // the indices must stay in step with RegisterOutputParams.
            DA.SetData(1, new GH_String(device.Value.Owner.Name.ToString()));
            // The device transform becomes a plane holding both its position and its orientation.
            DA.SetData(0, new GH_Plane(device.Value.Transform.ToPlane()));
            DA.SetData(2, new GH_String(device.Value.DeviceType.ToString()));
        }
    }
}
