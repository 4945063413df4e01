/*
 * Publishes each user's valid environment meshes as a Grasshopper data tree. Solve turns the
 * optional Headset input into the MatchesFilter field, and the MeshUpdated handler keeps using
 * that field until the next solve. OnSubscribe and OnUnsubscribe attach and detach that handler.
 * Mesh events, update requests and manual solves all go through UpdateOutput, which clears m_data,
 * refills it and schedules a new solution unless one is already computing.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class GetMeshesComponent : GetComponentBase
    {
        public override Guid ComponentGuid =>
            new Guid("B636EC93-3E92-4058-B821-85CA0CEB8D5A");

        protected override System.Drawing.Bitmap Icon => Resources.Track_Scan;

        /// <summary>
        /// Output tree, cleared and refilled in place by UpdateOutput and exposed to the base class
        /// through Data.
        /// </summary>
        GH_Structure<XRGeometryGoo> m_data = new GH_Structure<XRGeometryGoo>();

        int inputParamHeadsetOnly = -1;
        /// <summary>
        /// Starts as pass-all, so events that arrive before the first solve keep every user.
        /// </summary>
        Func<XRUser, bool> MatchesFilter = item => true;

        public GetMeshesComponent() : base("Get Environment", "Environment", "Gets a user's environment meshes. This is not supported on all devices.")
        {
            OutputAllData = true;
        }

        protected override IGH_Structure Data => m_data;
        protected override UpdateEvent DefaultEventType => UpdateEvent.Update;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            base.RegisterInputParams(pManager);
            inputParamHeadsetOnly = pManager.AddParameter(new Param_Boolean(), "Headset", "H",
                "If true, devices are restricted to HMDs. If false, devices are restricted to mobile devices. When unset, this filter is not used.", GH_ParamAccess.item);
            pManager[inputParamHeadsetOnly].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_XRGeometry(), "Meshes", "M", "The environment meshes.", GH_ParamAccess.tree);
        }

        protected override void Solve(IGH_DataAccess DA)
        {
            // True keeps users whose DeviceType is in GetDevicesComponent.Headsets, false keeps
            // all the others, and an unset input lets everyone through.
            if (TryGetTreeItem<GH_Boolean>(DA, inputParamHeadsetOnly, out var restrictToHeadsets))
            {
                MatchesFilter = item =>
                {
                    return (restrictToHeadsets.Value && GetDevicesComponent.Headsets.Contains(item.DeviceType))
                    || (!restrictToHeadsets.Value && !GetDevicesComponent.Headsets.Contains(item.DeviceType));
                };
            }
            else
            {
                MatchesFilter = item => true;
            }


            // Outside Manual mode only events refresh the output, so here Solve just replaces the
            // filter.
            if (CurrentEventType == UpdateEvent.Manual)
            {
                UpdateOutput(default, default);
            }
        }

        protected override void OnSubscribe()
        {
            XREvent.MeshUpdated += OnMeshUpdated;
        }

        void OnMeshUpdated(object sender, XREvent.XRGeometryEventArgs args)
        {
            // Removing a mesh does not trigger a rebuild.
            if (args.Deleted)
                return;

            if (CurrentEventType.HasFlag(UpdateEvent.Update))
            {
                UpdateOutput(args.NewState, args.NewState.Owner);
            }
        }

        protected override void OnUnsubscribe()
        {
            XREvent.MeshUpdated -= OnMeshUpdated;
        }

        void UpdateOutput(XRGeometryGoo reason, XRUser user)
        {
            Data.Clear();

            // This branch needs OutputAllData to be false. With the true value the constructor
            // sets, every event falls through to a full rebuild, as does a reason whose owner
            // fails the filter.
            if (reason is not null
                && OutputAllData == false
                && MatchesFilter.Invoke(reason.Owner))
            {
                m_data.EnsurePath(0).Add(reason.ToGoo());
            }
            else
            {
                var users = XREvent.CurrentUsers().ToArray();
                for (int i = 0; i < users.Length; ++i)
                {
                    // The branch index is the user's position in CurrentUsers. With users A, B and
                    // C, and B filtered out, the tree holds only {0} and {2}.
                    if (OutputAllData == true || user is null || user == users[i])
                    {
                        if (MatchesFilter.Invoke(users[i]))
                        {
                            // Keeps only valid mesh entries, oldest Detected first; a matching
                            // user with no meshes still gets an empty branch.
                            var geometry = users[i].Environment.Geometry.Values.Where((x) => x.IsValid && x.Value is Mesh).OrderBy(x => x.Detected).Select(x => x.ToGoo());
                            m_data.EnsurePath(i).AddRange(geometry);
                        }
                    }
                }
            }
            // Does not schedule a new solution from inside its own solution.
            if (Phase != GH_SolutionPhase.Computing)
            {
                ScheduleUpdate();
            }
        }

        protected override void OnUpdatedRequested(XRInteractor interactor)
        {
            // A null reason forces the rebuild branch, which is limited to the requester's owner
            // unless OutputAllData is true.
            UpdateOutput(null, interactor.Owner);
        }
    }
}
