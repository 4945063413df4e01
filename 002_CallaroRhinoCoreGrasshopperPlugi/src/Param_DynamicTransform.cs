/*
 * Grasshopper parameter holding DynamicTransformGoo values in the Callaro Types category. Hidden
 * exposure keeps it off the toolbar.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class Param_DynamicTransform : GH_Param<DynamicTransformGoo>
    {
        protected override Bitmap Icon => Resources.Param_DynamicTransform;

        public Param_DynamicTransform() : base(new GH_InstanceDescription("Dynamic Transform", "Transform", "A transform, point, vector, or plane.", "Callaro", "Types"))
        {
        }
        public override Guid ComponentGuid => new Guid("CAEAEA0D-0D49-46C1-AB21-E1B5D5A581A1");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override DynamicTransformGoo InstantiateT()
        {
            // Returns a fresh default goo whenever the parameter needs an empty instance.
            return new();
        }
    }
}
