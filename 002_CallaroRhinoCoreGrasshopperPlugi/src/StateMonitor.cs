/*
 * Tracks the reasons a Grasshopper active object should not run, as a set of flags: locked,
 * preview hidden, document disabled, or no XR session. It subscribes to the document, the object
 * and the static XRSession events, updates the matching flag on each event, and raises
 * ComponentStateChanged on the Rhino UI thread when the combined value changes. Dispose must be
 * called to detach from these events, the static ones in particular.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using System;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class StateMonitor : IDisposable
    {
        /// <summary>
        /// Active is zero, meaning no reason is set; reasons combine by bit, for example
        /// ComponentLocked with ComponentHidden gives 9.
        /// </summary>
        [Flags]
        public enum State
        {
            Active = 0,
            ComponentLocked = 1,
            DocumentNotEnabled = 2,
            SyncNotAvailable = 4,
            ComponentHidden = 8,
            Pending = 16
        };

        private readonly GH_Document document;
        private readonly IGH_ActiveObject documentObject;
        /// <summary>
        /// The constructor writes this field directly, so the initial flags raise no
        /// ComponentStateChanged.
        /// </summary>
        private State componentState;
        public State ComponentState
        {
            get { return componentState; }
            private set
            {
                if (value != componentState)
                {
                    componentState = value;
                    // The lambda reads the field when it runs, so a handler sees the state at that
                    // moment, which may already be later than the change that queued it.
                    RhinoApp.InvokeOnUiThread(new Action(() => ComponentStateChanged?.Invoke(this, componentState)));
                }
            }
        }

        /// <summary>
        /// True only when no flag is set.
        /// </summary>
        public bool Active => ComponentState == State.Active;

        public event EventHandler<State> ComponentStateChanged;

        public StateMonitor(IGH_ActiveObject documentObject)
        {
            this.documentObject = documentObject ?? throw new ArgumentException("The document object can not be null");
            // The object must already belong to a document, otherwise construction throws.
            this.document = documentObject.OnPingDocument() ?? throw new ArgumentException("The document can not be null");
            // Subscribes before reading the initial flags, so later changes raise events.
            this.Subscribe();

            if (XRSession.Instance == null) componentState |= State.SyncNotAvailable;
            if (documentObject.Locked) componentState |= State.ComponentLocked;
            if (documentObject is IGH_PreviewObject previewObject && previewObject.Hidden) componentState |= State.ComponentHidden;
            if (!document.Enabled) componentState |= State.DocumentNotEnabled;
        }

        private void Subscribe()
        {
            // Detaching first keeps a repeated Subscribe from attaching each handler twice;
            // removing a handler that was never attached has no effect.
            this.Unsubscribe();
            this.document.EnabledChanged += Document_EnabledChanged;
            this.documentObject.ObjectChanged += OnObjectChanged;
            XRSession.Created += OnSyncCreated;
            XRSession.Disposed += OnSyncDisposed;
        }

        private void Unsubscribe()
        {
            this.document.EnabledChanged -= Document_EnabledChanged;
            this.documentObject.ObjectChanged -= OnObjectChanged;
            XRSession.Created -= OnSyncCreated;
            XRSession.Disposed -= OnSyncDisposed;
        }

        /// <summary>
        /// Re-reads both the hidden and locked flags on every object change; each is set through
        /// the property, so one change can raise up to two events.
        /// </summary>
        private void OnObjectChanged(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e)
        {
            if (documentObject is IGH_PreviewObject previewObject)
            {
                if (previewObject.Hidden)
                {
                    ComponentState |= State.ComponentHidden;
                }
                else
                {
                    ComponentState &= ~State.ComponentHidden;
                }
            }

            if (documentObject.Locked)
            {
                ComponentState |= State.ComponentLocked;
            }
            else
            {
                ComponentState &= ~State.ComponentLocked;
            }
        }

        private void OnSyncDisposed(XRSession sync)
        {
            ComponentState |= State.SyncNotAvailable;
        }

        private void OnSyncCreated(XRSession sync)
        {
            ComponentState &= ~State.SyncNotAvailable;
        }

        private void Document_EnabledChanged(object sender, GH_DocEnabledEventArgs e)
        {
            // Events for any other document are ignored.
            if (e.Document == document)
            {
                if (!e.Enabled)
                {
                    ComponentState |= State.DocumentNotEnabled;
                }
                else
                {
                    ComponentState &= ~State.DocumentNotEnabled;
                }
            }
        }

        public void Dispose()
        {
            // Only detaches handlers; the last ComponentState is kept.
            this.Unsubscribe();
        }
    }
}
