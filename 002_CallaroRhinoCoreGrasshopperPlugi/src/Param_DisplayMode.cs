/*
 * Binds the generic enum parameter to DisplayMode under the Callaro > Types tab, with its own icon
 * and GUID. Its goo's TypeName, "Display Mode", becomes the capsule label and the "Set Display
 * Mode" menu text. The goo's parameterless constructor sets no value of its own.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;

namespace Callaro.RhinoCore.GrasshopperPlugin;

public class Param_DisplayMode 
    : EnumParamBase<DisplayMode, DisplayModeGoo>
{

    /// <summary>
    /// Grasshopper identifies this parameter type by this GUID in saved documents.
    /// </summary>
    public override Guid ComponentGuid => new Guid("{4A2C87DB-C7CF-4FA2-8687-117274721262}");
    protected override System.Drawing.Bitmap Icon => Resources.Display_type;


    public Param_DisplayMode() : base(new GH_InstanceDescription(
        "Display Mode",
        "Display",
        "A display mode for XR geometry",
        "Callaro","Types"))
    { }
}

public class DisplayModeGoo : EnumGoo<DisplayMode>
{
    public DisplayModeGoo() { }

    public DisplayModeGoo(DisplayMode displayMode) : base(displayMode) { }

    public override string TypeName => "Display Mode";
    public override string TypeDescription => "Visualization display mode for XR geometry";

    /// <summary>
    /// Duplicates carry the current value into a new goo.
    /// </summary>
    public override IGH_Goo Duplicate() => new DisplayModeGoo(m_value);
}
