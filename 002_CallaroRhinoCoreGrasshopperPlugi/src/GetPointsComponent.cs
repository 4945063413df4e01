/*
 * Publishes each user's valid environment point clouds as a tree with one branch per user index.
 * Solve sets the MatchesFilter field from the optional Headset input, and the PointsUpdated
 * handler and update requests later reuse it. Whatever triggers it, UpdateOutput rebuilds m_data
 * from the current users, or from the event's cloud alone when OutputAllData is false. It then
 * queues a new solution when not already computing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class GetPointsComponent : GetComponentBase
    {
        public override Guid ComponentGuid =>
            new Guid("9715896D-549F-492C-B595-8B35207048B4");

        protected override System.Drawing.Bitmap Icon => Resources.GetScan;

        GH_Structure<XRGeometryGoo> m_data = new GH_Structure<XRGeometryGoo>();

        int inputParamHeadsetOnly = -1;
        /// <summary>
        /// Pass-all until the first solve assigns a headset filter or assigns pass-all again.
        /// </summary>
        Func<XRUser, bool> MatchesFilter = item => true;

        public GetPointsComponent() : base("Get Scan", "Scan", "Gets a user's environment scan")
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
            pManager.AddParameter(new Param_XRGeometry(), "Scan", "S", "The environment scan.", GH_ParamAccess.tree);
        }

        protected override void Solve(IGH_DataAccess DA)
        {
            // Headset true keeps device types listed in GetDevicesComponent.Headsets, false keeps
            // the rest, and unset applies no restriction.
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

            // Only a Manual solve builds output directly; in other modes the data comes from
            // events.
            if (CurrentEventType == UpdateEvent.Manual)
            {
                UpdateOutput(default, default);
            }
        }

        protected override void OnSubscribe()
        {
            XREvent.PointsUpdated += OnPointsUpdated;
        }

        void OnPointsUpdated(object sender, XREvent.XRGeometryEventArgs args)
        {
            // Removed point clouds are ignored rather than cleared from the output.
            if (args.Deleted)
                return;

            if (CurrentEventType.HasFlag(UpdateEvent.Update))
            {
                UpdateOutput(args.NewState, args.NewState.Owner);
            }

        }

        protected override void OnUnsubscribe()
        {
            XREvent.PointsUpdated -= OnPointsUpdated;
        }


        void UpdateOutput(XRGeometryGoo reason, XRUser user)
        {
            Data.Clear();

            // A reason that fails the filter does not stop the update; it drops to the full
            // rebuild below.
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
                    // A null user, as in a manual solve, includes every user; a non-null user
                    // narrows the rebuild to that user unless OutputAllData is true.
                    if (OutputAllData == true || user is null || user == users[i])
                    {
                        if (MatchesFilter.Invoke(users[i]))
                        {
                            // Valid PointCloud entries only, sorted by Detected. Users the filter
                            // skips get no branch, so branch numbers can have gaps.
                            var geometry = users[i].Environment.Geometry.Values.Where((x) => x.IsValid && x.Value is PointCloud).OrderBy(x => x.Detected).Select(x => x.ToGoo());
                            m_data.EnsurePath(i).AddRange(geometry);
                        }
                    }
                }
            }
            // A manual solve reaches this during Computing and queues nothing, while event-driven
            // calls queue a solution.
            if (Phase != GH_SolutionPhase.Computing)
            {
                ScheduleUpdate();
            }
        }

        protected override void OnUpdatedRequested(XRInteractor interactor)
        {
            // Null reason: a rebuild limited to the requesting interactor's owner when
            // OutputAllData is false.
            UpdateOutput(null, interactor.Owner);
        }
    }
}
