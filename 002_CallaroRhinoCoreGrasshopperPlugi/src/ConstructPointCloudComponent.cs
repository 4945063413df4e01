/*
 * Builds a Rhino point cloud from a required list of points and optional lists of normals and
 * colors, and outputs it as one item. Grasshopper calls the registration methods to declare the
 * inputs and output, then calls SolveInstance for each solve. When neither optional list has data,
 * the points go straight into the PointCloud constructor. Otherwise each point is added one at a
 * time, and the normal and color lists are reused cyclically by index modulo their length.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class ConstructPointCloudComponent : GH_Component, IGH_PreviewObject
    {
        public ConstructPointCloudComponent()
            : base("Construct Point Cloud", "Point Cloud", "Construct a new Point Cloud", "Callaro", "Types")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Resources.PointCloud_Construct;

        public override Guid ComponentGuid => new Guid("B7F27E18-9B91-4F8B-AC5B-23E35084C510");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // List access hands the whole list to a single solve, so the normals and colors can be
            // paired with the points by index.
            pManager[pManager.AddPointParameter("Points", "P", "The points of the point cloud", GH_ParamAccess.list)].Optional = false;
            pManager[pManager.AddVectorParameter("Normals", "N", "The normals of the point cloud", GH_ParamAccess.list)].Optional = true;
            pManager[pManager.AddColourParameter("Colors", "C", "The vertex colors of the point cloud", GH_ParamAccess.list)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_PointCloud(), "Point Cloud", "C", "The created point cloud", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Point3d> points = new List<Point3d>();
            // If the points cannot be read, the solve ends without setting the output.
            if (!DA.GetDataList(0, points))
            {
                return;
            }
            List<Vector3d> normals = new List<Vector3d>();
            // The return value is ignored on purpose: an unconnected or empty optional input just
            // leaves the list empty, and the checks below treat a count of zero as absent.
            DA.GetDataList(1, normals);
            List<Color> colors = new List<Color>();
            DA.GetDataList(2, colors);
            int normalCount = normals.Count;
            int colorCount = colors.Count;
            // This is the fast path with no per-point attributes; the points are passed to the
            // PointCloud constructor in one call.
            if (normalCount == 0 && colorCount == 0)
            {
                DA.SetData(0, new GH_PointCloud(new PointCloud(points)));
                return;
            }
            PointCloud pointCloud = new PointCloud();
            // The shorter lists wrap around. With 5 points and 2 colors, points 0 to 4 get colors
            // 0, 1, 0, 1, 0. Extra normals or colors past the point count are never used.
            for (int i = 0; i < points.Count; i++)
            {
                // Each point is added with whichever attributes have data, so every point in the
                // cloud ends up with the same set of attributes.
                if (normalCount > 0 && colorCount > 0)
                {
                    pointCloud.Add(points[i], normals[i % normalCount], colors[i % colorCount]);
                }
                else if (normalCount > 0)
                {
                    pointCloud.Add(points[i], normals[i % normalCount]);
                }
                else if (colorCount > 0)
                {
                    pointCloud.Add(points[i], colors[i % colorCount]);
                }
            }
            DA.SetData(0, new GH_PointCloud(pointCloud));
        }
    }
}
