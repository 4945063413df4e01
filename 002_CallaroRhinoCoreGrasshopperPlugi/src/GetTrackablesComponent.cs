/*
 * Publishes the QR-code trackables held in each user's environment, optionally limited to a set of
 * labels. Solve turns the Labels input into the MatchesFilter field. The TrackableUpdated handler,
 * OnUpdatedRequested and manual solves then call UpdateOutput. It rejects a non-matching trackable
 * early; otherwise it clears m_data, refills it with one branch per user index and schedules a
 * solution unless one is computing.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class GetTrackablesComponent : GetComponentBase
    {
        public override Guid ComponentGuid =>
            new Guid("6406AE00-4DB1-441B-8A26-2E1D61092B79");

        protected override System.Drawing.Bitmap Icon => Resources.Track_Markers;

        GH_Structure<XRTrackableGoo> m_data = new GH_Structure<XRTrackableGoo>();

        int inputParamLabels = -1;
        Func<XRTrackable, bool> MatchesFilter = item => true;

        public GetTrackablesComponent() : base("Get QR Codes", "QR", "Gets a user's QR Codes")
        {
            OutputAllData = true;
        }
        protected override IGH_Structure Data => m_data;
        protected override UpdateEvent DefaultEventType => UpdateEvent.Update;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            base.RegisterInputParams(pManager);
            inputParamLabels = pManager.AddParameter(new Param_String(), "Labels", "L", "Specific QR codes to look for. If none, all QR codes will be detected.", GH_ParamAccess.list);
            pManager[inputParamLabels].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Trackable(), "QR Codes", "Q", "The detected QR codes.", GH_ParamAccess.tree);
        }

        protected override void Solve(IGH_DataAccess DA)
        {
            // Rebuilt on every solve, so labels removed from the input stop matching.
            var labels = new HashSet<string>();
            if (DA.GetDataTree<GH_String>(inputParamLabels, out var labelTree))
            {
                // Items from every branch count. Null, invalid and empty strings are dropped, and
                // duplicates collapse in the set.
                foreach (var label in labelTree.AllData(true).Cast<GH_String>().Where(x => x.IsValid && string.IsNullOrEmpty(x.Value) == false).Select(x => x.Value))
                {
                    // Both this and the trackable's Label are trimmed, so " A " matches "A"; the
                    // comparison is case-sensitive. A label of spaces alone is kept as an empty
                    // string.
                    labels.Add(label.Trim());
                }
            }

            if (labels.Count > 0)
            {
                // The lambda captures this solve's set, and later events keep using it.
                MatchesFilter = item => labels.Contains(item.Label.Trim());
            }
            else
            {
                MatchesFilter = item => true;
            }

            if (CurrentEventType == UpdateEvent.Manual)
            {
                UpdateOutput(default, default);
            }

        }

        protected override void OnSubscribe()
        {
            XREvent.TrackableUpdated += OnTrackableUpdated;
        }

        void OnTrackableUpdated(object sender, XREvent.XRTrackableEventArgs args)
        {
            if (args.Deleted)
                return;

            if (CurrentEventType.HasFlag(UpdateEvent.Update))
            {
                UpdateOutput(args.NewState, args.NewState.Owner);
            }
        }

        protected override void OnUnsubscribe()
        {
            XREvent.TrackableUpdated -= OnTrackableUpdated;
        }

        void UpdateOutput(XRTrackable reason, XRUser user)
        {
            // A trackable outside the label set leaves the previous output untouched.
            if (reason is not null && MatchesFilter.Invoke(reason) == false)
            {
                return;
            }
            Data.Clear();

            if (reason is not null && OutputAllData == false)
            {
                m_data.EnsurePath(0).Add(reason.ToGoo());
            }
            else
            {
                var users = XREvent.CurrentUsers().ToArray();
                for (int i = 0; i < users.Length; ++i)
                {
                    // OutputAllData is true from the constructor, so every user is normally
                    // listed; otherwise only the reason's or requester's owner is.
                    if (OutputAllData == true || user is null || user == users[i])
                    {
                        // Valid entries that pass the filter, oldest CreationTime first; each
                        // included user gets a branch even when it is empty.
                        var hardware = users[i].Environment.Trackables.Values.Where(x => x.IsValid && MatchesFilter.Invoke(x.Value)).OrderBy(x => x.Value.CreationTime).Select(x => x.Value.ToGoo());
                        m_data.EnsurePath(i).AddRange(hardware);
                    }
                }
            }
            if (Phase != GH_SolutionPhase.Computing)
            {
                ScheduleUpdate();
            }
        }

        protected override void OnUpdatedRequested(XRInteractor interactor)
        {
            UpdateOutput(null, interactor.Owner);
        }
    }
}
