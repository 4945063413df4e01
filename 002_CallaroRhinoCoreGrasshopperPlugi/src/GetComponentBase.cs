/*
 * Gives its subclasses a shared lifecycle for components that refresh their output from tracking
 * events as well as from changed inputs. When the component joins a document it subscribes through
 * the subclass's OnSubscribe hook. For pointer-type events it also adds an interactor handler that
 * forwards matching interactor states to OnUpdatedRequested. Subclass handlers rebuild Data and
 * call ScheduleUpdate, which queues a new solution. SolveInstance then combines the Event input
 * into CurrentEventType (resubscribing when it changes), runs Solve and copies Data to output 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Base class for components that update their output when tracking events happen.
    /// </summary>
    public abstract class GetComponentBase : GH_Component, IGH_PreviewObject, IGH_BakeAwareObject
    {
        /// <summary>
        /// Starts as Manual, so the first solve with any other event type counts as a change and
        /// triggers a resubscribe.
        /// </summary>
        private UpdateEvent m_currentEventType = UpdateEvent.Manual;
        private bool m_outputAllData;
        /// <summary>
        /// Set only in Read, so the default event input is created only for components placed
        /// fresh, not for ones loaded from a file.
        /// </summary>
        private bool m_hasBeenAddedToDocument;
        /// <summary>
        /// Stops a burst of event callbacks from queuing more than one pending solution.
        /// </summary>
        private bool m_updateScheduled;
        /// <summary>
        /// The two flags record what Subscribe hooked, so Unsubscribe detaches exactly that; the
        /// interactor handler has its own flag because it is only added for pointer event types.
        /// </summary>
        private bool m_subscribed;
        private bool m_subscribedPointerEvents;

        /// <summary>
        /// Index of the optional UpdateEvent param if it's being used for this component.
        /// This should usually be 0, but subclasses may start at a different index.
        /// This will be -1 if no event param was added.
        /// </summary>
        public int InputParamIndexEvent { get; private set; } = -1;

        /// <summary>
        /// Creates an instance of a GetComponentBase.
        /// </summary>
        protected GetComponentBase(string name, string abbreviation, string description)
            : base(name, abbreviation, description, "Callaro", "Get")
        { }

        protected abstract override void RegisterOutputParams(GH_OutputParamManager pManager);

        protected abstract void Solve(IGH_DataAccess DA);

        protected abstract IGH_Structure Data { get; }

        protected abstract void OnSubscribe();
        protected abstract void OnUnsubscribe();
        protected abstract void OnUpdatedRequested(XRInteractor interactor);
        
        protected virtual bool ExposeDefaultEventType => false;
        protected virtual UpdateEvent DefaultEventType => UpdateEvent.Update;

        protected UpdateEvent CurrentEventType
        {
            get => m_currentEventType;
            // Assigning the same value does nothing, so solving repeatedly with unchanged events
            // does not resubscribe on every solution.
            set
            {
                if (m_currentEventType != value)
                {
                    m_currentEventType = value;
                    OnEventTypeChanged();
                }
            }
        }

        public virtual bool OutputAllData
        {
            get => m_outputAllData;
            set
            {
                // Refreshes the message even if the value is unchanged.
                m_outputAllData = value;
                UpdateMessage();
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Subscribe returns early while already subscribed, so a repeated add does not attach
        /// handlers twice.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            XRDocumentManager.Awake();
            base.AddedToDocument(document);
            if (!m_hasBeenAddedToDocument) OnFirstAddToDocument();
            UpdateMessage();
            Subscribe();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            base.RemovedFromDocument(document);
            Unsubscribe();
        }

        /// <summary>
        /// Runs after the input params exist, so the event input can be given its default value.
        /// </summary>
        private void OnFirstAddToDocument()
        {
            // Add default events params to input
            if (InputParamIndexEvent >= 0)
            {
                var inputEvent = Params.Input[0] as Param_UpdateEvent;
                // Either places a separate event param in the document and wires it as the source,
                // or just stores the default as the input's persistent value.
                if (ExposeDefaultEventType)
                {
                    var eventParam = new Param_UpdateEvent();
                    eventParam.SetPersistentValue(DefaultEventType);
                    OnPingDocument().AddObject(eventParam, false);
                    // Both layouts must run first so that the new param's bounds and this
                    // component's input grip hold real coordinates.
                    eventParam.Attributes.PerformLayout();
                    Attributes.PerformLayout();
                    var gripPos = inputEvent.Attributes.InputGrip;
                    // Puts the new param to the left of the input grip, its width plus 48 units
                    // away and 12 units higher.
                    gripPos.X -= eventParam.Attributes.Bounds.Width + 48;
                    gripPos.Y -= 12;
                    eventParam.Attributes.Pivot = gripPos;
                    inputEvent.AddSource(eventParam);
                }
                else inputEvent.SetPersistentValue(DefaultEventType);
            }
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The flag is stored under the same key that Read looks for.
            writer.SetBoolean("outputAllData", m_outputAllData);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            m_hasBeenAddedToDocument = true;
            // TryGetBoolean leaves the field unchanged when the key is absent, so the value set in
            // the constructor stays in effect.
            reader.TryGetBoolean("outputAllData", ref m_outputAllData);
            UpdateMessage();
            return base.Read(reader);
        }

        /// <summary>
        /// Updates the title message of this component to the current options
        /// </summary>
        protected virtual void UpdateMessage()
        {
            Message = OutputAllData ? "All" : "Filtered";
        }

        /// <summary>
        /// Adds the Output All Data option to the context menu
        /// </summary>
        /// <param name="menu">The context menu to add the new items too</param>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            // The item is shown checked when OutputAllData is true; clicking it flips the flag,
            // and the canvas is invalidated so the new message is drawn.
            Menu_AppendItem(menu, "Output All Data", (obj, arg) =>
            {
                OutputAllData = !OutputAllData;

                Instances.ActiveCanvas.Invalidate();
                UpdateMessage();
            }, true, OutputAllData).ToolTipText = "When enabled, all data of this type (including any that" +
                                                  " does not match input options) will be output." +
                                                  " When disabled, both the event and the output data" +
                                                  " are filtered by the input options.";

            base.AppendAdditionalMenuItems(menu);
        }

        /// <summary>
        /// Registers the event input parameter.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Tree access lets any number of event values be wired in; SolveInstance merges them
            // all.
            InputParamIndexEvent = pManager.AddParameter(new Param_UpdateEvent(), "Event", "E", 
                "The event that should cause this component to update", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Called by event handlers outside a solution to make the new Data reach the output.
        /// </summary>
        protected void ScheduleUpdate()
        {
            if (m_updateScheduled)
            {
                return;
            }

            m_updateScheduled = true;
            // The callback runs when the document next solves, after a 5 ms delay;
            // ExpireSolution(false) marks this component for that solution without starting
            // another, and clearing the flag lets later events schedule again.
            OnPingDocument()?.ScheduleSolution(5, doc =>
            {
                ExpireSolution(false);
                m_updateScheduled = false;
            });
        }

        /// <summary>
        /// This should not be overwritten by subclasses. Instead, use Solve(IGH_DataAccess DA).
        /// </summary>
        protected sealed override void SolveInstance(IGH_DataAccess DA)
        {
            if (InputParamIndexEvent >= 0)
            {
                // If the event tree can't be read, the solve stops and neither Solve nor the
                // output is run.
                if (!DA.GetDataTree<UpdateEventGoo>(InputParamIndexEvent, out var goo))
                {
                    return;
                }

                var events = goo.AllData(true).Cast<UpdateEventGoo>().ToList();
                // An empty tree gives a warning, and Solve is skipped for that solution.
                if (events.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Expected 1 or more {EnumGoo<UpdateEvent>.EnumType}" +
                        $" but got {events.Count}");
                    return;
                }
                var eventType = UpdateEvent.None;
                // The values are ORed together; for example, inputs Press and Release give
                // Press|Release, which both the interactor handler and RequiresPointerEvents then
                // test flag by flag.
                for (var i = 0; i < events.Count; i++) eventType |= events[i].Value;
                CurrentEventType = eventType;
            }
            else
            {
                // Without an event input, the subclass default is used.
                CurrentEventType = DefaultEventType;
            }

            Solve(DA);
            // Output 0 always receives the subclass's Data, so each subclass has to register its
            // tree output first.
            DA.SetDataTree(0, Data);
        }

        /// <summary>
        /// Flattens the tree. No items returns false silently; two or more give a warning and also
        /// return false; only exactly one item is handed back. Callers treat false as 'filter
        /// unset'.
        /// </summary>
        protected bool TryGetTreeItem<TGoo>(IGH_DataAccess DA, int paramIndex, out TGoo goo)
            where TGoo : IGH_Goo
        {
            goo = default;
            if (DA.GetDataTree(paramIndex, out GH_Structure<TGoo> tree))
            {
                var items = tree.AllData(true).Cast<TGoo>().ToArray();
                if (items.Length == 0) return false;
                if (items.Length > 1)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Parameter \"{Params.Input[paramIndex].Name}\" got {items.Length} items, but expected 0 or 1.");
                    return false;
                }
                goo = items[0];
                return true;
            }
            return false;
        }

        protected virtual void OnEventTypeChanged()
        {
            // Detaching first matters because Subscribe returns early while still subscribed, so
            // the new event type would otherwise never change which handlers are hooked.
            Unsubscribe();
            Subscribe();
        }

        /// <summary>
        /// True when any flag in the set is one of the listed press, drag, hold, hover, tap or
        /// release states.
        /// </summary>
        private static bool RequiresPointerEvents(UpdateEvent events)
        {
            foreach (var x in GetFlags(events))
            {
                switch (x)
                {
                    case UpdateEvent.Press:
                    case UpdateEvent.Drag:
                    case UpdateEvent.Release:
                    case UpdateEvent.HoldStart:
                    case UpdateEvent.HoverStart:
                    case UpdateEvent.Tap:
                    case UpdateEvent.HoverStop:
                    case UpdateEvent.DragStart:
                    case UpdateEvent.DragStop:
                    case UpdateEvent.HoldStop:
                        return true;
                }
            }
            return false;
        }

        private void Subscribe()
        {
            if (m_subscribed) return;
            // Only pointer event types need the interactor handler; other types rely on the
            // subclass's own hook alone.
            if (RequiresPointerEvents(CurrentEventType))
            {
                XREvent.InteractorUpdated += OnInteractorUpdated;
                m_subscribedPointerEvents = true;
            }
            OnSubscribe();
            m_subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!m_subscribed) return;
            if (m_subscribedPointerEvents)
            {
                XREvent.InteractorUpdated -= OnInteractorUpdated;
                m_subscribedPointerEvents = false;
            }
            OnUnsubscribe();
            m_subscribed = false;
        }

        /// <summary>
        /// Deleted states and gaze interactors are ignored here; subclasses receive only tracked
        /// pointer interactors through OnUpdatedRequested.
        /// </summary>
        private void OnInteractorUpdated(object sender, XREvent.XRInteractorEventArgs args)
        {
            if (args.Deleted)
            {
                return;
            }

            var interactor = args.NewState as XRInteractor;
            if (interactor == null || interactor.IsGaze)
            {
                return;
            }

            var allEvents = Enum.GetValues(typeof(UpdateEvent)).Cast<UpdateEvent>();
            // None would match every state through HasFlag, and Manual is no interactor event: both are excluded.
            foreach (var x in allEvents.Where(x => x != UpdateEvent.None && x != UpdateEvent.Manual))
            {
                // A flag must be set both in the chosen events and in the interactor's transient
                // state; the first such match calls OnUpdatedRequested once and stops, so several
                // matches still give a single call.
                if (CurrentEventType.HasFlag(x) && interactor.TransientState.HasFlag(x))
                {
                    OnUpdatedRequested(interactor);
                    return;
                }
            }
        }

        /// <summary>
        /// Yields each declared enum value whose bits are all contained in the input.
        /// </summary>
        private static IEnumerable<TEnum> GetFlags<TEnum>(TEnum input)
            where TEnum : Enum
        {
            foreach (var value in Enum.GetValues(input.GetType()))
            {
                if (input.HasFlag((TEnum)value)) yield return (TEnum)Enum.ToObject(typeof(TEnum), value);
            }
        }
    }
}
