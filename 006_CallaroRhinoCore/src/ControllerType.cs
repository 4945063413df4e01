/*
 * Lists the controller kinds, stored as int values 0 through 3.
 */
namespace Callaro.RhinoCore
{
	public enum ControllerType : int
	{
		Generic,
		Handheld,
		Hand,
		Gaze,
	}
}
