// Stands in for Grasshopper's special objects (Grasshopper.Kernel.Special): number slider, boolean toggle,
// button, value list, colour swatch and group. The input objects are floating parameters that output their
// own state; the component ids are the stand-in's own.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.GUI.Base;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base(new GH_InstanceDescription("Number Slider", "", "Numeric slider for single values", "Params", "Input")) { }

        public override Guid ComponentGuid => new Guid("ce29f38e-fba8-4552-8cb5-878da5574db0");
        public GH_SliderBase Slider { get; } = new GH_SliderBase();

        /// <summary>The name shown for a slider without a nickname: its current value.</summary>
        public string ImpliedNickName => Slider.Value.ToString("F" + Slider.DecimalPlaces, CultureInfo.InvariantCulture);

        /// <summary>Sets the value (limited and rounded by the slider) and expires the slider when it changed.</summary>
        public bool SetSliderValue(decimal value)
        {
            var old = Slider.Value;
            Slider.Value = value;
            if (old == Slider.Value) return false;
            ExpireSolution(false);
            return true;
        }

        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Number((double)Slider.Value), new GH_Path(0));

        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("Min", Slider.Minimum.ToString(CultureInfo.InvariantCulture));
            writer.SetString("Max", Slider.Maximum.ToString(CultureInfo.InvariantCulture));
            writer.SetString("Value", Slider.Value.ToString(CultureInfo.InvariantCulture));
            writer.SetInt32("Digits", Slider.DecimalPlaces);
            writer.SetInt32("Accuracy", (int)Slider.Type);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            Slider.Type = (GH_SliderAccuracy)reader.GetInt32("Accuracy");
            Slider.DecimalPlaces = reader.GetInt32("Digits");
            Slider.Minimum = decimal.Parse(reader.GetString("Min"), CultureInfo.InvariantCulture);
            Slider.Maximum = decimal.Parse(reader.GetString("Max"), CultureInfo.InvariantCulture);
            Slider.Value = decimal.Parse(reader.GetString("Value"), CultureInfo.InvariantCulture);
            return base.Read(reader);
        }
    }

    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public GH_BooleanToggle() : base(new GH_InstanceDescription("Boolean Toggle", "Toggle", "Boolean (true/false) toggle", "Params", "Input")) { }

        public override Guid ComponentGuid => new Guid("a1e2956c-87e4-49a9-8b37-07b2885c7b0a");
        public bool Value { get; set; }

        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Boolean(Value), new GH_Path(0));

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("ToggleValue", Value);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            Value = reader.GetBoolean("ToggleValue");
            return base.Read(reader);
        }
    }

    public class GH_ButtonObject : GH_Param<GH_Boolean>
    {
        public GH_ButtonObject() : base(new GH_InstanceDescription("Button", "Button", "Button object with two values", "Params", "Input")) { }

        public override Guid ComponentGuid => new Guid("0b118161-4da8-45b4-bec5-1e1a7c24f181");

        /// <summary>True while the button is held down; the button outputs this state.</summary>
        public bool ButtonDown { get; set; }

        /// <summary>
        /// Outputs ButtonDown as a single boolean at path {0}. Grasshopper's button can be given
        /// other values for its released and pressed states, which this stub neither stores nor
        /// outputs.
        /// </summary>
        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Boolean(ButtonDown), new GH_Path(0));
    }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }

        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }

        /// <summary>The value of the expression: a number when it parses as one, otherwise (unquoted) text.</summary>
        public IGH_Goo Value => double.TryParse(Expression, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? (IGH_Goo)new GH_Number(d) : new GH_String(Expression?.Trim().Trim('"'));
    }

    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base(new GH_InstanceDescription("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input")) { }

        public override Guid ComponentGuid => new Guid("ea1c0b3e-c1c8-4c1e-bf26-97d0934e06ca");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListItem FirstSelectedItem => ListItems.FirstOrDefault(i => i.Selected);

        /// <summary>Outputs the values of the selected items.</summary>
        protected override void CollectVolatileData_Custom()
        {
            // Selected items are appended in list order at path {0}, so no selection gives empty
            // data. Here each item's Value only parses a plain number and otherwise takes the
            // expression text with its outer quotes trimmed. Grasshopper evaluates the expression
            // instead, so an item "2+3" yields the text 2+3 in this stub rather than the number 5.
            foreach (var item in ListItems.Where(i => i.Selected)) m_data.Append(item.Value, new GH_Path(0));
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("ListCount", ListItems.Count);
            for (int i = 0; i < ListItems.Count; i++)
            {
                var chunk = writer.CreateChunk("ListItem", i);
                chunk.SetString("Name", ListItems[i].Name);
                chunk.SetString("Expression", ListItems[i].Expression);
                chunk.SetBoolean("Selected", ListItems[i].Selected);
            }
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            ListItems.Clear();
            for (int i = 0; i < reader.GetInt32("ListCount"); i++)
            {
                var chunk = reader.FindChunk("ListItem", i);
                ListItems.Add(new GH_ValueListItem(chunk.GetString("Name"), chunk.GetString("Expression")) { Selected = chunk.GetBoolean("Selected") });
            }
            return base.Read(reader);
        }
    }

    public class GH_ColourSwatch : GH_Param<GH_Colour>
    {
        public GH_ColourSwatch() : base(new GH_InstanceDescription("Colour Swatch", "Swatch", "Colour (palette) swatch", "Params", "Input")) { }

        public override Guid ComponentGuid => new Guid("54e3ee66-a7b0-4040-9e28-de8dbbb2039f");
        public Color SwatchColour { get; set; } = Color.White;

        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Colour(SwatchColour), new GH_Path(0));

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDrawingColor("SwatchColor", SwatchColour);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            var colour = SwatchColour;
            if (reader.TryGetDrawingColor("SwatchColor", ref colour)) SwatchColour = colour;
            return base.Read(reader);
        }
    }

    /// <summary>A named set of document objects, drawn as a box around them.</summary>
    public class GH_Group : GH_DocumentObject
    {
        private readonly List<Guid> m_ids = new List<Guid>();

        public GH_Group() : base(new GH_InstanceDescription("Group", "Group", "A group of objects", "Params", "Util")) { }

        public override Guid ComponentGuid => new Guid("6b2d523b-f83d-4fc0-941d-b26dd10f42f1");

        public void AddObject(Guid id)
        {
            if (!m_ids.Contains(id)) m_ids.Add(id);
        }

        /// <summary>The members that are still in the document.</summary>
        public List<IGH_DocumentObject> Objects()
        {
            var doc = OnPingDocument();
            return doc == null ? new List<IGH_DocumentObject>() : m_ids.Select(id => doc.FindObject(id, true)).Where(o => o != null).ToList();
        }

        public override void CreateAttributes() => m_attributes = new GroupAttributes(this);

        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("ID_Count", m_ids.Count);
            for (int i = 0; i < m_ids.Count; i++) writer.SetGuid("ID", i, m_ids[i]);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            m_ids.Clear();
            for (int i = 0; i < reader.GetInt32("ID_Count"); i++) m_ids.Add(reader.GetGuid("ID", i));
            return base.Read(reader);
        }

        private sealed class GroupAttributes : GH_Attributes<GH_Group>
        {
            public GroupAttributes(GH_Group owner) : base(owner) { }

            public override RectangleF Bounds
            {
                get
                {
                    var members = Owner.Objects().Select(o => o.Attributes.Bounds).ToList();
                    if (members.Count == 0) return new RectangleF(Pivot, new SizeF(0, 0));
                    var box = members.Aggregate(RectangleF.Union);
                    box.Inflate(10, 10);
                    return box;
                }
                set { }
            }

            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
            {
                if (channel != GH_CanvasChannel.Groups) return;
                // The fill is a fixed translucent steel blue over the inflated member box.
                // Grasshopper draws a group in its own colour, and this stub keeps no property for
                // one.
                using (var brush = new SolidBrush(Color.FromArgb(60, Color.SteelBlue)))
                    graphics.FillRectangle(brush, Bounds);
            }
        }
    }
}
