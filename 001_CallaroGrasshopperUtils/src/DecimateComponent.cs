/*
 * Reduces the face count of each input mesh. It is marked obsolete and hidden. Each mesh is
 * duplicated and reduced in a parallel loop. The reduction values are reused in a cycle when there
 * are fewer of them than there are meshes.
 */
using Grasshopper.Kernel;
using System;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Resources = Callaro.GrasshopperUtils.Properties.Resources;

namespace Callaro.GrasshopperUtils
{
    public class DecimateComponent : GH_Component
    {
        public override Guid ComponentGuid => new Guid("EBF5B362-C5C9-469F-A626-6E8DCD5F4D01");
        public override bool Obsolete => true;
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public DecimateComponent() : base(
            "Decimate Mesh",
            "Decimate",
            "Decimates a mesh using Rhino.Geometry.Mesh.Reduce",
            "Callaro",
            "Utilities") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Meshes", "M", "The meshes to decimate.", GH_ParamAccess.list);
            // The default of 0.5 asks for half of the faces to remain.
            pManager.AddNumberParameter("Reduction", "R", "The reduction percentage (0-1).", GH_ParamAccess.list, 0.5);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Meshes", "M", "The decimated meshes", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Mesh> rhinoMeshes = new List<Mesh>();
            List<double> reductionPercentage = new List<double>();
            if (!DA.GetDataList(0, rhinoMeshes))
            {
                return;
            }
            if (!DA.GetDataList(1, reductionPercentage))
            {
                return;
            }

            // There is one slot per input mesh, so parallel writes never collide and the output
            // order matches the input order.
            Mesh[] decimated = new Mesh[rhinoMeshes.Count];

            Parallel.For(0, decimated.Length, (i) =>
            {
                var m = rhinoMeshes[i].DuplicateMesh();
                // The modulo cycles the values. For example, three meshes with R = [0.2, 0.8] use
                // 0.2, 0.8 and 0.2.
                var r = reductionPercentage[i % reductionPercentage.Count];

                // This is the target face count. For example, 1000 faces with r = 0.3 gives
                // (int)700.0 = 700, and the cast truncates any fraction toward zero.
                int count = (int)(m.Faces.Count * (1 - r));
                // A duplicate is reduced and output, so the input mesh keeps its faces.
                m.Reduce(count, true, 10, false, false);
                decimated[i] = m;
            });
            // Each result is wrapped as GH_Mesh and set by parameter name rather than by index.
            DA.SetDataList("Meshes", decimated.Select(x => new Grasshopper.Kernel.Types.GH_Mesh(x)));
        }

        protected override System.Drawing.Bitmap Icon => Resources.decimate;
    }
}
