/*
 * Counts solves. Each solve after the first one outputs a count one higher, and the count also
 * shows as the component message. The did_reset flag makes the first solve after construction or
 * after a reset hold the current value without adding one. A true first Reset item sets the count
 * back to 0.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Resources = Callaro.GrasshopperUtils.Properties.Resources;
using System.Linq;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;


namespace Callaro.GrasshopperUtils
{
    public class CounterComponent : GH_Component
    {
        int count = 0;
        /// <summary>
        /// This starts as true, so the first solve outputs 0 rather than 1.
        /// </summary>
        bool did_reset = true;

        public CounterComponent()
          : base("Counter", "C",
              "Every time this component updates the value increase by 1",
              "Callaro", "Flow")
        { }

        public override Guid ComponentGuid => new Guid("{9DDB1C65-CDFD-4B7F-8EDF-69F5142DA51A}");

        protected override System.Drawing.Bitmap Icon => Resources.counter_icon;

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager[pManager.AddGenericParameter("Trigger", "T", "Triggers the component to change states", GH_ParamAccess.tree)].Optional = true;
            pManager[pManager.AddBooleanParameter("Reset", "R", "Sets the counter to 0", GH_ParamAccess.tree)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddIntegerParameter("Count", "C", "Whether the component is flipped or flopped", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The reset tree is flattened and only its first item is checked. For example, {false,
            // true} does not reset.
            if (DA.GetDataTree("Reset", out GH_Structure<GH_Boolean> reset))
            {
                var h = reset.AllData(true);
                if (h.Count() > 0 && ((h.First() as GH_Boolean).Value))
                {
                    // The flag stays set, so the next solve without a reset also outputs 0. Reset
                    // true, then two solves without a reset, gives the outputs 0, 0, 1.
                    did_reset = true;
                    count = 0;
                    Message = count.ToString();
                    DA.SetData("Count", count);
                    return;
                }
            }

            if (!did_reset)
            {
                count++;
            }
            // From here on, every solve adds one.
            if (did_reset) did_reset = false;

            Message = count.ToString();
            DA.SetData("Count", count);
        }
    }
}
