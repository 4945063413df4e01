using Callaro.Networking;
using Callaro.Schema;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using System;
using System.Collections.Generic;

namespace Callaro
{

    /// <summary>
    /// Used to send and received message across a <see cref="SIPSorcery.Net.RTCDataChannel"/> .
    /// </summary>
    public class Channel : IDisposable
    {
        /// <summary>
        /// Raised when a message arrives.
        /// </summary>
        public event EventHandler<MessageEventArgs> MessageReceived;

        /// <summary>
        /// Raised when a channel closes.
        /// </summary>
        public event EventHandler<ChannelEventArgs> Closed;

        /// <summary>
        /// Raised when a channel opens.
        /// </summary>
        public event EventHandler<ChannelEventArgs> Opened;

        /// <summary>
        /// Raised when a channel experiences an error.
        /// </summary>
        public event EventHandler<ChannelErrorEventArgs> Error;

        /// <summary>
        /// Prepared <see cref="DataChannelInit"/> used when opening new data channels to peers.
        /// </summary>
        internal static Dictionary<ChannelLabel, DataChannelInit> ChannelParameters = new Dictionary<ChannelLabel, DataChannelInit>()
        {
            { ChannelLabel.control, new DataChannelInit(ChannelLabel.control.ToString(), ordered: true, negotiated: true, id: 0) },
            { ChannelLabel.document, new DataChannelInit(ChannelLabel.document.ToString(), ordered: true, negotiated: true, id: 1) },
            { ChannelLabel.user, new DataChannelInit(ChannelLabel.user.ToString(), ordered: true, negotiated: true, id: 2) }
        };

        /// <summary>
        /// Game/app instance logger
        /// </summary>
        private static readonly ILogger Log = LogFactory.CreateLogger<Channel>();

        public readonly Client Client;
        /// <summary>
        /// A label for this channel.
        /// </summary>
        public readonly ChannelLabel Label;

        /// <summary>
        /// Underlying data channel used for transmitting messages.
        /// </summary>
        private readonly RTCDataChannel channel;

        /// <summary>
        /// Used for fragmenting and recombining data. Shared by all Channels for the parent Client, to
        /// allow a shared buffer for better performance.
        /// </summary>
        private readonly Packager packager;

        /// <summary>
        /// The state of the channel.
        /// </summary>
        public ChannelState State => (ChannelState)channel.readyState;

        /// <summary>
        /// Last reported error message for the underlying <see cref="channel"/>, if any.
        /// <para>Use this field to check for SCTP error messages. It won't contain the error string if
        /// the protocol failed to negotiate.</para>
        /// </summary>
        public string ErrorMessage => channel.Error;

        /// <summary>
        /// Total size in bytes of the data scheduled for sending.
        /// </summary>
        public ulong BufferedAmount => channel.bufferedAmount;

        private readonly object _lock = new object();

        /// <summary>
        /// Wrap a SIPSorcery.Net.RTCDataChannel for sending messages.
        /// </summary>
        /// <param name="client">The connected peer this channel applies to.</param>
        /// <param name="innerChannel">The internal SIPSorcery.Net.RTCDataChannel.</param>
        internal Channel(Client client, RTCDataChannel innerChannel)
        {
            // Only labels that parse to ChannelLabel are accepted; Client filters labels first, so
            // this throw guards direct construction.
            if (!System.Enum.TryParse<ChannelLabel>(innerChannel.label, out this.Label))
            {
                throw new ArgumentException("Data channel label not recognised: " + innerChannel.label);
            }

            this.Client = client;
            this.channel = innerChannel;
            // Each Channel creates its own Packager, so fragments are reassembled per channel and
            // never mixed across labels.
            this.packager = new Packager();

            packager.MessageReady += OnMessageReady;

            channel.onclose += OnClosed;
            channel.onopen += OnOpened;
            channel.onerror += OnError;
            channel.onmessage += OnMessage;

            Log.LogTrace("Channel created");
        }

        private void OnError(string obj)
        {
            Log.LogError($"Channel error on {Label}: {obj}");

            try
            {
                Error?.Invoke(this, new ChannelErrorEventArgs(Client, this, obj));
            }
            catch (Exception ex)
            {
                Log.LogError("An exception occurred while running the Error event on a Channel");
                Log.LogDebug(ex.ToString());
            }
        }

