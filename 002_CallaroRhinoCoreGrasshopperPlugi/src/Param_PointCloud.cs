/*
 * Defines the Grasshopper parameter for GH_PointCloud values, listed under Callaro > Types. The
 * UserParam base gets new empty instances from InstantiateT.
 */
using System;
using Grasshopper.Kernel;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Parameter for point clouds (GH_PointCloud), previewed like the other XR parameters.
    /// </summary>
    public class Param_PointCloud : UserParam<GH_PointCloud>
    {
        protected override GH_PointCloud InstantiateT()
        {
            return new GH_PointCloud();
        }

        /// <summary>
        /// Grasshopper identifies the parameter in saved definitions by this GUID, so changing it
        /// breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{801BAEA4-F620-48E5-9C64-B96FD9872167}");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Resources.Pointcloud_parameter;

        public Param_PointCloud() : base(new GH_InstanceDescription("Point Cloud", "C", "A point cloud", "Callaro", "Types"))
        { }
    }
}
