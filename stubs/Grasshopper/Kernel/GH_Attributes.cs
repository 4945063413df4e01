// Stands in for Grasshopper's object attributes (Grasshopper.Kernel): IGH_Attributes and GH_Attributes<T>, the
// canvas side of a document object (position, bounds, grips, selection, layout, drawing, mouse and keys).
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// This interface has no RespondToMouseDoubleClick, unlike Grasshopper's IGH_Attributes. A
    /// double-click on an object here reaches no attribute handler.
    /// </summary>
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; set; }
        IGH_Attributes GetTopLevel { get; }
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        bool Selected { get; set; }
        bool HasInputGrip { get; }
        bool HasOutputGrip { get; }
        PointF InputGrip { get; }
        PointF OutputGrip { get; }
        void PerformLayout();
        void ExpireLayout();
        void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
        bool IsPickRegion(PointF point);
        bool IsMenuRegion(PointF point);
        bool IsTooltipRegion(PointF point);
        void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToKeyDown(GH_Canvas sender, KeyEventArgs e);
        GH_ObjectResponse RespondToKeyUp(GH_Canvas sender, KeyEventArgs e);
    }

    public abstract class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        private bool m_layoutExpired = true;
        private PointF m_pivot;

        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public IGH_Attributes Parent { get; set; }
        public IGH_Attributes GetTopLevel => Parent == null ? this : Parent.GetTopLevel;
        public virtual RectangleF Bounds { get; set; }
        /// <summary>The anchor of the object on the canvas; moving it expires the layout.</summary>
        public virtual PointF Pivot
        {
            get => m_pivot;
            set
            {
                m_pivot = value;
                m_layoutExpired = true;
            }
        }
        public virtual bool Selected { get; set; }
        public virtual bool HasInputGrip => true;
        public virtual bool HasOutputGrip => true;
        public virtual bool AllowMessageBalloon => true;
        public virtual PointF InputGrip => new PointF(Bounds.Left, Bounds.Top + Bounds.Height / 2);
        public virtual PointF OutputGrip => new PointF(Bounds.Right, Bounds.Top + Bounds.Height / 2);

        public void PerformLayout()
        {
            Layout();
            m_layoutExpired = false;
        }

        /// <summary>Marks the layout as out of date; it is redone before the next drawing.</summary>
        public void ExpireLayout() => m_layoutExpired = true;

        /// <summary>Places the object: by default a box sized to its nickname at the pivot.</summary>
        protected virtual void Layout() => Bounds = new RectangleF(Pivot, new SizeF(GH_FontServer.StringWidth(Owner.NickName, GH_FontServer.Standard) + 20, 20));

        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel)
        {
            if (m_layoutExpired) PerformLayout();
            Render(canvas, canvas.Graphics, channel);
        }

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }

        public virtual bool IsPickRegion(PointF point) => Bounds.Contains(point);
        public virtual bool IsPickRegion(RectangleF box, GH_PickBox method) => method == GH_PickBox.Window ? box.Contains(Bounds) : box.IntersectsWith(Bounds);
        public virtual bool IsMenuRegion(PointF point) => Bounds.Contains(point);
        public virtual bool IsTooltipRegion(PointF point) => Bounds.Contains(point);

        public virtual void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e)
        {
            e.Title = Owner.Name;
            e.Text = Owner.Description;
            e.Icon = (Owner as GH_DocumentObject)?.Icon_24x24;
        }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToKeyDown(GH_Canvas sender, KeyEventArgs e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToKeyUp(GH_Canvas sender, KeyEventArgs e) => GH_ObjectResponse.Ignore;

        /// <summary>Draws the wires coming into a parameter.</summary>
        internal static void RenderIncomingWires(Graphics graphics, IGH_Param param, PointF inputGrip)
        {
            using (var pen = new Pen(Color.FromArgb(150, Color.Black), 2))
                foreach (var source in param.Sources)
                    using (var path = GH_Painter.ConnectionPath(inputGrip, source.Attributes.OutputGrip, GH_WireDirection.left, GH_WireDirection.right))
                        graphics.DrawPath(pen, path);
        }
    }
}
