namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy
{
    using Grasshopper.Kernel;
    using Grasshopper.Kernel.Data;
    using Grasshopper.Kernel.Parameters;
    using Grasshopper.Kernel.Types;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// Reports the indexes of input geometry tapped since the last solve; it needs interactive
    /// synchronized geometry.
    /// </summary>
    public class GetTapsComponent : GetComponentBase
    {
        private GH_Structure<GH_String> m_data = new GH_Structure<GH_String>();

        /// <summary>
        /// Gets the index of the geometry input param in the Grasshopper component.
        /// This is defined in relation to the RegisterInputParams method where
        /// the params should be added in order without skipping any parameter slots.
        /// </summary>
        public int InputParamIndexGeometry { get; private set; } = -1;

        /// <summary>
        /// Gets the index of the allow empty input param in the Grasshopper component.
        /// This is defined in relation to the RegisterInputParams method where
        /// the params should be added in order without skipping any parameter slots.
        /// </summary>
        public int InputParamIndexAllowEmpty { get; private set; } = -1;

        /// <summary>
        /// Gets the index of the geometry index output param in the Grasshopper component.
        /// This is defined in relation to the RegisterOutputParams method where
        /// the params should be added in order without skipping any parameter slots.
        /// </summary>
        public int OutputParamIndexGeometryIndex { get; private set; } = -1;

        /// <summary>
        /// Read in OnUpdatedRequested between solves, so it keeps the value from the latest solve.
        /// </summary>
        public bool AllowEmptyTaps = default;

        /// <summary>
        /// Stores the Ids of all the geometry we are registered to.
        /// Cleared before each solve.
        /// </summary>
        private HashSet<string> registeredItems = new HashSet<string>();

        /// <summary>
        /// Stores all the taps we received since the last component solve.
        /// </summary>
        private HashSet<string> tappedItems = new HashSet<string>();

        public GetTapsComponent() : base("Get Taps", "Taps", "Gets a user's ray interactor taps")
        {
        }

        /// <summary>
        /// Forced on; the setter ignores assignments.
        /// </summary>
        public override bool OutputAllData { get => true; set { } }

        protected override IGH_Structure Data => m_data;

        protected override UpdateEvent DefaultEventType => UpdateEvent.Tap;

        public override Guid ComponentGuid => new Guid("{82766E65-604B-469B-A563-CB7AFA823115}");

        public override GH_Exposure Exposure => (GH_Exposure)(-1);
        public override bool Obsolete => true;

        protected override Bitmap Icon => Resources.Track_Taps;

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        protected override void UpdateMessage()
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            InputParamIndexGeometry = pManager.AddParameter(new Param_SyncGeometry(), "Geometry", "G", "The geometry to detect taps on.", GH_ParamAccess.list);
            InputParamIndexAllowEmpty = pManager.AddParameter(new Param_Boolean(), "Allow Empty", "E", "If true, empty taps will also update this component, with an empty output", GH_ParamAccess.tree);
            pManager[InputParamIndexAllowEmpty].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            OutputParamIndexGeometryIndex = pManager.AddParameter(new Param_Integer(), "Index", "I", "The index of the geometry that was tapped. If allow empty is enabled, this may be empty.", GH_ParamAccess.item);
        }

        protected override void BeforeSolveInstance()
        {
            // Registrations are rebuilt on every solve, so geometry removed from the input stops
            // collecting taps.
            registeredItems.Clear();
        }

        protected override void OnSubscribe()
        {
        }

        protected override void OnUnsubscribe()
        {
        }

        protected override void Solve(IGH_DataAccess DA)
        {
            // A missing or unreadable Allow Empty value falls back to false rather than keeping
            // the previous setting.
            if (TryGetTreeItem(DA, InputParamIndexAllowEmpty, out GH_Boolean shouldAllowEmptyTaps))
            {
                AllowEmptyTaps = shouldAllowEmptyTaps.Value;
            }
            else
            {
                AllowEmptyTaps = false;
            }

            var geometry = new List<SyncGeometryGoo>();
            // With no geometry the output is left unset and nothing is registered.
            if (DA.GetDataList(InputParamIndexGeometry, geometry))
            {
                var geomIndexes = new List<GH_Integer>();
                for (int geomIndex = 0; geomIndex < geometry.Count; ++geomIndex)
                {
                    var geomGoo = geometry[geomIndex];
                    // Skipped items still use up an index, so output indexes always match input
                    // positions.
                    if (geomGoo.IsGeometrySource)
                    {
                        AddRuntimeMessage(
                            GH_RuntimeMessageLevel.Warning,
                            "Expected a synchronized geometry but got regular geometry.");
                    }
                    else if (geomGoo.Interactions == InteractionType.None)
                    {
                        AddRuntimeMessage(
                            GH_RuntimeMessageLevel.Warning,
                            "Geometry has not been flagged as interactive.");
                    }
                    else
                    {
                        registeredItems.Add(geomGoo.NodeId);

                        if (tappedItems.Contains(geomGoo.NodeId))
                        {
                            // Duplicate node ids in the input all report their indexes, because
                            // tappedItems holds ids, not positions.
                            geomIndexes.Add(new GH_Integer(geomIndex));
                        }
                    }
                }

                DA.SetDataList(OutputParamIndexGeometryIndex, geomIndexes);
            }
        }

        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();
            // Cleared after the solve so each tap is reported once; taps arriving during the solve
            // are lost too.
            tappedItems.Clear();
        }

        protected override void OnUpdatedRequested(XRInteractor interactor)
        {
            if (interactor?.IsTapping == true)
            {
                // Taps on unregistered targets are dropped unless empty taps are allowed, which
                // re-solves with no indexes.
                if (interactor.TargetId != null && registeredItems.Contains(interactor.TargetId))
                {
                    tappedItems.Add(interactor.TargetId);
                    ScheduleUpdate();
                }
                else if (AllowEmptyTaps)
                {
                    ScheduleUpdate();
                }
            }
        }
    }
}
