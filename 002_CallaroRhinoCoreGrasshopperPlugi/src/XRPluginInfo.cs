using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Gets additional information about the gh library. Please refer to the Grasshopper developer help file for 
    /// more information.
    /// </summary>
    public class XRPluginInfo : GH_AssemblyInfo
    {
        /// <summary>
        /// Folder name constants for component tabs and groups; FOLD_GET and FOLD_DECONSTRUCT share
        /// a value, so both land in one folder.
        /// </summary>
        public const string FOLD_PRIMARY = "Callaro"; // used by the main component folder, i.e 'Add Grid'
        public const string FOLD_SYNC = "Sync"; // used by the sync component folder, i.e 'Send to Callaro'
        public const string FOLD_PARAMS = "Types"; // used by the type/params component folder, i.e 'Grid'
        public const string FOLD_GET = "Get"; // used by the getters folders, i.e. 'Get Xyz'
        public const string FOLD_DECONSTRUCT = "Get"; // used by the deconstructors folder, i.e 'Get Xyz'

        public override string Name => "Callaro for Grasshopper";

        //Return a 24x24 pixel bitmap to represent this GHA library.
        public override Bitmap Icon => null;

        //Return a short string describing the purpose of this GHA library.
        public override string Description => "Mixed reality tools for Rhino and Grasshopper";

        /// <summary>
        /// Identifies this library to Grasshopper and must not change between releases.
        /// </summary>
        public override Guid Id => new Guid("c925daeb-3d0f-4495-9978-d1642854e32b");

        //Return a string identifying you or your company.
        public override string AuthorName => FOLD_PRIMARY;

        //Return a string representing your preferred contact details.
        public override string AuthorContact => "support@vendor.example";
    }
}
