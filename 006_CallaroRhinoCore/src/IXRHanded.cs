/*
 * Exposes a handedness value plus separate flags for left and right.
 */
namespace Callaro.RhinoCore
{
	public interface IXRHanded
	{
		public Handedness Handedness { get; }
		public bool IsLeftHanded { get; }
		public bool IsRightHanded { get; }
	}
}
