using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Xunit;
using static Callaro.RhinoCore.GrasshopperPlugin.Tests.Studio;

namespace Callaro.RhinoCore.GrasshopperPlugin.Tests
{
    /// <summary>One test a job of the Grasshopper plug-in, through its own code on the stand-in's documents.</summary>
    [Collection("studio")]
    public class JobTests
    {
        readonly Studio studio;

        public JobTests(Studio studio) { this.studio = studio; }

        /// <summary>The canvas as the editor paints it.</summary>
        internal static Bitmap Paint(Studio studio)
        {
            var canvas = studio.Editor.Canvas;
            return studio.Ui(() =>
            {
                var bitmap = new Bitmap(canvas.Width, canvas.Height);
                using (var g = Graphics.FromImage(bitmap))
                    typeof(Control).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(canvas, new object[] { new PaintEventArgs(g, new Rectangle(Point.Empty, bitmap.Size)) });
                return bitmap;
            });
        }

        internal static int Count(Bitmap bitmap, Rectangle area, Func<Color, bool> match)
        {
            var n = 0;
            for (var x = area.Left; x < area.Right; x++)
                for (var y = area.Top; y < area.Bottom; y++)
                    if (match(bitmap.GetPixel(x, y))) n++;
            return n;
        }

        [Fact]
        public void MenuItemsToggleRedrawFpsAndLiveTracingAndDrawOnTheCanvas()
        {
            var doc = studio.Show();
            var slider = studio.Add(doc, new Grasshopper.Kernel.Special.GH_NumberSlider());
            var items = studio.Ui(() => studio.Editor.MainMenuStrip.Items.Cast<ToolStripMenuItem>().Single(i => i.Name == "Callaro")
                .DropDownItems.Cast<ToolStripMenuItem>().ToDictionary(i => i.Text));
            Assert.Equal(new[] { "Live Tracing", "Redraw Viewports (Beta)", "Show FPS", "Sync XR Parameters" }, items.Keys.OrderBy(k => k));
            var whole = new Rectangle(0, 0, studio.Editor.Canvas.Width, studio.Editor.Canvas.Height);
            var corner = new Rectangle(0, 0, 40, 30);
            var box = Rectangle.Round(slider.Attributes.Bounds);
            box.Inflate(6, 6);
            Func<Color, bool> red = c => c.R > c.G + 40, black = c => c.R < 60 && c.G < 60 && c.B < 60, yellowOrLime = c => c.G > 200 && c.B < 120;
            var before = Paint(studio);

            studio.Ui(() => { items["Redraw Viewports (Beta)"].PerformClick(); items["Show FPS"].PerformClick(); items["Live Tracing"].PerformClick(); });
            studio.Ui(() => slider.ExpireSolution(true));
            var after = Paint(studio);
            Assert.False(studio.Rhino.Views.RedrawEnabled);
            Assert.Equal(0, Count(before, whole, red));
            Assert.True(Count(after, whole, red) > 1000);
            Assert.True(Count(after, corner, black) > Count(before, corner, black) + 20);
            Assert.True(Count(after, box, yellowOrLime) > Count(before, box, yellowOrLime) + 100);

            studio.Ui(() => { items["Redraw Viewports (Beta)"].PerformClick(); items["Show FPS"].PerformClick(); items["Live Tracing"].PerformClick(); });
            Assert.True(studio.Rhino.Views.RedrawEnabled);
            Assert.Equal(0, Count(Paint(studio), whole, red));
        }
    }
}
