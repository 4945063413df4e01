/*
 * Outputs the gaze interactors of the current users, grouped by user. The filter that keeps only
 * gaze interactors is set in Solve, which also fills the output at once for the Manual event.
 * Interactor updates and forwarded pointer events call UpdateOutput, which refills the tree and
 * schedules a new solution.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class GetGazeComponent : GetComponentBase
    {
        public override Guid ComponentGuid => new Guid("{4B24276C-1AE6-4CDC-9336-A819E01136CD}");
        protected override Bitmap Icon => Resources.Track_Gaze;

        private GH_Structure<XRInteractorGoo> m_data = new GH_Structure<XRInteractorGoo>();
        /// <summary>
        /// Accepts every interactor until the first Solve replaces it with a gaze check.
        /// </summary>
        private Func<XRInteractor, bool> MatchesFilter = item => true;
        public GetGazeComponent()
            : base("Get Gaze", "Gaze", "Gets a user's gaze")
        {
            // Sets the default listing of all users; a value read from a file replaces it.
            OutputAllData = true;
        }

        protected override IGH_Structure Data => m_data;

        protected override UpdateEvent DefaultEventType => UpdateEvent.Update;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            base.RegisterInputParams(pManager);
        }
        
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Interactor(), "Interactors", "I", 
                "The tracked gaze interactors", GH_ParamAccess.tree);
        }

        protected override void Solve(IGH_DataAccess DA)
        {
            // Reset on every solve; this component has no filter input.
            MatchesFilter = item => item.IsGaze;

            if (CurrentEventType == UpdateEvent.Manual)
            {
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

        private void OnInteractorUpdated(object sender, XREvent.XRInteractorEventArgs args)
        {
            if (args.Deleted)
            {
                return;
            }

            // Any interactor update is passed on; UpdateOutput drops non-gaze interactors through
            // the filter.
            if (CurrentEventType.HasFlag(UpdateEvent.Update))
            {
                UpdateOutput(args.NewState);
            }
        }

        private void UpdateOutput(XRInteractor reason)
        {
            // A rejected interactor keeps the previous output.
            if (reason != null && !MatchesFilter(reason)) return;

            Data.Clear();
            // With OutputAllData off, one gaze interactor goes to path {0}.
            if (reason != null && !OutputAllData)
            {
                // Outputs just that one interactor
                m_data.EnsurePath(0).Add(reason.ToGoo());
            }
            else
            {
                // Output all interactors
                var users = XREvent.CurrentUsers().ToArray();
                for (var i = 0; i < users.Length; i++)
                {
                    // The filter still applies here, so the all-users output contains only gaze
                    // interactors; every user gets a branch even when it is empty.
                    var interactors = users[i].Interactors.Values
                        .Where(x => x.IsTracked && MatchesFilter(x))
                        .Select(x => x.ToGoo());
                    m_data.EnsurePath(i).AddRange(interactors);
                }
            }

            // Skipped during Solve because that solution is already producing output.
            if (Phase != GH_SolutionPhase.Computing)
            {
                ScheduleUpdate();
            }
        }

        protected override void OnUpdatedRequested(XRInteractor interactor)
        {
            // A gaze interactor is output directly; for any other interactor, the first tracked
            // interactor of the same user that passes the filter is used instead.
            if (interactor.IsGaze)
            {
                UpdateOutput(interactor);
                return;
            }

            // If a different event triggered this, instead we just update the gaze directly.
            var gaze = interactor.Owner.Interactors.Values
                .Where(x => x.IsTracked && MatchesFilter(x)).FirstOrDefault();
            if (gaze != null)
            {
                UpdateOutput(gaze);
            }
        }
    }
}
