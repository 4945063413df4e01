// Stands in for Grasshopper's standard attributes (Grasshopper.Kernel.Attributes): components (a box with the
// input parameters on the left and the outputs on the right), parameters inside a component, and free
// floating parameters.
using System;
using System.Drawing;
using System.Linq;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        /// <summary>
        /// Parameter columns have a fixed width of 40 here, whatever the nicknames. Grasshopper
        /// sizes each side from the widest parameter nickname.
        /// </summary>
        private const float ParamWidth = 40, ParamHeight = 20;

        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }

        public override bool HasInputGrip => false;
        public override bool HasOutputGrip => false;

        protected override void Layout()
        {
            var inputs = Owner.Params.Input;
            var outputs = Owner.Params.Output;
            // The body is as wide as the nickname, which is drawn across it. Grasshopper draws a
            // component's nickname turned on its side (or an icon) in a narrow middle strip.
            var body = Math.Max(30, GH_FontServer.StringWidth(Owner.NickName, GH_FontServer.Standard) + 10);
            var height = ParamHeight * Math.Max(1, Math.Max(inputs.Count, outputs.Count));
            Bounds = new RectangleF(Pivot.X, Pivot.Y, 2 * ParamWidth + body, height);
            for (int i = 0; i < inputs.Count; i++)
                Place(inputs[i], new RectangleF(Bounds.Left, Bounds.Top + i * height / inputs.Count, ParamWidth, height / inputs.Count));
            for (int i = 0; i < outputs.Count; i++)
                Place(outputs[i], new RectangleF(Bounds.Right - ParamWidth, Bounds.Top + i * height / outputs.Count, ParamWidth, height / outputs.Count));
        }

        private void Place(IGH_Param param, RectangleF box)
        {
            var att = param.Attributes;
            if (att.Parent == null) att.Parent = this;
            att.Pivot = box.Location;
            att.Bounds = box;
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Wires)
                foreach (var p in Owner.Params.Input) RenderIncomingWires(graphics, p, p.Attributes.InputGrip);
            else if (channel == GH_CanvasChannel.Objects)
                RenderComponentCapsule(canvas, graphics, true, true, true, true, true, true);
        }

        /// <summary>Draws the component box with its name, parameter names, grips and message.</summary>
        protected void RenderComponentCapsule(GH_Canvas canvas, Graphics graphics, bool drawComponentBaseBox, bool drawComponentNameBox,
            bool drawJaggedEdges, bool drawParameterGrips, bool drawParameterNames, bool drawZuiElements)
        {
            // drawJaggedEdges is ignored in this stub, so capsules never get jagged sides.
            // Grasshopper uses the flag to draw jagged capsule edges.
            var level = Owner.RuntimeMessageLevel;
            var palette = level == GH_RuntimeMessageLevel.Error ? GH_Palette.Error : level == GH_RuntimeMessageLevel.Warning ? GH_Palette.Warning : GH_Palette.Normal;
            using (var capsule = GH_Capsule.CreateCapsule(Bounds, palette))
            {
                if (drawParameterGrips)
                {
                    foreach (var p in Owner.Params.Input) capsule.AddInputGrip(p.Attributes.InputGrip.Y);
                    foreach (var p in Owner.Params.Output) capsule.AddOutputGrip(p.Attributes.OutputGrip.Y);
                }
                if (drawComponentBaseBox) capsule.Render(graphics, Selected, Owner.Locked, (Owner as IGH_PreviewObject)?.Hidden ?? false);
            }
            var style = GH_CapsuleRenderEngine.GetImpliedStyle(palette, this);
            using (var brush = new SolidBrush(style.Text))
            {
                if (drawComponentNameBox)
                {
                    var body = RectangleF.FromLTRB(Bounds.Left + ParamWidth, Bounds.Top, Bounds.Right - ParamWidth, Bounds.Bottom);
                    graphics.DrawString(Owner.NickName, GH_FontServer.Standard, brush, body, GH_TextRenderingConstants.CenterCenter);
                }
                if (drawParameterNames)
                    foreach (var p in Owner.Params.Input.Concat(Owner.Params.Output))
                        graphics.DrawString(p.NickName, GH_FontServer.StandardAdjusted, brush, p.Attributes.Bounds, GH_TextRenderingConstants.CenterCenter);
                if (drawZuiElements && Owner is GH_Component c && !string.IsNullOrEmpty(c.Message))
                    graphics.DrawString(c.Message, GH_FontServer.StandardAdjusted, Brushes.Black,
                        new RectangleF(Bounds.Left, Bounds.Bottom, Bounds.Width, 16), GH_TextRenderingConstants.CenterCenter);
            }
        }
    }

    /// <summary>Attributes of a parameter that belongs to a component.</summary>
    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_LinkedParamAttributes(IGH_Param param, IGH_Attributes parent) : base(param) { Parent = parent; }

        public override bool HasInputGrip => Owner.Kind == GH_ParamKind.input;
        public override bool HasOutputGrip => Owner.Kind == GH_ParamKind.output;

        /// <summary>The component places and draws its parameters, so a linked parameter keeps the bounds it was given.</summary>
        protected override void Layout() { }
    }

    /// <summary>Attributes of a parameter placed on its own: a capsule with the nickname and first value.</summary>
    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param param) : base(param) { }

        private string Label
        {
            get
            {
                var first = Owner.VolatileData.AllData(true).FirstOrDefault();
                var name = string.IsNullOrEmpty(Owner.NickName) ? Owner.Name : Owner.NickName;
                return first == null ? name : $"{name}: {first}";
            }
        }

        protected override void Layout() => Bounds = new RectangleF(Pivot, new SizeF(GH_FontServer.StringWidth(Label, GH_FontServer.Standard) + 24, 20));

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Wires) RenderIncomingWires(graphics, Owner, InputGrip);
            if (channel != GH_CanvasChannel.Objects) return;
            using (var capsule = GH_Capsule.CreateCapsule(Bounds, GH_Palette.Normal))
            {
                capsule.AddInputGrip(InputGrip.Y);
                capsule.AddOutputGrip(OutputGrip.Y);
                capsule.Render(graphics, Selected, Owner.Locked, false);
            }
            using (var brush = new SolidBrush(GH_CapsuleRenderEngine.GetImpliedStyle(GH_Palette.Normal, this).Text))
                graphics.DrawString(Label, GH_FontServer.Standard, brush, Bounds, GH_TextRenderingConstants.CenterCenter);
        }
    }
}
