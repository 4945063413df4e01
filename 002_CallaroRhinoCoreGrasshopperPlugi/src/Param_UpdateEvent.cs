/*
 * Specializes the enum parameter for UpdateEvent under the Callaro > Types tab, with its own icon
 * and GUID. The goo's TypeName, "Event", labels the capsule and gives the menu entry "Set Event".
 * Casting, storage and menus all come from the shared base classes.
 */
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Drawing;

namespace Callaro.RhinoCore.GrasshopperPlugin;

public class Param_UpdateEvent
    : EnumParamBase<UpdateEvent, UpdateEventGoo>
{
    protected override System.Drawing.Bitmap Icon => Resources.Event_type;
    public override Guid ComponentGuid => new Guid("{C06145F4-F339-4569-9FE7-A23DC820FA2C}");

    public Param_UpdateEvent() : base(new GH_InstanceDescription(
        "Event Type",
        "Event",
        "An XR event type",
        "Callaro", "Types"))
    { }
}

public class UpdateEventGoo : EnumGoo<UpdateEvent>
{
    /// <summary>
    /// Release is the default that a newly placed floating parameter shows.
    /// </summary>
    public UpdateEventGoo() { m_value = UpdateEvent.Release; }

    public UpdateEventGoo(UpdateEvent UpdateEvent) : base(UpdateEvent) { }

    public override string TypeName => "Event";
    public override string TypeDescription => "An XR event type";

    /// <summary>
    /// Duplicates carry the current value into a new goo.
    /// </summary>
    public override IGH_Goo Duplicate() => new UpdateEventGoo(m_value);
}
