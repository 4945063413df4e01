/*
 * Publishes tracked ray pointers, excluding gaze, as a tree of interactors that can be limited to
 * the left or right hand. Solve builds the MatchesFilter field from the optional Left input. The
 * InteractorUpdated handler, OnUpdatedRequested and manual solves all call UpdateOutput. Because
 * OutputAllData starts false, an event for a matching pointer replaces the output with that
 * pointer alone. A null reason instead lists every user's tracked matching pointers, one branch
 * per user.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class GetRaysComponent : GetComponentBase
    {
        public override Guid ComponentGuid =>
            new Guid("{474A632E-33B8-4A94-902F-F46CC729E1AF}");

        protected override System.Drawing.Bitmap Icon => Resources.Track_Interactors;

        GH_Structure<XRInteractorGoo> m_data = new GH_Structure<XRInteractorGoo>();

        int inputParamHandednessIndex = -1;
        /// <summary>
        /// Pass-all until the first solve; from then on it always requires a non-gaze ray.
        /// </summary>
        Func<XRInteractor, bool> MatchesFilter = item => true;

        public GetRaysComponent() : base("Get Pointers", "Pointers", "Gets a user's ray pointers")
        {
            OutputAllData = false;
        }

        protected override IGH_Structure Data => m_data;
        protected override UpdateEvent DefaultEventType => UpdateEvent.Update;
        protected override bool ExposeDefaultEventType => true;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            base.RegisterInputParams(pManager);
            inputParamHandednessIndex = pManager.AddParameter(new Param_Boolean(), "Left", "L",
                "If true, only left handed pointers. If false, only right handed. When unset, this filter is not used.", GH_ParamAccess.item);
            pManager[inputParamHandednessIndex].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Interactor(), "Interactors", "I", "The tracked ray interactors", GH_ParamAccess.tree);
        }

        protected override void Solve(IGH_DataAccess DA)
        {
            if (TryGetTreeItem<GH_Boolean>(DA, inputParamHandednessIndex, out var requireLeftHand))
            {
                // True keeps left-handed rays and false keeps right-handed ones; any other
                // Handedness value is rejected either way.
                MatchesFilter = item =>
                {
                    return item is not null
                    && item.IsRay
                    && !item.IsGaze
                    && (
                    (requireLeftHand.Value == true && item.Handedness == Handedness.Left) ||
                    (requireLeftHand.Value == false && item.Handedness == Handedness.Right));
                };
            }
            else
            {
                // No handedness restriction, but still only non-gaze rays.
                MatchesFilter = item => item.IsRay && !item.IsGaze;
            }

            if (CurrentEventType == UpdateEvent.Manual)
            {
                // Null reason, so the output lists every user's matching tracked pointers.
                UpdateOutput(null);
            }
        }

        protected override void OnSubscribe()
        {
            XREvent.InteractorUpdated += OnInteractorUpdated;
        }

        protected override void OnUnsubscribe()
        {
            XREvent.InteractorUpdated -= OnInteractorUpdated;
        }

        void OnInteractorUpdated(object sender, XREvent.XRInteractorEventArgs args)
        {
            if (args.Deleted)
                return;

            // State-changed events reach this handler too; only the Update flag triggers a
            // refresh.
            if (CurrentEventType.HasFlag(UpdateEvent.Update))
            {
                UpdateOutput(args.NewState);
            }
        }

        void UpdateOutput(XRInteractor reason)
        {
            // A non-matching interactor returns before the clear, so the previous output stays
            // rather than going empty.
            if (reason is not null && MatchesFilter.Invoke(reason) == false)
            {
                return;
            }
            Data.Clear();

            if (reason is not null && OutputAllData == false)
            {
                // The event's interactor goes to branch {0} without an IsTracked check.
                m_data.EnsurePath(0).Add(reason.ToGoo());
            }
            else
            {
                var users = XREvent.CurrentUsers().ToArray();
                for (int i = 0; i < users.Length; ++i)
                {
                    // Every user index gets a branch, empty if that user has no tracked pointer
                    // that passes the filter.
                    var interactors = users[i].Interactors.Values.Where(x => x.IsTracked && MatchesFilter.Invoke(x)).Select(x => x.ToGoo());
                    m_data.EnsurePath(i).AddRange(interactors);
                }
            }
            // A manual solve arrives here during Computing and queues nothing; event-driven calls
            // queue a solution.
            if (Phase != GH_SolutionPhase.Computing)
            {
                ScheduleUpdate();
            }
        }
        protected override void OnUpdatedRequested(XRInteractor interactor)
        {
            // A ray request outputs the interactor itself; any other interactor refreshes only if
            // its owner has a tracked matching pointer, which is then output.
            if (interactor.IsRay && !interactor.IsGaze)
            {
                // UpdateOutput still applies the handedness filter, so a ray from the wrong hand
                // changes nothing.
                UpdateOutput(interactor);
            }
            else if (interactor.Owner.Interactors.Values.Where(x => x.IsTracked && MatchesFilter(x)).FirstOrDefault() is XRInteractor ray)
            {
                UpdateOutput(ray);
            }
        }
    }
}
