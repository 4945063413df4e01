/*
 * Lists the interactor kinds, stored as int values 0 through 7.
 */
namespace Callaro.RhinoCore
{
	public enum InteractorType : int
	{
		Generic,
		HandRay,
		Grab,
		Poke,
		Gaze,
		TouchRay,
		EyeGaze,
		ControllerRay,
	}
}
