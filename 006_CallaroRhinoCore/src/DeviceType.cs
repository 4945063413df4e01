/*
 * Names the device platforms, with Unknown as the zero default value.
 */
namespace Callaro.RhinoCore
{
	public enum DeviceType : int
	{
		Unknown,
		HoloLens2,
		Android,
		iOS,
		Unity,
		Rhino,
		Quest
	}
}
