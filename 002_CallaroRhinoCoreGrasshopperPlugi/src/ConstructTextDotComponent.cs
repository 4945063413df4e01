/*
 * Builds one text dot per solution from a required text, an optional location and an optional font
 * size, and outputs it as a GH_TextDot. The point starts at the world origin and is replaced only
 * when the Point input supplies one. Whether Size is supplied decides which GH_TextDot constructor
 * runs.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Builds a text dot from a text, a location and a font size, for example to feed a Sync Geometry component.
    /// </summary>
    public class ConstructTextDotComponent : GH_Component
    {
        public ConstructTextDotComponent()
            : base("Construct Text Dot", "Text Dot", "Construct a new Text Dot", "Callaro", "Types")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Resources.TextDot_Construct;

        public override Guid ComponentGuid => new Guid("{BD7CD30E-3E88-4253-9718-A24A1EB2F982}");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager[pManager.AddTextParameter("Text", "T", "The text of the dot", GH_ParamAccess.item)].Optional = false;
            pManager[pManager.AddPointParameter("Point", "P", "The location of the dot; the world origin when unset", GH_ParamAccess.item)].Optional = true;
            pManager[pManager.AddIntegerParameter("Size", "S", "The font height of the dot; the default height when unset", GH_ParamAccess.item)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Text Dot", "D", "The created text dot", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string text = null;
            // Without a text the method returns before setting the output, so this iteration
            // produces no dot.
            if (!DA.GetData(0, ref text))
            {
                return;
            }
            Point3d point = Point3d.Origin;
            DA.GetData(1, ref point);
            int size = 0;
            // For example, Text "A" with no Point and Size 12 gives a dot "A" at (0,0,0) of size
            // 12. With Size empty, GetData returns false, the two-argument constructor runs, and
            // the 0 in size is never used.
            DA.SetData(0, DA.GetData(2, ref size) ? new GH_TextDot(text, point, size) : new GH_TextDot(text, point));
        }
    }
}
