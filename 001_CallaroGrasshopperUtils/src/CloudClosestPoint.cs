/*
 * For each search point, finds the nearest point of a point cloud within a search range and
 * outputs that point, its index and its distance. The points of the cloud go into an RTree keyed
 * by their index. The search points are then split into chunks that run in parallel. Each result
 * is written to its own slot, so the three outputs stay aligned with the input list, and null
 * marks a point with no match.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Resources = Callaro.GrasshopperUtils.Properties.Resources;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Callaro.GrasshopperUtils
{
    public class CloudClosestPoint : GH_Component
    {
        public override Guid ComponentGuid => new Guid("FA6E8E6E-3930-4FA7-B92E-CF2E477C5C7F");

        public CloudClosestPoint() : base(
            "Cloud Closest Point",
            "Closest Point",
            "Find the closest point in a point cloud to a given point",
            "Callaro",
            "Utilities") { }

        protected override System.Drawing.Bitmap Icon => Resources.Cloud_Closest_Point;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Point", "P", "The point to search from", GH_ParamAccess.list);
            pManager.AddGeometryParameter("Point Cloud", "C", "The point cloud to search", GH_ParamAccess.item);
            pManager.AddNumberParameter("Search Range", "R", "The search range", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Point", "P", "The closest point, or null if it was not within the search range", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Index", "I", "The index of the closest point, or null if it was not within the search range", GH_ParamAccess.list);
            pManager.AddNumberParameter("Distance", "D", "The distance to the closest point, or null if it was not within the search range", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // retrieve inputs
            PointCloud cloud = null;
            // The cloud is read first, and a missing cloud or a missing point list ends the solve
            // with no output.
            if (!DA.GetData(1, ref cloud))
                return;
            List<Point3d> search = new List<Point3d>(); // could be more than one point
            if (!DA.GetDataList(0, search))
                return;
            double range = 0.0;
            // A range of zero or less, or no range at all, gives the warning and no output.
            if (!DA.GetData(2, ref range) || range <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Search range must be greater than zero.");
                return;
            }

            // store point cloud in RTree for efficient searching
            RTree tree = new RTree();
            // Each cloud index is stored as the RTree element id, so the search callback can map a
            // hit back to cloud[args.Id].
            for (int i = 0; i < cloud.Count; i++)
                tree.Insert(cloud[i].Location, i);

            // Each parallel iteration writes only slot i, so no locking is needed. Slots that are
            // never filled stay null.
            GH_Point[] result = new GH_Point[search.Count];
            GH_Number[] resultDist = new GH_Number[search.Count];
            GH_Integer[] resultInd = new GH_Integer[search.Count];

            // The chunk size is Count/32, with a floor of 1. For example, 100 points give chunks
            // of 3, about 34 ranges, and 10 points give chunks of 1.
            Parallel.ForEach(Partitioner.Create(0, search.Count, Math.Max(1, search.Count / 32)), (itm) =>
            {
                for (int i = itm.Item1; i < itm.Item2; i++)
                {
                    Point3d pt = search[i];
                    // search within the cube first
                    BoundingBox box = new BoundingBox(pt.X - range, pt.Y - range, pt.Z - range, pt.X + range, pt.Y + range, pt.Z + range);

                    // min and ind are local to each search point, so parallel iterations share no
                    // mutable state. ind stays -1 when the cube holds no cloud point.
                    double min = double.PositiveInfinity;
                    int ind = -1;
                    tree.Search(box, (_, args) =>
                    {
                        // Squared distance avoids a square root for every candidate, and the root
                        // is taken once at the end. The strict < keeps the first point visited
                        // when two are the same distance away.
                        double dist = cloud[args.Id].Location.DistanceToSquared(pt);
                        if (dist < min)
                        {
                            min = dist;
                            ind = args.Id;
                        }
                    });
                    if (ind > -1)
                    {
                        result[i] = new GH_Point(cloud[ind].Location);
                        resultDist[i] = new GH_Number(Math.Sqrt(min));
                        resultInd[i] = new GH_Integer(ind);
                    }
                }
            });
            // set the results
            DA.SetDataList(0, result);
            // Outputs 1 and 2 get the index and distance arrays, in the order the parameters were
            // registered.
            DA.SetDataList(1, resultInd);
            DA.SetDataList(2, resultDist);
        }
    }
}
