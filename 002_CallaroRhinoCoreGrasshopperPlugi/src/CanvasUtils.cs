/*
 * Builds a two-part logo outline that scales to any rectangle, since every coordinate is a
 * fraction of the box's width or height.
 */
using Grasshopper.GUI.Canvas;
using Rhino;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public static class CanvasUtils
    {
        public static GraphicsPath CreateLogo(RectangleF box)
        {
            var path = new GraphicsPath();
            path.StartFigure();
            path.AddLine(box.X + box.Width * 0.5f, box.Y + box.Height * 0.25f, box.X + box.Width * 0.5f, box.Y);
            // GDI+ angles run clockwise because y points down, so 270 is the ellipse's top; for a
            // 24×24 box this arc's ellipse spans x 6–24, y 0–18.
            path.AddArc(box.X + box.Width * 0.25f, box.Y, box.Width * 0.75f, box.Height * 0.75f, 270, 180);
            path.AddLine(box.X + box.Width * 0.5f, box.Y + box.Height * 0.75f, box.X + box.Width * 0.5f, box.Y + box.Height * 0.5f);
            path.AddArc(box.X + box.Width * 0.5f, box.Y + box.Height * 0.25f, box.Width * 0.25f, box.Height * 0.25f, 90, -180);
            path.CloseFigure();

            // This figure is the first one turned half a turn about the box centre, traced in
            // reverse.
            path.StartFigure();
            path.AddLine(box.X + box.Width * 0.5f, box.Y + box.Height * 0.5f, box.X + box.Width * 0.5f, box.Y + box.Height * 0.25f);
            path.AddArc(box.X, box.Y + box.Height * 0.25f, box.Width * 0.75f, box.Height * 0.75f, -90, -180);
            path.AddLine(box.X + box.Width * 0.5f, box.Y + box.Height, box.X + box.Width * 0.5f, box.Y + box.Height * 0.75f);
            path.AddArc(box.X + box.Width * 0.25f, box.Y + box.Height * 0.5f, box.Width * 0.25f, box.Height * 0.25f, 90, 180);
            path.CloseFigure();

            return path;
        }
    }


}
