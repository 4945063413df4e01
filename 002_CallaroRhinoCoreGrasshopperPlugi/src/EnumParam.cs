/*
 * Provides a reusable Grasshopper parameter for any enum type. It has three parts: a persistent
 * parameter that holds one enum goo value; the goo, which wraps the enum and converts it to and
 * from strings, integers and numbers; and canvas attributes that draw the parameter as a capsule
 * showing the name, the current value and a drop-down arrow. The value is the first item of the
 * parameter's persistent data. The right-click "Set" submenu and a click on the capsule's value
 * box both build their options through AppendEnumOptions, whose handlers store a new value and
 * schedule a recompute. For enums marked with FlagsAttribute, a click toggles one bit instead of
 * replacing the value, and the menus stay open between clicks.
 */
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel.Data;
using System.Linq;
using WebSocketSharp;

namespace Callaro.RhinoCore.GrasshopperPlugin;

public abstract class EnumParamBase<TEnum, TGoo>
    : GH_PersistentParam<TGoo> where TEnum : struct, Enum where TGoo : EnumGoo<TEnum>, new()
{
    /// <summary>
    /// The label comes from a fresh goo's TypeName, so a subclass goo that overrides TypeName (for
    /// example "Display Mode") changes both the capsule text and the "Set ..." menu entry.
    /// </summary>
    public virtual string DisplayName => InstantiateT().TypeName;
    /// <summary>
    /// Falls back to "Missing" when no value is stored. Layout sizes the value box from this text.
    /// </summary>
    public virtual string CurrentValueName => PersistentValue?.ValueName ?? "Missing";

    /// <summary>
    /// Evaluated on every access by scanning the enum's custom attributes. A true result turns menu
    /// clicks into bit toggles and cancels menu closing on item clicks.
    /// </summary>
    internal virtual bool IsFlags
        => typeof(TEnum).CustomAttributes.Where(x => x.AttributeType == typeof(FlagsAttribute)).Any();

    #region value storage and retrieval

    public bool HasPersistentValue => PersistentValue is not null;
    /// <summary>
    /// Only the first item of the flattened data counts as the value. An empty structure gives
    /// null.
    /// </summary>
    public TGoo? PersistentValue => PersistentData.FlattenData().FirstOrDefault();

    public void SetPersistentValue(TEnum val, bool recompute = false)
    {
        var goo = new TGoo() { Value = val };
        SetPersistentValue(goo, recompute);
    }
    /// <summary>
    /// Clears the data before appending, so exactly one item remains and PersistentValue always
    /// reads the latest choice.
    /// </summary>
    void SetPersistentValue(TGoo value, bool recompute = false)
    {
        PersistentData.Clear();
        PersistentData.Append(value);

        // A recompute asks the document for a solution 5 ms later and only expires this parameter
        // inside that callback. If the parameter is not in a document, nothing is scheduled.
        if (recompute)
            OnPingDocument()?.ScheduleSolution(5, d => ExpireSolution(false));
    }
    #endregion

    #region menu and prompting

    /// <summary>
    /// The submenu lists every option. For flags, closes triggered by item clicks are cancelled so
    /// several bits can be toggled in one visit.
    /// </summary>
    protected override ToolStripMenuItem Menu_CustomSingleValueItem()
    {
        var item = new ToolStripMenuItem("Set " + DisplayName);
        AppendEnumOptions(item.DropDown);

        // prevents flags from being closed for subsequent actions
        if (IsFlags)
            item.DropDown.Closing += (obj, arg) =>
            {
                if (arg.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                    arg.Cancel = true;
            };

        return item;
    }
    /// <summary>
    /// These prompt and collection overrides do nothing or return cancel, which leaves the option
    /// menus as the only UI for setting a value.
    /// </summary>
    protected override void Menu_AppendPromptMore(ToolStripDropDown menu) { }
    protected override void Menu_AppendManageCollection(ToolStripDropDown menu) { }
    protected override bool Prompt_ManageCollection(GH_Structure<TGoo> values) => false;
    protected override GH_GetterResult Prompt_Plural(ref List<TGoo> values) => GH_GetterResult.cancel;
    protected override GH_GetterResult Prompt_Singular(ref TGoo value) => GH_GetterResult.cancel;
    #endregion

    #region public overrides

    public override void AddedToDocument(GH_Document document)
    {
        // add a default value if one is missing
        if (Kind == GH_ParamKind.floating && HasPersistentValue is false)
        {
            // The default is whatever TGoo's parameterless constructor sets, for example Release
            // for UpdateEventGoo. No recompute is requested while the object is being added.
            SetPersistentValue(new TGoo(), false);
        }

        base.AddedToDocument(document);
    }
    #endregion

    #region base overrides

    protected override Bitmap Icon => Resources.Param_Unset;
    public override GH_Exposure Exposure => GH_Exposure.primary;
    public sealed override bool IconCapableUI => false;
    protected override TGoo InstantiateT() => new();
    public EnumParamBase(GH_InstanceDescription desc) : base(desc) { }

    public override void CreateAttributes()
    {
        // Replaces the standard parameter box with the capsule drawn by EnumParamAttributes.
        m_attributes = new EnumParamAttributes<TEnum, TGoo>(this);
    }

    #endregion

    #region helpers

    /// <summary>
    /// Yields each declared member with its ToString name. Subclasses can override this to filter
    /// or rename the entries shown in both menus.
    /// </summary>
    public virtual IEnumerable<(string name, TEnum value)> Options()
    {
        foreach (var enumVal in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            yield return (enumVal.ToString(), enumVal);
    }

    /// <summary>
    /// Adds one checkable item per option and always returns true. Both the "Set" submenu and the
    /// value-box popup call it, so changes here affect both.
    /// </summary>
    internal virtual bool AppendEnumOptions(ToolStrip menu)
    {
        foreach (var option in Options())
        {
            // Each option gets its own check test. For flags, an item is ticked when its bit is
            // set: with value A|C, items A and C are ticked and B is not. Otherwise an item is
            // ticked only when it equals the value exactly.
            Func<bool>? IsChecked = IsFlags ? () =>
            {
                if(PersistentValue is not null)
                    return PersistentValue.Value.HasFlag(option.value);
                return false;
            } : () =>
            {
                if(PersistentValue is not null)
                    return EqualityComparer<TEnum>.Default.Equals(option.value, PersistentValue.Value);
                return false;
            };

            // the empty flag value is not offered as an option
            if (IsFlags && Convert.ToInt64(option.value) == 0)
                continue;

            // Menu_AppendItem takes the menu, the text, the click handler, enabled = true and the
            // initial checked state.
            Menu_AppendItem(
                menu,
                option.name,
                (obj, arg) =>
                {
                    // Flags are toggled with 64-bit arithmetic: with value 0b101, clicking 0b010
                    // ORs it in to give 0b111, and clicking 0b100 clears it to give 0b001. If
                    // nothing is stored yet, flags fall through to plain assignment. Afterwards
                    // the clicked item's tick is re-evaluated.
                    if (IsFlags && PersistentValue is not null)
                    {
                        if (!PersistentValue.Value.HasFlag(option.value))
                        {
                            SetPersistentValue((TEnum)Enum.ToObject(typeof(TEnum), Convert.ToInt64(PersistentValue.Value) | Convert.ToInt64(option.value)), true);
                        }
                        else
                        {
                            SetPersistentValue((TEnum)Enum.ToObject(typeof(TEnum), Convert.ToInt64(PersistentValue.Value) & ~Convert.ToInt64(option.value)), true);
                        }
                    }
                    else
                        SetPersistentValue(option.value, true);

                    (obj as ToolStripMenuItem).Checked = IsChecked();
                },
                true,
                IsChecked()
            );
        }
        return true;
    }
    #endregion
}

/// <summary>
/// Holds a single enum value as goo. It always reports valid, and subclasses may set a different
/// starting value in their constructors.
/// </summary>
public abstract class EnumGoo<TEnum> : GH_Goo<TEnum> where TEnum : struct, Enum
{
    /// <summary>
    /// For a flags combination, the enum's ToString gives comma-separated names such as "A, C".
    /// </summary>
    public virtual string ValueName
        => m_value.ToString();

    public override string TypeName
        => typeof(TEnum).Name;

    public static Type EnumType => typeof(TEnum);

    public override bool IsValid => true;

    public EnumGoo()
    {
    }

    public EnumGoo(TEnum value) : base(value)
    {
    }

    /// <summary>
    /// Tries, in order: the exact enum type; a non-empty string; a valid string goo; a GH_Integer;
    /// a GH_Number; then base. Strings go through case-sensitive Enum.TryParse, which also accepts
    /// numeric text. A number is rounded with Convert.ToInt64, so 2.5 becomes 2 and 3.5 becomes 4.
    /// Integers are stored as is even when no member has that value.
    /// </summary>
    public override bool CastFrom(object source)
    {
        var sourceType = source.GetType();

        // if it's already correct
        if (sourceType == typeof(TEnum))
        {
            m_value = (TEnum)source;
            return true;
        }

        // if it's a string
        if (source is string stringVal && !stringVal.IsNullOrEmpty() && Enum.TryParse(stringVal, out TEnum enumVal))
        {
            m_value = enumVal;
            return true;
        }

        // if its a string goo
        if (source is GH_Goo<string> stringGoo && stringGoo.IsValid && Enum.TryParse(stringGoo.Value, out TEnum enumFromGoo))
        {
            m_value = enumFromGoo;
            return true;
        }

        // if its an integer
        if (source is GH_Integer intGoo)
        {
            m_value = (TEnum)Enum.ToObject(typeof(TEnum), intGoo.Value);
            return true;
        }

        // if its a number
        if (source is GH_Number numGoo)
        {
            m_value = (TEnum)Enum.ToObject(typeof(TEnum), Convert.ToInt64(numGoo.Value));
            return true;
        }

        return base.CastFrom(source);
    }

    /// <summary>
    /// Offers the raw enum, an integer (goo or int) or a double (goo or double), in that order of
    /// checks. For example, a member whose value is 3 becomes GH_Integer 3 or GH_Number 3.0. Other
    /// targets go to base.
    /// </summary>
    public override bool CastTo<Q>(ref Q target)
    {
        // if they're asking for the enum data enum
        if (typeof(Q) == typeof(TEnum))
        {
            target = (Q)(object)m_value;
            return true;
        }

        // if any int is being asked
        if (typeof(Q) == typeof(GH_Integer))
        {
            target = (Q)(object)new GH_Integer(Convert.ToInt32(m_value));
            return true;
        }

        // if any C# int is being asked
        if (typeof(Q) == typeof(int))
        {
            target = (Q)(object)Convert.ToInt32(m_value);
            return true;
        }

        // if any number is being asked
        if (typeof(Q) == typeof(GH_Number))
        {
            target = (Q)(object)new GH_Number(Convert.ToDouble(m_value));
            return true;
        }

        // if any C# double is being asked
        if (typeof(Q) == typeof(double))
        {
            target = (Q)(object)Convert.ToDouble(m_value);
            return true;
        }

        return base.CastTo(ref target);
    }

    /// <summary>
    /// The value is saved under "enumVal" as Int64. Long-backed enums take it directly, and other
    /// enums narrow it to int first. If the key is absent, the current value stays.
    /// </summary>
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        long enumVal = -1;
        if (reader.TryGetInt64("enumVal", ref enumVal))
        {
            if (Enum.GetUnderlyingType(typeof(TEnum)) == typeof(long))
            {
                m_value = (TEnum)Enum.ToObject(typeof(TEnum), enumVal);
            }
            else
            {
                m_value = (TEnum)Enum.ToObject(typeof(TEnum), (int)enumVal);
            }
        }
        return base.Read(reader);
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // Every enum is written as Int64, whatever its underlying type, which matches what Read
        // expects.
        writer.SetInt64("enumVal", Convert.ToInt64(m_value));
        return base.Write(writer);
    }

    public override string ToString()
    {
        return m_value.ToString();
    }
}

/// <summary>
/// Draws the parameter as one capsule with icon, name and value boxes and an output grip only.
/// </summary>
public class EnumParamAttributes<TEnum, TGoo> : GH_Attributes<EnumParamBase<TEnum, TGoo>>
    where TEnum : struct, Enum where TGoo : EnumGoo<TEnum>, new()
{
    public EnumParamAttributes(EnumParamBase<TEnum, TGoo> owner)
        : base(owner)
    {
    }

    public override bool HasInputGrip => false;
    public override bool HasOutputGrip => true;

    /// <summary>
    /// Boxes are laid left to right, 24 units tall. With pivot (0,0), name text 60 wide and value
    /// text 40 wide: icon 0–24, name 28–96, value 104–162, arrow area 146–156, and bounds 0–160.
    /// </summary>
    protected override void Layout()
    {
        var radius = 4;

        PointF pivot = GH_Convert.ToPoint(Pivot);
        // Pivot is snapped to whole units before the boxes are built from it.
        Pivot = pivot;
        IconBox = new RectangleF(pivot, new(24f, 24f));
        pivot.X += IconBox.Width;
        pivot.X += (int)radius;
        NameBox = new RectangleF(pivot, new Size(GH_FontServer.StringWidth(Owner.DisplayName.ToString(), GH_FontServer.StandardAdjusted) + 8, 24));
        pivot.X += NameBox.Width;
        pivot.X += (int)radius;
        pivot.X += (int)radius;
        ValueBox = new RectangleF(
            pivot,
            new Size(
                GH_FontServer.StringWidth(Owner.CurrentValueName.ToString(), GH_FontServer.StandardAdjusted) + 18,
                24
            )
        );

        pivot.X += ValueBox.Width;
        pivot.X += (int)radius;

        // The arrow area sits 6 units inside the value box's right edge and is 10 wide. Bounds are
        // taken up to its right edge plus 4.
        ValueBoxRight = new RectangleF(ValueBox.Right - 16, ValueBox.Top, 10, ValueBox.Height);

        var bounds = RectangleF.Union(IconBox, ValueBoxRight);
        bounds.Width += (int)radius;
        Bounds = bounds;
    }

    private RectangleF IconBox { get; set; }
    private RectangleF NameBox { get; set; }
    private RectangleF ValueBox { get; set; }
    private RectangleF ValueBoxRight { get; set; }

    private bool OverValueBox(PointF point)
    {
        return ValueBox.Contains(point);
    }

    public override void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e)
    {
        if (OverValueBox(point))
        {
            e.Icon = Owner.Icon_24x24;
            e.Title = "Edit";
            e.Text = "Change the value from a list of options.";
        }
        else
        {
            base.SetupTooltip(point, e);
        }
    }
    /// <summary>
    /// Stored on every mouse down so that mouse up can tell a click from a drag.
    /// </summary>
    private PointF mouseDownPos;
    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        mouseDownPos = e.CanvasLocation;

        return base.RespondToMouseDown(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Left)
        {
            // Only a left or right click whose down and up points match exactly, and which lands
            // in the value box, opens the popup. Any movement counts as a drag and goes to base
            // handling.
            if (mouseDownPos == e.CanvasLocation && OverValueBox(e.CanvasLocation))
            {
                var menu = new ContextMenuStrip();
                if (Owner.AppendEnumOptions(menu))
                {
                    // prevents flags from being closed for subsequent actions
                    if (Owner.IsFlags)
                        menu.Closing += (obj, arg) =>
                        {
                            if (arg.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                                arg.Cancel = true;
                        };

                    // The popup opens at the value box's bottom-left corner, projected from canvas
                    // to control coordinates.
                    var point = ValueBox.Location;
                    point.Y += ValueBox.Height;
                    var loc = sender.Viewport.ProjectPoint(point);
                    menu.Show(sender, new Point((int)loc.X, (int)loc.Y));
                }
                return GH_ObjectResponse.Handled;
            }
        }
        return base.RespondToMouseUp(sender, e);
    }


    /// <summary>
    /// Draws nothing until Layout has given the icon box a width. The whole capsule is drawn in the
    /// Wires channel, and every other channel falls through to base.
    /// </summary>
    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        {
            if (IconBox.Width <= 0)
            {
                return;
            }

            if (channel == GH_CanvasChannel.Wires)
            {
                RenderCapsule(canvas, graphics);
                return;
            }
        }

        base.Render(canvas, graphics, channel);
    }

    private void RenderCapsule(GH_Canvas canvas, Graphics graphics)
    {
        {
            var bounds = Bounds;
            // IsVisible takes the bounds by reference with a 10-unit margin, so a copy is passed
            // and written back.
            bool visible = canvas.Viewport.IsVisible(ref bounds, 10);
            Bounds = bounds;
            if (!visible)
            {
                return;
            }

            canvas.SetSmartTextRenderingHint();
            using (var capsule = GH_Capsule.CreateCapsule(Bounds, GH_Palette.White, 3, 0))
            {
                capsule.AddOutputGrip(OutputGrip.Y);
                RenderActiveCapsule(canvas, graphics, capsule);
            }
        }
    }

    private void RenderActiveCapsule(GH_Canvas canvas, Graphics graphics, GH_Capsule capsule)
    {
        {
            // Element 0 of the graphics matrix is the horizontal zoom scale that the background
            // and outline renderers use.
            float scale = graphics.Transform.Elements[0];

            GH_PaletteStyle palette = GH_CapsuleRenderEngine.GetImpliedStyle(capsule.Palette, Selected, Owner.Locked, true);
            capsule.RenderEngine.RenderGrips(graphics);
            capsule.RenderEngine.RenderBackground(graphics, scale, palette);
            capsule.RenderEngine.RenderOutlines(graphics, scale, palette);

            // When the medium zoom fade is 0, only grips, background and outlines are drawn.
            if (GH_Canvas.ZoomFadeMedium == 0)
            {
                return;
            }

            // Only the arrow uses this fade-alpha colour. Name and value text use the opaque
            // palette colour.
            Color col = Color.FromArgb(GH_Canvas.ZoomFadeLow, palette.Text);
            using (var brush = new SolidBrush(palette.Text))
            {
                graphics.DrawString(Owner.DisplayName.ToString(), GH_FontServer.StandardAdjusted, brush, NameBox, GH_TextRenderingConstants.NearCenter);
            }

            int right = Convert.ToInt32(NameBox.Right);
            int top = Convert.ToInt32(NameBox.Top);
            int bottom = Convert.ToInt32(NameBox.Bottom);
            // Etches a vertical divider at the name box's right edge, with strength scaled by the
            // low zoom fade.
            GH_GraphicsUtil.EtchFadingVertical(graphics, top, bottom, right, Convert.ToInt32(0.8 * GH_Canvas.ZoomFadeLow), Convert.ToInt32(0.3 * GH_Canvas.ZoomFadeLow));

            using (var brush = new SolidBrush(palette.Text))
            {
                graphics.DrawString(Owner.CurrentValueName.ToString(), GH_FontServer.StandardAdjusted, brush, ValueBox, GH_TextRenderingConstants.NearCenter);
            }

            RenderDownArrow(canvas, graphics, ValueBoxRight, col);

            // draw the logo
            RectangleF bounds = IconBox;
            // Insetting by 6 on each side shrinks the 24×24 icon box to a 12×12 logo area.
            bounds.Inflate(-6, -6);
            using (var brush = new SolidBrush(palette.Text))
            using (var path = CanvasUtils.CreateLogo(bounds))
                graphics.FillPath(brush, path);
        }
    }

    /// <summary>
    /// Builds a triangle 4 wide and 4 tall, centred in the arrow box, with its apex at the bottom.
    /// </summary>
    private static void RenderDownArrow(GH_Canvas canvas, Graphics graphics, RectangleF bounds, Color color)
    {
        int cx = Convert.ToInt32((float)bounds.X + 0.5f * bounds.Width);
        int cy = Convert.ToInt32((float)bounds.Y + 0.5f * bounds.Height);
        int num = 2;
        PointF[] points = new PointF[3]
        {
        new PointF(cx, cy + num),
        new PointF(cx + num, cy - num),
        new PointF(cx - num, cy - num)
        };
        RenderShape(canvas, graphics, points, color);
    }

    /// <summary>
    /// Computes the points' bounding box and inflates it by 1 for the gradients (the arrow's 4×4
    /// becomes 6×6). It fills the polygon with a vertical gradient and, when the medium zoom fade
    /// is above 0, draws a 3-wide highlight. The highlight's compound array paints only half that
    /// width, fading from half the zoom-fade alpha to transparent. A 1-wide outline is drawn last.
    /// </summary>
    private static void RenderShape(GH_Canvas canvas, Graphics graphics, PointF[] points, Color color)
    {
        int Zoom = GH_Canvas.ZoomFadeMedium;
        float num = points[0].X;
        float num2 = num;
        float num3 = points[0].Y;
        float num4 = num3;
        int num5 = points.Length - 1;
        for (int i = 1; i <= num5; i++)
        {
            num = Math.Min(num, points[i].X);
            num2 = Math.Max(num2, points[i].X);
            num3 = Math.Min(num3, points[i].Y);
            num4 = Math.Max(num4, points[i].Y);
        }

        RectangleF rect = RectangleF.FromLTRB(num, num3, num2, num4);
        rect.Inflate(1.0f, 1.0f);
        LinearGradientBrush linearGradientBrush = new LinearGradientBrush(rect, color, GH_GraphicsUtil.OffsetColour(color, 50), LinearGradientMode.Vertical)
        {
            WrapMode = WrapMode.TileFlipXY
        };
        graphics.FillPolygon(linearGradientBrush, points);
        linearGradientBrush.Dispose();
        if (Zoom > 0)
        {
            Color color2 = Color.FromArgb(Convert.ToInt32(0.5 * Zoom), Color.White);
            Color color3 = Color.FromArgb(0, Color.White);
            LinearGradientBrush linearGradientBrush2 = new LinearGradientBrush(rect, color2, color3, LinearGradientMode.Vertical)
            {
                WrapMode = WrapMode.TileFlipXY
            };
            Pen pen2 = new Pen(linearGradientBrush2, 3.0f);
            pen2.LineJoin = LineJoin.Round;
            pen2.CompoundArray = new float[2]
            {
            0.0f,
            0.5f
            };
            graphics.DrawPolygon(pen2, points);
            linearGradientBrush2.Dispose();
            pen2.Dispose();
        }
        using (var pen = new Pen(color, 1.0f) { LineJoin = LineJoin.Round })
            graphics.DrawPolygon(pen, points);
    }
}
