using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel;
using System.Linq;
using System;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Reoccurring logic for components that react to events on synchronized geometry.
    /// Stores bool/sync states
    /// </summary>
    public abstract class GeometryEventBaseComponent : GH_Component
    {
        // Access state and interactor from the events handler with the ID of the synced geometry
        protected Dictionary<string, (XRInteractor, bool)> CurrentStates = new Dictionary<string, (XRInteractor, bool)>();
        // Track the persisted states between our solutions
        private HashSet<string> nextIds = new HashSet<string>();

        /// <summary>
        /// Base for components that report interaction events on synced geometry. CurrentStates
        /// holds one entry per node id seen in the last solution, and only ids in it are updated by
        /// the event handlers.
        /// </summary>
        public GeometryEventBaseComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        { }

        /// <summary>
        /// Before recomputing, every upstream sync component that sent geometry is set to allow all
        /// interaction types, so the events this component needs are produced.
        /// </summary>
        public override void ExpireSolution(bool recompute)
        {
            foreach (var input in Params.Input[0].Sources)
            {
                if (input.Attributes.GetTopLevel is GH_ComponentAttributes attribs &&
                    attribs.Owner is SyncGeometryComponent synced)
                {
                    synced.SetDefaultInteractionType(InteractionType.Select | InteractionType.Move | InteractionType.Rotate | InteractionType.Scale);
                }
            }

            base.ExpireSolution(recompute);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_SyncGeometry(), "Sync Geometry", "G", "The synchronized geometry to detect events on", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Boolean(), "Enabled", "E", "True if the event is currently activated", GH_ParamAccess.item);
            pManager.AddParameter(new Param_Interactor(), "Interactor", "I", "The interactor that performed the action", GH_ParamAccess.item);
        }

        protected abstract void OnInteractorUpdated(object sender, XREvent.XRInteractorEventArgs args);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            SyncGeometryGoo synced = null;
            if (!DA.GetData(0, ref synced)) return;

            // A geometry source has no node in the XR document yet, so there is no id for events
            // to match.
            if (synced.IsGeometrySource)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Geometry must be synchronized before it can be used to detect events. Try using a \"{new SyncGeometryComponent().Name}\" component first.");
                return;
            }

            if (synced.Interactions == InteractionType.None)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Geometry does not have any interactions assigned. Try adding an interaction type on your \"{new SyncGeometryComponent().Name}\" component");
                return;
            }

            // The entry for an id is created only after its first solution with a null interactor,
            // so the first solution always outputs false.
            if (CurrentStates.TryGetValue(synced.NodeId, out (XRInteractor interactor, bool newValue) state) && state.interactor != null)
            {
                DA.SetData(0, new GH_Boolean(state.newValue));
                DA.SetData(1, new XRInteractorGoo(state.interactor));
            }
            else
            {
                DA.SetData(0, new GH_Boolean(false));
            }

            nextIds.Add(synced.NodeId);
        }

        /// <summary>
        /// Brings CurrentStates in line with the ids seen in this solution: new ids are added in a
        /// blank state and ids that are gone are dropped, so events for geometry no longer
        /// connected are ignored.
        /// </summary>
        protected override void AfterSolveInstance()
        {
            foreach (var id in nextIds)
            {
                if (!CurrentStates.ContainsKey(id))
                {
                    CurrentStates.Add(id, (null, false));
                }
            }

            // The keys are copied into an array because entries are removed during the loop.
            foreach (var id in CurrentStates.Keys.ToArray())
            {
                if (!nextIds.Contains(id))
                {
                    CurrentStates.Remove(id);
                }
            }

            nextIds.Clear();
            base.AfterSolveInstance();
        }

        /// <summary>
        /// The handler is tied to the component's time in a document so removed components stop
        /// receiving static events.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            XREvent.InteractorUpdated += OnInteractorUpdated;
            base.AddedToDocument(document);
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            XREvent.InteractorUpdated -= OnInteractorUpdated;
            base.RemovedFromDocument(document);
        }
    }

    /// <summary>
    /// Reports when an interactor enters or exits a hover
    /// </summary>
    public class GeometryHoverComponent : GeometryEventBaseComponent
    {
        public GeometryHoverComponent()
            : base("On Hover", "Hover", "Detects hovers on synchronized geometry", "Callaro", "Sync")
        { }

        protected override Bitmap Icon => Resources.OnHover;

        public override Guid ComponentGuid => new Guid("{4BFA8BBF-C52B-4E59-A35F-634738F8D68D}");

        protected override void OnInteractorUpdated(object sender, XREvent.XRInteractorEventArgs args)
        {
            var interactor = args.NewState;
            var oldInteractor = args.OldState;

            // Only Ray interactors work for hover detection
            if (interactor != null && (!interactor.IsRay || interactor.IsGaze)) return;

            var id = interactor?.TargetId ?? oldInteractor?.TargetId;

            if (id != null)
            {
                if (interactor != null && (interactor.IsHoverEnter || interactor.IsHoverExit))
                {
                    // Ids not seen in the last solution are ignored; the stored interactor is
                    // duplicated so later changes to the event's object do not affect it.
                    if (CurrentStates.TryGetValue(id, out var value))
                    {
                        CurrentStates[id] = (interactor.Duplicate(), interactor.IsHoverEnter);

                        // Interactor update operations normally don't have a representation in a graph, but we
                        // can use the fact that we aren't a realtime component to schedule a solution expiry. This works
                        // for graphs in general - if your graph is expensive, then these operations will also be expensive.
                        OnPingDocument().ScheduleSolution(5, d => ExpireSolution(false));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reports when an interactor pulls a trigger
    /// </summary>
    public class GeometryTapComponent : GeometryEventBaseComponent
    {
        public GeometryTapComponent() :
            base("On Tap", "Tap", "Detects taps on synchronized geometry", "Callaro", "Sync")
        { }

        protected override Bitmap Icon => Resources.OnTap;

        public override Guid ComponentGuid => new Guid("{CD314D59-553C-406C-889F-591A302FA92C}");

        /// <summary>
        /// A tap is reported for one solution only: the true flags are cleared here, so the next
        /// solution outputs false.
        /// </summary>
        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();

            // Turn off tapping on the next solution following a tap
            if (UpdateTapStates())
            {
                // Re-solving during the current solution is not possible, so a re-solve is
                // scheduled once it ends; the handler removes itself so it runs only once.
                var doc = OnPingDocument();
                GH_Document.SolutionEndEventHandler onSolutionEnd = null;
                onSolutionEnd = (sender, args) =>
                {
                    doc.SolutionEnd -= onSolutionEnd;
                    doc.ScheduleSolution(5, d2 => ExpireSolution(false));
                };
                doc.SolutionEnd += onSolutionEnd;
            }
        }

        private bool UpdateTapStates()
        {
            var updated = false;

            foreach (var pair in CurrentStates.ToArray())
            {
                if (pair.Value.Item2)
                {
                    CurrentStates[pair.Key] = (pair.Value.Item1, false);
                    updated = true;
                }
            }

            return updated;
        }

        protected override void OnInteractorUpdated(object sender, XREvent.XRInteractorEventArgs args)
        {
            var interactor = args.NewState;
            var oldInteractor = args.OldState;

            var id = interactor?.TargetId ?? oldInteractor?.TargetId;

            // Only tapping states set the flag; a tap is cleared by AfterSolveInstance, not by a
            // later event.
            if (interactor?.IsTapping == true && id != null && CurrentStates.ContainsKey(id))
            {
                CurrentStates[id] = (interactor.Duplicate(), true);
                // Interactor update operations normally don't have a representation in a graph, but we
                // can use the fact that we aren't a realtime component to schedule a solution expiry. This works
                // for graphs in general - if your graph is expensive, then these operations will also be expensive.
                OnPingDocument().ScheduleSolution(5, d => ExpireSolution(false));
            }
        }
    }
}
