/*
 * Defines UserParam<T>, a previewable base for Grasshopper parameters, and six parameters built on
 * it for XR snapshots: devices, controllers, interactors, hands, geometry and markers. Each
 * concrete class supplies only its blank-item factory, component guid, icon and instance
 * description, and inherits exposure, preview and drawing from the base.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Callaro;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// T must be a reference type implementing IGH_Goo, as GH_Param&lt;T&gt; requires; preview and
    /// clipping box are delegated to GH_Param's own preview helpers.
    /// </summary>
    public abstract class UserParam<T> : GH_Param<T>, Grasshopper.Kernel.IGH_PreviewObject
        where T : class, IGH_Goo
    {
        public UserParam(GH_InstanceDescription desc): base(desc)
        {

        }

        /// <summary>
        /// Hidden exposure keeps these parameters out of the toolbar panels, so they appear only as
        /// the inputs and outputs of components.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <summary>
        /// A plain auto-property: setting it raises no event and only changes what the preview
        /// machinery reads.
        /// </summary>
        public bool Hidden { get; set; } = false;

        /// <summary>
        /// Reports preview capability even when the parameter holds no data.
        /// </summary>
        public bool IsPreviewCapable { get => true; }

        /// <summary>
        /// Computed again on every access from the data currently held.
        /// </summary>
        public Rhino.Geometry.BoundingBox ClippingBox { get => Preview_ComputeClippingBox(); }

        public void DrawViewportWires(IGH_PreviewArgs args) => Preview_DrawWires(args);

        public void DrawViewportMeshes(IGH_PreviewArgs args) => Preview_DrawMeshes(args);
    }

    public class Param_Device : UserParam<XRDeviceGoo>
    {
        /// <summary>
        /// Grasshopper calls InstantiateT when it needs a blank item of the parameter's type, such
        /// as while reading stored data.
        /// </summary>
        protected override XRDeviceGoo InstantiateT()
        {
            return new XRDeviceGoo();
        }

        /// <summary>
        /// The guid identifies this parameter in saved definitions, so changing it would stop
        /// existing files from finding it.
        /// </summary>
        public override System.Guid ComponentGuid => new Guid("{F1DB9DDA-79C5-4924-A191-350A8D716FC0}");

        protected override System.Drawing.Bitmap Icon => Resources.Track_Devices;

        public Param_Device() : base(new GH_InstanceDescription("XR Device", "D", "A snapshot of an XR device", "Callaro", "Types"))
        { }
    }

    public class Param_Controller : UserParam<XRControllerGoo>
    {
        protected override XRControllerGoo InstantiateT()
        {
            return new XRControllerGoo();
        }

        public override System.Guid ComponentGuid => new Guid("{26F4B235-CA16-4341-AFC8-4CEEF3B09DFE}");

        protected override System.Drawing.Bitmap Icon => Resources.Track_Controllers;

        public Param_Controller() : base(new GH_InstanceDescription("XR Controller", "C", "A snapshot of an XR Controller", "Callaro", "Types"))
        { }
    }

    public class Param_Interactor : UserParam<XRInteractorGoo>
    {
        protected override XRInteractorGoo InstantiateT()
        {
            return new XRInteractorGoo();
        }

        public override System.Guid ComponentGuid => new Guid("{42946B9E-DB25-4676-A8C9-B4F51402D091}");

        protected override System.Drawing.Bitmap Icon => Resources.Track_Interactors;

        public Param_Interactor() : base(new GH_InstanceDescription("XR Interactor", "I", "A snapshot of an XR Interactor", "Callaro", "Types"))
        { }
    }

    public class Param_Hand : UserParam<XRHandGoo>
    {
        protected override XRHandGoo InstantiateT()
        {
            return new XRHandGoo();
        }

        public override System.Guid ComponentGuid => new Guid("{FB73CC02-7AE4-4DD8-8341-111BCBFB1A76}");

        protected override System.Drawing.Bitmap Icon => Resources.Track_Hands;

        public Param_Hand() : base(new GH_InstanceDescription("XR Hand", "H", "A snapshot of an XR Hand", "Callaro", "Types"))
        { }
    }

    /// <summary>
    /// The nickname "G" is the same one used by Param_SyncGeometry.
    /// </summary>
    public class Param_XRGeometry : UserParam<XRGeometryGoo>
    {
        protected override XRGeometryGoo InstantiateT()
        {
            return new XRGeometryGoo();
        }

        public override System.Guid ComponentGuid => new Guid("{63B8AACA-2D63-460F-9527-D71ABBF007C5}");

        protected override System.Drawing.Bitmap Icon => Resources.Track_Scan;

        public Param_XRGeometry() : base(new GH_InstanceDescription("XR Geometry", "G", "A snapshot of some XR geometry", "Callaro", "Types"))
        { }
    }

    public class Param_Trackable : UserParam<XRTrackableGoo>
    {
        protected override XRTrackableGoo InstantiateT()
        {
            return new XRTrackableGoo();
        }

        public override System.Guid ComponentGuid => new Guid("{47760756-C9DD-481D-8E8B-2B702344B32A}");

        protected override System.Drawing.Bitmap Icon => Resources.Track_Markers;

        /// <summary>
        /// Named "XR Marker" though it carries XRTrackableGoo.
        /// </summary>
        public Param_Trackable() : base(new GH_InstanceDescription("XR Marker", "M", "A snapshot of an XR Marker", "Callaro", "Types"))
        { }
    }
}
