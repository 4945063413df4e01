/*
 * Declares one delegate type in the Callaro.GrasshopperUtils namespace, for callbacks that take no
 * arguments and return nothing.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Collections;

using GH_IO;
using GH_IO.Serialization;
using Grasshopper.Kernel.Expressions;

using System.Windows.Forms;
using System.Windows.Forms.Layout;
using Grasshopper.Kernel.Special;

namespace Callaro.GrasshopperUtils
{
    /// <summary>
    /// Any parameterless void method fits, and combined instances call each target in order.
    /// </summary>
    public delegate void OnVariableChanged();
}
