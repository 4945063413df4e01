/*
 * Event data for channel events: ChannelEventArgs adds a Channel to the client that
 * ClientEventArgs carries.
 */
using Callaro.Schema;

namespace Callaro
{
    public class ChannelEventArgs : ClientEventArgs
    {
        public readonly Channel Channel;

        public ChannelEventArgs(Client client, Channel channel) : base(client)
        {
            Channel = channel;
        }
    }

    /// <summary>
    /// Adds an error message to the client and channel of a channel event.
    /// </summary>
    public class ChannelErrorEventArgs : ChannelEventArgs
    {
        public readonly string Message;

        public ChannelErrorEventArgs(Client client, Channel channel, string message) : base(client, channel)
        {
            Message = message;
        }
    }
}
