/*
 * Lets a type convert itself to a Grasshopper goo of type TGoo.
 */
namespace Callaro.RhinoCore
{
	using Grasshopper.Kernel.Types;

	public interface IXRGooable<TGoo> where TGoo : IGH_Goo
	{
		TGoo ToGoo();
	}
}
