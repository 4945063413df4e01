/*
 * Outputs the tracked devices of the current users, optionally limited to headset or non-headset
 * device types. Solve rebuilds the filter from the Headset input and, for the Manual event, fills
 * the output at once. Otherwise device updates and forwarded interactor events call UpdateOutput,
 * which refills the tree and schedules a new solution that the base class copies to the output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class GetDevicesComponent : GetComponentBase
    {
        public override Guid ComponentGuid => new Guid("CB18F3FA-BAAA-4020-8FD4-AB3EC475662E");
        protected override Bitmap Icon => Resources.Track_Devices;

        /// <summary>
        /// Rebuilt in place by UpdateOutput and exposed through Data.
        /// </summary>
        private GH_Structure<XRDeviceGoo> m_data = new GH_Structure<XRDeviceGoo>();
        private int inputParamHeadsetOnly = -1;
        /// <summary>
        /// Accepts everything until Solve has read the Headset input.
        /// </summary>
        private Func<XRDevice, bool> MatchesFilter = item => true;

        public GetDevicesComponent()
        : base("Get Devices", "Devices", "Gets a user's Device") { }

        protected override IGH_Structure Data => m_data;
        
        protected override UpdateEvent DefaultEventType => UpdateEvent.Update;

        /// <summary>
        /// Device types counted as headsets; all other types count as mobile.
        /// </summary>
        internal static HashSet<DeviceType> Headsets = new HashSet<DeviceType>() { DeviceType.HoloLens2, DeviceType.Quest };

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            base.RegisterInputParams(pManager);
            inputParamHeadsetOnly = pManager.AddParameter(new Param_Boolean(), "Headset", "H", 
                "If true, devices are restricted to HMDs. If false, devices are restricted to" +
                " mobile devices. When unset, this filter is not used.", GH_ParamAccess.list);
            pManager[inputParamHeadsetOnly].Optional = true;
        }
        
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Device(), "Devices", "C", "The tracked devices", GH_ParamAccess.tree);
        }

        protected override void Solve(IGH_DataAccess DA)
        {
            // For example, Headset = true keeps a Quest and drops other types; false keeps only
            // types outside the set; an unset input or several values accept every device.
            if (TryGetTreeItem(DA, inputParamHeadsetOnly, out GH_Boolean restrictToHeadsets))
            {
                MatchesFilter = (XRDevice item) =>
                {
                    return restrictToHeadsets.Value && Headsets.Contains(item.DeviceType)
                        || !restrictToHeadsets.Value && !Headsets.Contains(item.DeviceType);
                };
            }
            else
            {
                MatchesFilter = (XRDevice item) => true;
            }

            // With the Manual event the output is rebuilt in every solution; otherwise only
            // events rebuild it.
            if (CurrentEventType == UpdateEvent.Manual)
            {
                // A null reason means all users are listed; the solve is already computing, so
                // UpdateOutput doesn't schedule another one.
                UpdateOutput(null);
            }
        }

        protected override void OnSubscribe()
        {
            XREvent.DeviceUpdated += OnDeviceUpdated;
        }

        protected override void OnUnsubscribe()
        {
            XREvent.DeviceUpdated -= OnDeviceUpdated;
        }

        private void OnDeviceUpdated(object sender, XREvent.XRDeviceEventArgs args)
        {
            if (args.Deleted)
            {
                return;
            }

            // Device updates rebuild the output only when Update is among the chosen events.
            if (CurrentEventType.HasFlag(UpdateEvent.Update))
            {
                UpdateOutput(args.NewState);
            }
        }

        private void UpdateOutput(XRDevice reason)
        {
            // A device that fails the filter leaves the previous output untouched.
            if (reason != null && !MatchesFilter(reason)) return;

            Data.Clear();
            // With a single device and filtered output, only that device goes to path {0}.
            if (reason != null && !OutputAllData)
            {
                // Outputs just that one device
                m_data.EnsurePath(0).Add(reason.ToGoo());
            }
            else
            {
                // Each user index becomes a path. Example: for users A tracked, B untracked, C
                // tracked, the paths are {0} and {2}, with no empty branch for B.
                var devices = XREvent.CurrentUsers().ToArray();
                for (var i = 0; i < devices.Length; i++)
                {
                    var device = devices[i].Device;
                    if (device.IsTracked)
                    {
                        // OutputAllData bypasses the filter, but untracked devices are still left
                        // out.
                        if (OutputAllData || MatchesFilter(device))
                        {
                            m_data.EnsurePath(i).Add(devices[i].Device.ToGoo());
                        }
                    }
                }
            }

            // Outside a solution a new one must be queued for the change to show.
            if (Phase != GH_SolutionPhase.Computing)
            {
                ScheduleUpdate();
            }
        }

        protected override void OnUpdatedRequested(XRInteractor interactor)
        {
            // The device comes from the interactor's owner, so a pointer event refreshes the
            // device of the user who made it.
            UpdateOutput(interactor.Owner.Device);
        }
    }
}
