/*
 * Describes the plugin assembly to Grasshopper: its name, description, fixed Id, author and
 * contact, with no icon. The FOLD_ constants hold tab and panel names, and the get-global
 * component uses FOLD_PRIMARY and FOLD_FLOW as its category and subcategory.
 */
using Grasshopper.Kernel;
using System;
using Rhino.UI;
using Resources = Callaro.GrasshopperUtils.Properties.Resources;

namespace Callaro.GrasshopperUtils
{
    public class CallaroForGrasshopperUtilitiesInfo : GH_AssemblyInfo
    {
        public const string FOLD_PRIMARY = "Callaro";
        public const string FOLD_FLOW = "Flow";
        public const string FOLD_UTILITY = "Utilities";

        public override string Name => "Callaro For Grasshopper Utilities";

        public override System.Drawing.Bitmap Icon => null;

        public override string Description => "Utility tools for Callaro";

        /// <summary>
        /// Grasshopper identifies the assembly by this Id, so it has to stay the same from build to
        /// build.
        /// </summary>
        public override Guid Id => new Guid("88b1c179-6f15-409e-9040-5f42bb29a0da");

        public override string AuthorName => FOLD_PRIMARY;

        public override string AuthorContact => "callaro.example";
    }
}
