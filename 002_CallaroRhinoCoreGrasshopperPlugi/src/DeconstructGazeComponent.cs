using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Drawing;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Deconstructs a gaze pointer into it's constituent parts
    /// </summary>
    public class DeconstructGazeComponent : GH_Component, IGH_PreviewObject
    {
        /// <summary>
        /// Each implementation of GH_Component must provide a public 
        /// constructor without any arguments.
        /// Category represents the Tab in which the component will appear, 
        /// Subcategory the panel. If you use non-existing tab or panel names, 
        /// new tabs/panels will automatically be created.
        /// </summary>
        public DeconstructGazeComponent()
          : base("Deconstruct Gaze", "Gaze",
            "Deconstructs a gaze pointer into it's constituent parts",
            "Callaro", "Get")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon => Resources.Deconstruct_Gaze;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("27523E67-C9F9-4884-9E81-16A5BFD00A6D");

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Uses the same interactor parameter as the pointer component. A gaze is an
            // interactor, and only its transform and its ray end are read here.
            pManager.AddParameter(new Param_Interactor(), "Gaze", "G", "The gaze to deconstruct", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Device(), "Device", "D", "The device that owns this gaze", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Source", "S", "The source end of the pointer", GH_ParamAccess.item);
            pManager.AddPointParameter("Target", "T", "The pointy end of the line", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Retrieve the gaze
            XRInteractorGoo gaze = null;
            // When the input is missing or cannot be converted, no outputs are set.
            if (!DA.GetData(0, ref gaze)) return;

            // The owning device is duplicated before output, so the gaze's own device is not
            // shared downstream.
            DA.SetData(0, new XRDeviceGoo(gaze.Value.Owner.Device.Duplicate()));
            // Source is the whole interactor transform expressed as a plane. Target is only the
            // far end point of the ray.
            DA.SetData(1, new GH_Plane(gaze.Value.Transform.ToPlane()));
            DA.SetData(2, new GH_Point(gaze.Value.Ray.To));
        }
    }
}
