// Stands in for Grasshopper's slider model (Grasshopper.GUI.Base): range, accuracy and a value kept within both.
using System;

namespace Grasshopper.GUI.Base
{
    public enum GH_SliderAccuracy { Float, Integer, Even, Odd }

    public class GH_SliderBase
    {
        private decimal m_value = 0.25m;

        public decimal Minimum { get; set; } = 0m;
        public decimal Maximum { get; set; } = 1m;
        public int DecimalPlaces { get; set; } = 3;
        public GH_SliderAccuracy Type { get; set; } = GH_SliderAccuracy.Float;

        /// <summary>Kept within Minimum..Maximum and rounded to the accuracy (decimal places, integers, even or odd integers).</summary>
        public decimal Value
        {
            get => m_value;
            set
            {
                var v = Math.Max(Minimum, Math.Min(Maximum, value));
                switch (Type)
                {
                    case GH_SliderAccuracy.Float: v = Math.Round(v, DecimalPlaces); break;
                    case GH_SliderAccuracy.Integer: v = Math.Round(v); break;
                    case GH_SliderAccuracy.Even: v = 2 * Math.Round(v / 2); break;
                    case GH_SliderAccuracy.Odd: v = 2 * Math.Round((v - 1) / 2) + 1; break;
                }
                m_value = v;
            }
        }
    }
}
