/*
 * Specializes the enum parameter for InteractionType under the Callaro > Types tab, with its own
 * icon and GUID. The goo's TypeName, "Interactions", is what the capsule shows as its name and
 * what the menu entry reads as "Set Interactions". Its type description mentions XR geometry,
 * while the parameter description says geometry.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;

namespace Callaro.RhinoCore.GrasshopperPlugin;

public class Param_InteractionType
    : EnumParamBase<InteractionType, InteractionTypeGoo>
{
    protected override System.Drawing.Bitmap Icon => Resources.Interaction_type;

    public override Guid ComponentGuid => new Guid("{0557F375-27BC-4CFB-A243-E67E72556D3F}");

    public Param_InteractionType() : base(new GH_InstanceDescription(
        "Interaction Type",
        "Interaction",
        "An interaction type for geometry",
        "Callaro", "Types"))
    { }
}

public class InteractionTypeGoo : EnumGoo<InteractionType>
{
    /// <summary>
    /// None is the default, and it is also what a newly placed floating parameter shows.
    /// </summary>
    public InteractionTypeGoo() { m_value = InteractionType.None; }

    public InteractionTypeGoo(InteractionType InteractionType) : base(InteractionType) { }

    public override string TypeName => "Interactions";
    public override string TypeDescription => "Interaction types for XR geometry";

    /// <summary>
    /// Duplicates carry the current value into a new goo.
    /// </summary>
    public override IGH_Goo Duplicate() => new InteractionTypeGoo(m_value);
}
