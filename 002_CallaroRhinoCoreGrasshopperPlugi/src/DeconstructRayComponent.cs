using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Deconstructs a pointer into it's constituent parts
    /// </summary>
    public class DeconstructRayComponent : GH_Component, IGH_PreviewObject
    {
        /// <summary>
        /// Each implementation of GH_Component must provide a public 
        /// constructor without any arguments.
        /// Category represents the Tab in which the component will appear, 
        /// Subcategory the panel. If you use non-existing tab or panel names, 
        /// new tabs/panels will automatically be created.
        /// </summary>
        public DeconstructRayComponent()
          : base("Deconstruct Pointer", "Pointer",
            "Deconstructs a pointer into it's constituent parts",
            "Callaro", "Get")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon => Resources.Deconstruct_Pointers;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("63362AC2-19BF-4E75-96A3-11977EF579D5");

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Interactor(), "Pointer", "P", "The pointer to deconstruct", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Device(), "Device", "D", "The device that owns this pointer", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Source", "S", "The source end of the pointer", GH_ParamAccess.item);
            pManager.AddPointParameter("Target", "T", "The pointy end of the line", GH_ParamAccess.item);
            // This output is three-state: true, false, or null when the pointer has no handedness.
            pManager.AddBooleanParameter("Left", "L", "True if the pointer is left handed, or false if it is right handed. Null if it does not have a handedness.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Pressing", "P", "True if the pointer is currently pressing", GH_ParamAccess.item);
            // Both "Source" and "States" use the nickname "S", and "Pointer" and "Pressing" both
            // use "P". Outputs are still addressed by index, so the clash does not affect solving.
            pManager.AddParameter(new Param_UpdateEvent(), "States", "S", "The current states of the pointer", GH_ParamAccess.list);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Retrieve the source
            XRInteractorGoo ptr = null;
            // When the input is missing or cannot be converted, no outputs are set.
            if (!DA.GetData(0, ref ptr)) return;

            DA.SetData(0, new XRDeviceGoo(ptr.Value.Owner.Device.Duplicate()));
            DA.SetData(1, new GH_Plane(ptr.Value.Transform.ToPlane()));
            DA.SetData(2, new GH_Point(ptr.Value.Ray.To));
            // Unspecified handedness sets a null item rather than false, so downstream components
            // can tell "no hand" apart from "right hand".
            DA.SetData(3, ptr.Value.Handedness == Handedness.Unset ? null : new GH_Boolean(ptr.Value.Handedness == Handedness.Left));
            // Pressing is true when the pointer is either selecting or tapping.
            DA.SetData(4, new GH_Boolean(ptr.Value.IsSelecting || ptr.Value.IsTapping));
            // The flags value is split into one list item per set flag.
            DA.SetDataList(5, Deconstruct(ptr.Value.TransientState));
        }

        /// <summary>
        /// Splits a flags value into its individual set flags, skipping None. The results come in
        /// the order Enum.GetValues returns them. A zero input yields an empty sequence. If the
        /// enum has combined members, they are yielded too whenever all of their bits are set.
        /// </summary>
        public static IEnumerable<UpdateEvent> Deconstruct(UpdateEvent e)
        {
            foreach (UpdateEvent v in Enum.GetValues(typeof(UpdateEvent)).Cast<UpdateEvent>())
            {
                // HasFlag(None) is true for every value, so None must be excluded explicitly.
                if (v != UpdateEvent.None && e.HasFlag(v))
                    yield return v;
            }
        }
    }
}
