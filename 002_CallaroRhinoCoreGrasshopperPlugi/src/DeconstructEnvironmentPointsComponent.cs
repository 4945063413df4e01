using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Deconstructs an environment Point into it's constituent parts
    /// </summary>
    public class DeconstructEnvironmentPointsComponent : GH_Component, IGH_PreviewObject
    {
        /// <summary>
        /// Each implementation of GH_Component must provide a public 
        /// constructor without any arguments.
        /// Category represents the Tab in which the component will appear, 
        /// Subcategory the panel. If you use non-existing tab or panel names, 
        /// new tabs/panels will automatically be created.
        /// </summary>
        public DeconstructEnvironmentPointsComponent()
          : base("Deconstruct Scan", "Scan",
            "Deconstructs a scan into it's constituent parts",
            "Callaro", "Get")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon => Resources.Deconstruct_Scan;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("AE857DB4-5C19-4D7A-84E1-1E3BB25AE153");

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The input is a general XR geometry. Only point clouds are accepted, and
            // SolveInstance checks the type.
            pManager.AddParameter(new Param_XRGeometry(), "Scan", "S", "The scan points", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Device(), "Device", "D", "The device that owns this Trackable", GH_ParamAccess.item);
            // Uses a point cloud parameter because the plug-in has no built-in Add method for this
            // type.
            pManager.AddParameter(new Param_PointCloud(), "Point Cloud", "C", "The scan point cloud", GH_ParamAccess.item);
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

            // Meshes or any other geometry, including a null value, give an error naming the type,
            // and no outputs are set.
            if (!(geo.Value is PointCloud p))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Expected an environment Points but got " + (geo.Value?.GetType().ToString() ?? "null"));
                return;
            }

            // The device is duplicated so the outputs do not share the owner's device instance.
            DA.SetData(0, new XRDeviceGoo(geo.Owner.Device.Duplicate()));
            // The point cloud is passed on without being copied.
            DA.SetData(1, new GH_PointCloud(p));
        }
    }
}
