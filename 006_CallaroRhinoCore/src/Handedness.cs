/*
 * Names which hand applies; Unset is zero, so it is the default.
 */
namespace Callaro.RhinoCore
{
	public enum Handedness : int
	{
		Unset,
		Left,
		Right
	}
}
