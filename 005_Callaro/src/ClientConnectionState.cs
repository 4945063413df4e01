/*
 * Lists six client connection states, including failed and disconnected.
 */
namespace Callaro
{
    public enum ClientConnectionState
    {
        Closed,
        Failed,
        Disconnected,
        New,
        Connecting,
        Connected,
    }
}
