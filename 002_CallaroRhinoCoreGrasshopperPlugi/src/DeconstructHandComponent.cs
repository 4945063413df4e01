using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Drawing;
using System.Linq;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Deconstructs a hand into it's constituent parts
    /// </summary>
    public class DeconstructHandComponent : GH_Component, IGH_PreviewObject
    {
        /// <summary>
        /// Each implementation of GH_Component must provide a public 
        /// constructor without any arguments.
        /// Category represents the Tab in which the component will appear, 
        /// Subcategory the panel. If you use non-existing tab or panel names, 
        /// new tabs/panels will automatically be created.
        /// </summary>
        public DeconstructHandComponent()
          : base("Deconstruct Hand", "Hand",
            "Deconstructs a hand into it's constituent parts",
            "Callaro", "Get")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon => Resources.Deconstruct_Hands;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("304A4707-DF88-4F87-B562-C8C122E964CD");

        /// <summary>
        /// Output indices are captured at registration so SolveInstance never has to hard-code
        /// positions. They stay -1 until RegisterOutputParams has run.
        /// </summary>
        public int OutputParamIndexDevice { get; private set; } = -1;
        public int OutputParamIndexPoints { get; private set; } = -1;
        public int OutputParamIndexHandedness { get; private set; } = -1;

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Only one hand per solve. The input nickname "D" is the same as the Device output's
            // nickname.
            pManager.AddParameter(new Param_Hand(), "Hand", "D", "The Hand to deconstruct", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            OutputParamIndexDevice = pManager.AddParameter(new Param_Device(), "Device", "D", "The device that owns this hand", GH_ParamAccess.item);
            // The joint list is the only list output. Each joint becomes one point, in the order
            // given by Joints.
            OutputParamIndexPoints = pManager.AddPointParameter("Points", "P", "The hand joints", GH_ParamAccess.list);
            OutputParamIndexHandedness = pManager.AddBooleanParameter("Left", "L", "True if this is the left hand. False if it is right.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Retrieve the hand
            XRHandGoo hand = null;
            // When the input is missing or cannot be converted, no outputs are set.
            if (!DA.GetData(0, ref hand)) return;

            DA.SetData(OutputParamIndexDevice, new XRDeviceGoo(hand.Value.Owner.Device.Duplicate()));
            DA.SetDataList(OutputParamIndexPoints, hand.Value.Joints.Select(x => new GH_Point(x)));
            // Only Left gives true. Any other handedness, including an unspecified one, gives
            // false.
            DA.SetData(OutputParamIndexHandedness, new GH_Boolean(hand.Value.Handedness == Handedness.Left));
        }
    }
}
