using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Deconstructs an environment mesh into it's constituent parts
    /// </summary>
    public class DeconstructEnvironmentMeshComponent : GH_Component, IGH_PreviewObject
    {
        /// <summary>
        /// Each implementation of GH_Component must provide a public 
        /// constructor without any arguments.
        /// Category represents the Tab in which the component will appear, 
        /// Subcategory the panel. If you use non-existing tab or panel names, 
        /// new tabs/panels will automatically be created.
        /// </summary>
        public DeconstructEnvironmentMeshComponent()
          : base("Deconstruct Environment", "Environment",
            "Deconstructs an environment mesh into it's constituent parts",
            "Callaro", "Get")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon => Resources.Deconstruct_Environment;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("489AC78F-FF28-4313-BE31-CA49B7C58A9D");

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The input is a general XR geometry, so it may hold something other than a mesh. The
            // type is checked in SolveInstance.
            pManager.AddParameter(new Param_XRGeometry(), "Mesh", "M", "The environment mesh", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Device(), "Device", "D", "The device that owns this Trackable", GH_ParamAccess.item);
            pManager.AddMeshParameter("Mesh", "M", "The environment mesh", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Retrieve the location
            XRGeometryGoo geo = null;
            // When the input is missing or cannot be converted, no outputs are set.
            if (!DA.GetData(0, ref geo)) return;

            // A value of the wrong kind, or a null value, is reported as an error on the component
            // and leaves both outputs empty. The message names the actual type, or "null".
            if (!(geo.Value is Mesh m))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Expected an environment mesh but got " + (geo.Value?.GetType().ToString() ?? "null"));
                return;
            }

            // The owning device is duplicated, so later edits downstream cannot change the device
            // held by the source geometry.
            DA.SetData(0, new XRDeviceGoo(geo.Owner.Device.Duplicate()));
            // The mesh is wrapped as it is, without being duplicated.
            DA.SetData(1, new GH_Mesh(m));
        }
    }
}
