/*
 * Names trackable kinds; QRCode is explicitly 1, leaving 0 unnamed.
 */
namespace Callaro.Schema
{
    public enum TrackableType
    {
        QRCode = 1,
    }
}
