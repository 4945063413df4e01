/*
 * Lists a channel's four lifecycle states, from connecting to closed.
 */
namespace Callaro
{
    public enum ChannelState
    {
        Connecting,
        Open,
        Closing,
        Closed,
    }
}
