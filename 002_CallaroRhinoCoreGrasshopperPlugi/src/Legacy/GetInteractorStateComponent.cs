/*
 * Turns ray-interactor update events into a per-user tree of state-change strings, published at
 * most one change per interactor per solve. OnInteractorUpdated, hooked up in OnSubscribe, maps
 * each event's flags to PointerState values, and EnqueueState queues them per interactor and
 * schedules an update. Solve rebuilds m_data with one branch per current user. It dequeues one
 * state for each of that user's interactors in creation order and records it as the interactor's
 * last published state. AfterSolveInstance keeps scheduling solves while any queue is non-empty,
 * so a backlog drains one step per solve.
 */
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
    using System.Runtime.Remoting;
    using System.Windows.Forms;
    using static Callaro.RhinoCore.XREvent;

    public class GetInteractorStateComponent : GetComponentBase
    {
        /// <summary>
        /// Output tree. The branch index is the user's position in the CurrentUsers array from the
        /// latest solve, and each branch holds state names as strings.
        /// </summary>
        private GH_Structure<GH_String> m_data = new GH_Structure<GH_String>();

        /// <summary>
        /// Per interactor: State is the last value Solve dequeued and output, and States is the
        /// backlog not yet output. Entries are created only by EnqueueState and removed only in
        /// Solve.
        /// </summary>
        private Dictionary<XRInteractor, (PointerState State, Queue<PointerState> States)> pointerStateQueue = new Dictionary<XRInteractor, (PointerState, Queue<PointerState>)>();

        public GetInteractorStateComponent() : base("Get State Change", "State", "Gets a user's ray interactor states")
        {
        }

        /// <summary>
        /// OnInteractorUpdated enqueues only Detected, Press, Drag, Hold, Release and Lost. Solve
        /// drops an entry once Lost has been output and its backlog is empty.
        /// </summary>
        internal enum PointerState
        {
            Unset,
            Detected,
            Drag,
            Hold,
            Press,
            Release,
            Lost, // short-lived untrack state
            Updated, // non-state, update result only
            Dragging, // non-state, update result only
        }

        public override Guid ComponentGuid => new Guid("{1EE985F8-80DE-4071-9AFE-AFFFF3F59A76}");

        public override bool Obsolete => true;

        public override GH_Exposure Exposure => (GH_Exposure)(-1);

        protected override Bitmap Icon => Resources.Track_State;

        protected override void UpdateMessage()
        {
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
        }

        protected override IGH_Structure Data => m_data;

        protected override UpdateEvent DefaultEventType => UpdateEvent.Update;

        protected override void RegisterInputParams(GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_String(), "State", "S", "A string describing the state of each interactor. This output only updates when a state is changed.", GH_ParamAccess.tree);
        }
        protected override void Solve(IGH_DataAccess DA)
        {
            // Users are read once, so the branch indices and the cleanup pass below use the same
            // list.
            var users = XREvent.CurrentUsers().ToArray();
            // Clearing before the rebuild gives a user with nothing queued an empty branch, via
            // EnsurePath, rather than the previous solve's strings.
            Data.Clear();
            for (int userIndex = 0; userIndex < users.Length; ++userIndex)
            {
                var stringList = m_data.EnsurePath(userIndex);
                // ToArray fixes the key list before the loop, so the loop body can write values
                // back into pointerStateQueue without disturbing the enumeration.
                foreach (var interactor in pointerStateQueue.Keys.Where(x => x.Owner == users[userIndex]).OrderBy(x => x.CreationTime).ToArray())
                {
                    // Rough implementation of publishing some messages.
                    var states = pointerStateQueue[interactor];
                    // Only one state is taken per solve. For example, Detected and Press queued
                    // together output "Detected" now and "Press" on the follow-up solve that
                    // AfterSolveInstance schedules.
                    if (states.States.Count != 0)
                    {
                        var state = states.States.Dequeue();
                        stringList.Add(new GH_String(state.ToString()));
                        // The tuple is a value copy, so the entry must be reassigned for State to
                        // change. The queue itself is the same object, so the Dequeue above
                        // already changed it.
                        pointerStateQueue[interactor] = (state, states.States);
                    }
                }
            }

            // Iterating a snapshot of the pairs lets entries be removed inside the loop.
            foreach (var item in pointerStateQueue.ToArray())
            {
                // Interactors whose owner is no longer a current user are dropped, together with
                // any states not yet output.
                if (!users.Contains(item.Key.Owner))
                {
                    pointerStateQueue.Remove(item.Key);
                }
                else if (item.Value.State == PointerState.Lost && item.Value.States.Count == 0)
                {
                    // clean up any items with lost status
                    pointerStateQueue.Remove(item.Key);
                }
            }
        }

        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();

            // One non-empty queue is enough to request another solve, and break keeps it to a
            // single ScheduleUpdate per pass.
            foreach (var item in pointerStateQueue)
            {
                if (item.Value.States.Count > 0)
                {
                    // schedule the next update if there are items in the queue
                    ScheduleUpdate();
                    break;
                }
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

        private void EnqueueState(XRInteractor interactor, PointerState state)
        {
            // A new entry starts as Unset, so the first real state always differs from it and gets
            // queued.
            if (!pointerStateQueue.TryGetValue(interactor, out var result))
            {
                result = (PointerState.Unset, new Queue<PointerState>());
                pointerStateQueue.Add(interactor, result);
            }

            // The comparison is against the last state Solve published, not against the newest
            // item in the queue.
            if (result.State == state)
                return; // no change

            result.States.Enqueue(state);
            ScheduleUpdate();
        }

        private void OnInteractorUpdated(object sender, XRInteractorEventArgs args)
        {
            // Deleted events are ignored here. Entries leave the dictionary only through Solve's
            // owner check or after Lost is published.
            if (args.Deleted)
                return;

            var newState = args.NewState;
            if (!newState.IsRay || newState.IsGaze)
                return; // only interested in ray interactors

            // An interactor that was just added, or was untracked before this event, is reported
            // as Detected ahead of any other state from the same event.
            if (args.Added || !args.OldState.IsTracked)
            {
                EnqueueState(newState, PointerState.Detected);
            }

            // Several flags can be set in one event, and they are queued in this fixed order. An
            // event with both pointer-down and drag-enter yields Press, then Drag.
            if (newState.IsPointerDown)
                EnqueueState(newState, PointerState.Press);

            if (newState.IsDragEnter)
                EnqueueState(newState, PointerState.Drag);

            if (newState.IsHoldEnter)
                EnqueueState(newState, PointerState.Hold);

            if (newState.IsPointerUp)
                EnqueueState(newState, PointerState.Release);

            // Lost is checked last, so it follows any other state raised by the same event.
            if (!newState.IsTracked)
                EnqueueState(newState, PointerState.Lost);
        }

        protected override void OnUpdatedRequested(XRInteractor interactor)
        {
            // We are handling things from within the queues. When state has changed we
            // store the state change in there, and schedule an update. If we handle it here
            // we create a duplicate update.
        }
    }
}
