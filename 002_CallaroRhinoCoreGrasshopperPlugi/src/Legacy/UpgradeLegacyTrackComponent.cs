/*
 * Adds a saved update mode to the legacy base for the old tracking components. Read restores the
 * mode from the file, and ConfigureUpdateEvent turns it into the value of the new component's
 * update event input. That method also deletes whatever was wired into the input and switches on
 * OutputAllData.
 */
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;

namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy
{
    public abstract class UpgradeLegacyTrackComponent : UpgradeLegacyComponent
    {
        protected enum UpdateModeType
        {
            Manual,
            OnUpdated,
            OnPointerPressed,
            OnPointerDragStarted,
            OnPointerDragUpdated,
            OnPointerHoldStarted,
            OnPointerReleased
        }

        protected UpdateModeType UpdateMode = UpdateModeType.OnUpdated;

        protected UpgradeLegacyTrackComponent() : base()
        { }

        public override bool Read(GH_IReader reader)
        {
            // Seeding with the current value means a file without update_mode keeps OnUpdated.
            int updateMode = (int)UpdateMode;

            // Stored numbers follow declaration order from Manual = 0, so a stored 2 becomes
            // OnPointerPressed and a stored 6 becomes OnPointerReleased.
            if (reader.TryGetInt32("update_mode", ref updateMode))
            {
                // Any int is cast without checking. Values outside the enum hit the default branch
                // in ConfigureUpdateEvent and leave Manual.
                UpdateMode = (UpdateModeType)updateMode;
            }

            return base.Read(reader);
        }

        protected void ConfigureUpdateEvent(GetComponentBase newComponent)
        {
            UpdateEvent updateEvent = UpdateEvent.Manual;

            // Each pointer mode maps to the matching UpdateEvent; Manual and OnUpdated both map to
            // UpdateEvent.Manual.
            switch (UpdateMode)
            {
                case UpdateModeType.Manual:
                    updateEvent = UpdateEvent.Manual;
                    break;
                case UpdateModeType.OnUpdated:
                    updateEvent = UpdateEvent.Manual;
                    break;

                case UpdateModeType.OnPointerPressed:
                    updateEvent = UpdateEvent.Press;
                    break;

                case UpdateModeType.OnPointerDragStarted:
                    updateEvent = UpdateEvent.DragStart;
                    break;

                case UpdateModeType.OnPointerDragUpdated:
                    updateEvent = UpdateEvent.Drag;
                    break;

                case UpdateModeType.OnPointerHoldStarted:
                    updateEvent = UpdateEvent.HoldStart;
                    break;

                case UpdateModeType.OnPointerReleased:
                    updateEvent = UpdateEvent.Release;
                    break;
                default:
                    break;
            }


            // A negative index is taken to mean the new component has no event input; in that case
            // only OutputAllData is set.
            if (newComponent.InputParamIndexEvent >= 0)
            {
                var param = newComponent.Params.Input[newComponent.InputParamIndexEvent] as Param_UpdateEvent;


                // Remove all associated update events
                foreach (var write in param.Sources.ToArray())
                {
                    // Each object wired into the event input is removed. The loop walks a copied
                    // array, so the live Sources list is not iterated while objects leave the
                    // document.
                    OnPingDocument().RemoveObject(write, false);
                }

                // The chosen event is stored as the input's own value, so it takes effect without
                // any wire.
                param.SetPersistentValue(updateEvent, false);
            }

            newComponent.OutputAllData = true;
        }
    }
}