        /// <summary>
        /// Handlers are detached before close, so the manual OnClosed call below raises Closed once
        /// instead of also through the channel's onclose.
        /// </summary>
        public void Dispose()
        {
            channel.onmessage -= OnMessage;
            channel.onclose -= OnClosed;
            channel.onopen -= OnOpened;
            channel.onerror -= OnError;

            packager.MessageReady -= OnMessageReady;

            // Closed is raised here only when the channel was still open; an already closed
            // channel raises nothing on dispose.
            if (channel.readyState == RTCDataChannelState.open)
            {
                channel.close();
                OnClosed();
            }
            Log.LogTrace("Channel disposed");
        }

        /// <summary>
        /// Called when <see cref="packager"/> builds a message.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="msg"></param>
        private void OnMessageReady(object sender, IMessage msg)
        {
            MessageReceived?.Invoke(this, new MessageEventArgs(Client, this, msg));
        }

        /// <summary>
        /// Called when <see cref="RTCDataChannel"/> receives a message.
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="protocol"></param>
        /// <param name="data"></param>
        private void OnMessage(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data)
        {
            // Exceptions from reassembly and from MessageReceived handlers are logged here so they
            // do not propagate into the data channel's receive callback.
            try
            {
                // Only binary payloads are passed to the packager; string messages are dropped.
                if (protocol != DataChannelPayloadProtocols.WebRTC_Binary)
                {
                    Log.LogError("Received a non-binary message.");
                    return;
                }

                packager.Assemble(data);
            }
            catch (Exception ex)
            {
                Log.LogError("Exception while calling OnMessage: {ex}", ex);
            }
        }

        private void OnClosed()
        {
            Log.LogDebug("Channel " + channel.label + " closed");

            try
            {
                Closed?.Invoke(this, new ChannelEventArgs(Client, this));
            }
            catch (Exception ex)
            {
                Log.LogError("An exception occurred while running the Closed event on a Channel");
                Log.LogDebug(ex.ToString());
            }
        }

        private void OnOpened()
        {
            Log.LogDebug("Channel " + channel.label + " opened");

            try
            {
                Opened?.Invoke(this, new ChannelEventArgs(Client, this));
            }
            catch (Exception ex)
            {
                Log.LogError("An exception occurred while running the Opened event on a Channel");
                Log.LogDebug(ex.ToString());
            }
        }

        /// <summary>
        /// Fragments of one message must arrive in order and complete for reassembly, so splitting
        /// is only reported on limited-retransmit, time-limited or unordered channels.
        /// </summary>
        private void Send(params byte[][] message)
        {
            if (message.Length > 1)
            {
                if (channel.maxRetransmits.HasValue || channel.maxPacketLifeTime.HasValue || !channel.ordered)
                    Log.LogError($"Attempting to send a fragmented package across an unreliable or unordered channel \"{Label}\"");
            }

            // The lock keeps fragments of concurrent sends from interleaving on the wire, which
            // would corrupt reassembly at the receiver.
            lock (_lock)
            {
                foreach (var chunk in message)
                {
                    channel.send(chunk);
                }
            }
        }

        public void Send(IMessage message)
        {
            Send(Packager.Fragment(message, gzip: true));
        }

        /// <summary>
        /// Static method that sends a message to channels.
        /// </summary>
        /// <remarks>
        /// <para>Static broadcast makes a single call to <see cref="MessagePack.MessagePackSerializer"/> for
        /// all recipients, which means that the object to be broadcast will only be instantiated once. Use this
        /// method when you need to send the same message to multiple participants (such as with update streams),
        /// to prevent causing unnecessary fragmentation and packaging.</para>
        /// </remarks>
        /// <param name="channels">Recipients of the message.</param>
        /// <param name="message">The content to send.</param>
        public static void Broadcast(IEnumerable<Channel> channels, IMessage message)
        {
            // Fragmenting is delayed until the first recipient, so an empty recipient list never
            // serializes the message.
            byte[][] data = null;

            foreach (var chan in channels)
            {
                // Fragment data only once and reuse
                if (data == null)
                {
                    data = Packager.Fragment(message, gzip: true);
                }

                chan.Send(data);
            }
        }

        public override string ToString() => $"Channel {Label} (User {this.Client.Id})";

    }
}
