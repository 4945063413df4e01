using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Deconstructs a QR Code into it's constituent parts
    /// </summary>
    public class DeconstructTrackableComponent : GH_Component, IGH_PreviewObject
    {
        /// <summary>
        /// Each implementation of GH_Component must provide a public 
        /// constructor without any arguments.
        /// Category represents the Tab in which the component will appear, 
        /// Subcategory the panel. If you use non-existing tab or panel names, 
        /// new tabs/panels will automatically be created.
        /// </summary>
        public DeconstructTrackableComponent()
          : base("Deconstruct QR Code", "QR",
            "Deconstructs a QR Code into it's constituent parts",
            "Callaro", "Get")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon => Resources.Deconstruct_Markers;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4B1BFB4B-EC38-4123-B56C-C5045D0D3597");

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Despite the QR naming, the input accepts any trackable.
            pManager.AddParameter(new Param_Trackable(), "QR Code", "Q", "The QR Code to deconstruct", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Device(), "Device", "D", "The device that owns this Trackable", GH_ParamAccess.item);
            pManager.AddRectangleParameter("Rectangle", "R", "A rectangle describing the plane and size of the trackable", GH_ParamAccess.item);
            pManager.AddTextParameter("Label", "L", "The label of the trackable", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Age", "A", "The time in milliseconds since this trackable was detected", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Retrieve the location
            XRTrackableGoo qr = null;
            // When the input is missing or cannot be converted, no outputs are set.
            if (!DA.GetData(0, ref qr)) return;

            // The owning device is duplicated before output, so the trackable's device is not
            // shared downstream.
            DA.SetData(0, new XRDeviceGoo(qr.Value.Owner.Device.Duplicate()));
            // The rectangle holds both the trackable's plane and its size.
            DA.SetData(1, new GH_Rectangle(qr.Value.Rectangle));
            DA.SetData(2, new GH_String(qr.Value.Label));
            // Age is the time from creation to the last update, not to now, so it only changes
            // when the trackable is updated. The fractional milliseconds are truncated by the int
            // cast. For example, 1500.7 ms gives 1500.
            DA.SetData(3, new GH_Integer((int)(qr.Value.UpdateTime - qr.Value.CreationTime).TotalMilliseconds));
        }
    }
}
