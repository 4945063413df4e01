// Stands in for Grasshopper's editor GUI (Grasshopper.GUI): the editor window with its main menu and canvas,
// canvas mouse events, tooltips, and drawing helpers (etched lines, colour offsets, text formats, Bezier points).
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Rhino;

namespace Grasshopper.GUI
{
    /// <summary>
    /// The editor window: a main menu strip above the canvas. Creating it makes its canvas the active one. Its window
    /// messages (invoked calls, painting) are handled whenever Rhino's UI thread pumps, as they would be by Rhino's
    /// message loop.
    /// </summary>
    public class GH_DocumentEditor : Form
    {
        private readonly Thread m_thread = Thread.CurrentThread;
        private readonly System.Threading.Timer m_pump;
        private int m_pumpQueued;

        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            ClientSize = new Size(1000, 700);
            var canvas = new GH_Canvas { Dock = DockStyle.Fill };
            MainMenuStrip = new MenuStrip();
            Controls.Add(canvas);
            Controls.Add(MainMenuStrip);
            CreateHandle();
            Instances.DocumentEditor = this;
            Instances.ActiveCanvas = canvas;
            Instances.OnCanvasCreated(canvas);
            m_pump = new System.Threading.Timer(_ =>
            {
                if (Interlocked.Exchange(ref m_pumpQueued, 1) == 0) RhinoApp.InvokeOnUiThread(new Action(PumpMessages));
            }, null, 20, 20);
        }

        private void PumpMessages()
        {
            m_pumpQueued = 0;
            if (Thread.CurrentThread == m_thread && !IsDisposed) Application.DoEvents();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) m_pump.Dispose();
            base.Dispose(disposing);
        }
    }

    public class GH_CanvasMouseEvent
    {
        internal GH_CanvasMouseEvent(GH_Viewport viewport, MouseEventArgs e)
        {
            ControlLocation = e.Location;
            CanvasLocation = viewport.UnprojectPoint(e.Location);
            Button = e.Button;
        }

        public Point ControlLocation { get; }
        public PointF CanvasLocation { get; }
        public MouseButtons Button { get; }
    }

    public class GH_TooltipDisplayEventArgs : EventArgs
    {
        public Image Icon { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
    }

    public static class GH_TextRenderingConstants
    {
        public static StringFormat NearCenter { get; } = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
        public static StringFormat CenterCenter { get; } = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
    }

    public static class GH_GraphicsUtil
    {
        /// <summary>A dark and a light vertical line at x whose alpha fades from the middle (alphaCenter) to the ends (alphaEnds).</summary>
        public static void EtchFadingVertical(Graphics graphics, int top, int bottom, int x, int alphaCenter, int alphaEnds)
        {
            if (bottom <= top) return;
            var middle = (top + bottom) / 2;
            for (int half = 0; half < 2; half++)
            {
                var a = new Point(x, half == 0 ? top : bottom);
                var b = new Point(x, middle);
                using (var dark = new System.Drawing.Drawing2D.LinearGradientBrush(a, b, Color.FromArgb(alphaEnds, Color.Black), Color.FromArgb(alphaCenter, Color.Black)))
                using (var light = new System.Drawing.Drawing2D.LinearGradientBrush(a, b, Color.FromArgb(alphaEnds, Color.White), Color.FromArgb(alphaCenter, Color.White)))
                {
                    graphics.DrawLine(new Pen(dark), a, b);
                    graphics.DrawLine(new Pen(light), new Point(a.X + 1, a.Y), new Point(b.X + 1, b.Y));
                }
            }
        }

        /// <summary>The colour with shift added to each channel (limited to 0..255), alpha kept.</summary>
        public static Color OffsetColour(Color colour, int shift)
        {
            int C(int v) => Math.Max(0, Math.Min(255, v + shift));
            return Color.FromArgb(colour.A, C(colour.R), C(colour.G), C(colour.B));
        }

        public static PointF BoxClosestPoint(PointF point, RectangleF box)
            => new PointF(Math.Max(box.Left, Math.Min(box.Right, point.X)), Math.Max(box.Top, Math.Min(box.Bottom, point.Y)));
    }

    public static class GH_BezierSolver
    {
        /// <summary>The point at t (0..1) of the cubic Bezier a, b, c, d.</summary>
        public static PointF PointAt(ref PointF a, ref PointF b, ref PointF c, ref PointF d, float t)
        {
            var u = 1 - t;
            float W(float p0, float p1, float p2, float p3) => u * u * u * p0 + 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t * p3;
            return new PointF(W(a.X, b.X, c.X, d.X), W(a.Y, b.Y, c.Y, d.Y));
        }
    }
}
