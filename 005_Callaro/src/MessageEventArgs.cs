/*
 * Event data that pairs a message with the client and channel it concerns.
 */
using Callaro.Schema;

namespace Callaro
{
    public class MessageEventArgs : ChannelEventArgs
    {
        public readonly IMessage Message;

        public MessageEventArgs(Client client, Channel channel, IMessage message) : base(client, channel)
        {
            Message = message;
        }
    }
}
