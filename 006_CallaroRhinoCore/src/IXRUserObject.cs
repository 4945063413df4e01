/*
 * Marks an object that reports the XRUser it belongs to through Owner.
 */
namespace Callaro.RhinoCore
{
	public interface IXRUserObject
	{
		XRUser Owner { get; }
	}
}
