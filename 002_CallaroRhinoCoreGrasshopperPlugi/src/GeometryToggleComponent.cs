/*
 * Flips a per-target boolean each time a tap lands on a geometry that is already tracked in the
 * inherited CurrentStates map. It then schedules a fresh solution so the new value reaches the
 * outputs.
 */
using Rhino.Geometry;
using System;
using Grasshopper.Kernel;
using System.Windows.Forms;
using Callaro.RhinoCore;
using System.Drawing;
using System.CodeDom;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class GeometryToggleComponent : GeometryEventBaseComponent
    {
        public GeometryToggleComponent() 
            : base("On Toggle", "Toggle", "Detects toggles on synchronized geometry", "Callaro", "Sync")
        { 
        }

        protected override Bitmap Icon
        {
            get
            {
                return Resources.OnToggle;
            }
        }

        public override Guid ComponentGuid => new Guid("{617ABC57-7071-4B45-9A8C-48D1164325AD}");

        protected override void OnInteractorUpdated(object sender, XREvent.XRInteractorEventArgs args)
        {
            var newState = args.NewState;
            var oldState = args.OldState;

            // Falls back to the old state's target, so an event whose new state is null still
            // resolves an id.
            var targetId = newState?.TargetId ?? oldState?.TargetId;

            // Only targets already present in CurrentStates are toggled. Untracked ids are
            // ignored.
            if (newState != null && newState.IsTapping && targetId != null && CurrentStates.TryGetValue(targetId, out var state))
            {
                // Stores a copy of the new state together with the flipped flag, so a stored false
                // becomes true.
                CurrentStates[targetId] = (newState.Duplicate(), !state.Item2);

                // Delays a solution by 5 ms instead of expiring directly inside the interactor
                // callback.
                this.OnPingDocument().ScheduleSolution(5, this.OnScheduledSolution);
            }
        }

        private void OnScheduledSolution(GH_Document document)
        {
            ExpireSolution(false);
        }
    }
}
