/*
 * Outputs the tracked hands of the current users, with an optional left or right filter. Solve
 * builds the filter from the Left input and fills the output at once for the Manual event. Hand
 * updates and forwarded pointer events call UpdateOutput, which refills the tree per user and
 * schedules a new solution.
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
    public class GetHandsComponent : GetComponentBase
    {
        public override Guid ComponentGuid => new Guid("09A99ECB-6FCB-408E-A039-317D63CE28EB");
        protected override Bitmap Icon => Resources.Track_Hands;

        private GH_Structure<XRHandGoo> m_data = new GH_Structure<XRHandGoo>();

        public int InputParamIndexHandedness { get; private set; } = -1;
        public int OutputParamIndexHand { get; private set; } = -1;

        /// <summary>
        /// Typed on IXRHanded so it can check both hands and interactors.
        /// </summary>
        private Func<IXRHanded, bool> MatchesFilter = item => true;
        public GetHandsComponent()
        : base("Get Hands", "Hands", "Gets user's hands")
        {
            // Sets the default to list all hands; a value read from a file replaces it.
            OutputAllData = true;
        }

        protected override IGH_Structure Data => m_data;

        protected override UpdateEvent DefaultEventType => UpdateEvent.Update;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            base.RegisterInputParams(pManager);
            InputParamIndexHandedness = pManager.AddParameter(new Param_Boolean(), "Left", "L", 
                "If true, only left hand events and output will be used. If false, only the right hand will be used." +
                " When unset, this filter is not used.", GH_ParamAccess.list);
            pManager[InputParamIndexHandedness].Optional = true;
        }
        
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            OutputParamIndexHand = pManager.AddParameter(new Param_Hand(), "Hands", "H", "The tracked hands", GH_ParamAccess.tree);
        }

        protected override void Solve(IGH_DataAccess DA)
        {
            // For example, Left = true keeps left hands only and false keeps right hands only; an
            // unset input or several values accept everything.
            if (TryGetTreeItem(DA, InputParamIndexHandedness, out GH_Boolean requireLeftHand))
            {
                MatchesFilter = (IXRHanded item) =>
                {
                    // A null item never matches once a handedness is chosen.
                    return item != null &&
                        (requireLeftHand.Value && item.IsLeftHanded
                        || !requireLeftHand.Value && item.IsRightHanded);
                };
            }
            else MatchesFilter = (IXRHanded item) => true;

            if (CurrentEventType == UpdateEvent.Manual)
            {
                UpdateOutput(null);
            }
        }

        protected override void OnSubscribe()
        {
            XREvent.HandUpdated += OnHandUpdated;
        }

        protected override void OnUnsubscribe()
        {
            XREvent.HandUpdated -= OnHandUpdated;
        }

        private void OnHandUpdated(object sender, XREvent.XRHandEventArgs args)
        {
            if (args.Deleted)
            {
                return;
            }

            // Hand updates rebuild the output only when Update is among the chosen events.
            if (CurrentEventType.HasFlag(UpdateEvent.Update))
            {
                UpdateOutput(args.NewState);
            }
        }

        private void UpdateOutput(XRHand reason)
        {
            // A hand on the wrong side leaves the previous output unchanged.
            if (reason != null && !MatchesFilter(reason)) return;

            Data.Clear();
            // With OutputAllData off, only the updated hand is output, at path {0}.
            if (reason != null && !OutputAllData)
            {
                // Outputs just that one hand
                m_data.EnsurePath(0).Add(reason.ToGoo());
            }
            else
            {
                // Output all hands
                var users = XREvent.CurrentUsers().ToArray();
                for (var i = 0; i < users.Length; i++)
                {
                    // OutputAllData bypasses the side filter; the sort keys are left -1, unhanded
                    // 0 and right 1, so each branch lists left, then other, then right.
                    var hands = users[i].Hands.Values
                        .Where(x => x.IsTracked)
                        .Where(x => OutputAllData || MatchesFilter(x))
                        .OrderBy(x => x.IsLeftHanded ? -1 : x.IsRightHanded ? 1 : 0)
                        .Select(x => x.ToGoo());
                    m_data.EnsurePath(i).AddRange(hands);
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
            // An interactor with a hand updates through that hand. Otherwise, when the
            // interactor's own side passes the filter and OutputAllData is on, all hands are
            // rebuilt.
            if (interactor.TryGetHand(out var hand))
            {
                UpdateOutput(hand);
                return;
            }

            // If a different event triggered this, instead we just update *all* hands.
            if (MatchesFilter(interactor) && OutputAllData)
            {
                UpdateOutput(null);
            }
        }
    }
}
