/*
 * Lists trackable kinds; QRCode starts at 1, so zero matches no member.
 */
namespace Callaro.RhinoCore
{
	public enum TrackableType : int
	{
		QRCode = 1,
	}
}
