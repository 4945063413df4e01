/*
 * Distinguishes a generic hand from an articulated one, as int values.
 */
namespace Callaro.RhinoCore
{
	public enum HandType : int
	{
		Generic,
		ArticulatedHand,
	}
}
