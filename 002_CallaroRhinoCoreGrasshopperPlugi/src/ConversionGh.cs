/*
 * Extension methods that turn the four supported Grasshopper input objects into Callaro schema
 * controls. Each one uses the NickName as the Name, or null when the NickName is empty. The slider
 * is the exception and falls back to its implied nickname. Sort takes the pivot's Y truncated to
 * an int, so controls sort in their vertical order on the canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Callaro.Schema;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    internal static class ConversionGh
    {
        private static readonly Microsoft.Extensions.Logging.ILogger Log = LogFactory.CreateLogger("ConversionGh");

        public static Button ToCallaro(this GH_ButtonObject button)
        {
            return new Button
            {
                Name = string.IsNullOrEmpty(button.NickName) ? null : button.NickName,
                Sort = (int)button.Attributes.Pivot.Y,
            };
        }

        /// <summary>
        /// Step is 1 for integer sliders, or else 10 to the minus DecimalPlaces; for example, 3
        /// decimal places give 0.001.
        /// </summary>
        public static Slider ToCallaro(this GH_NumberSlider slider)
        {
            return new Slider
            {
                Name = string.IsNullOrEmpty(slider.NickName) ? slider.ImpliedNickName : slider.NickName,
                Sort = (int)slider.Attributes.Pivot.Y,
                Max = (float)slider.Slider.Maximum,
                Min = (float)slider.Slider.Minimum,
                Value = (float)slider.Slider.Value,
                Step = slider.Slider.Type == GH_SliderAccuracy.Integer ? 1 : (float)(1.0 / Math.Pow(10, slider.Slider.DecimalPlaces)),
            };
        }

        public static Toggle ToCallaro(this GH_BooleanToggle toggle)
        {
            return new Toggle
            {
                Name = string.IsNullOrEmpty(toggle.NickName) ? null : toggle.NickName,
                Sort = (int)toggle.Attributes.Pivot.Y,
                State = toggle.Value,
            };
        }

        /// <summary>
        /// An empty list yields null rather than a Select. Otherwise Index is the position of the
        /// first selected item, or 0 when nothing is selected.
        /// </summary>
        public static Select ToCallaro(this GH_ValueList valueList)
        {
            List<GH_ValueListItem> items = valueList.ListItems;
            if (items.Count <= 0) { return null; }
            var first = valueList.FirstSelectedItem ?? items[0];
            
            return new Select
            {
                Name = string.IsNullOrEmpty(valueList.NickName) ? null : valueList.NickName,
                Sort = (int)valueList.Attributes.Pivot.Y,
                Values = valueList.ListItems.Select(x => x.Name).ToArray(),
                Index = items.IndexOf(first),
            };
        }
    }
}
