// Stand-in for SIPSorcery's RTCDataChannel: one channel of an RTCPeerConnection's loopback TCP link,
// paired with the remote channel of the same id. The link is reliable and ordered.
using System;
using System.Threading;

namespace SIPSorcery.Net
{
    public class RTCDataChannel
    {
        public event Action onopen, onclose;
        public event Action<string> onerror;
        public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]> onmessage;

        public string label { get; }
        public ushort? id { get; }
        public bool ordered { get; }
        /// <summary>
        /// Always null here, unlike SIPSorcery, which keeps the values given when the channel was
        /// created.
        /// </summary>
        public ushort? maxRetransmits => null;
        public ushort? maxPacketLifeTime => null;
        public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;
        public string Error { get; private set; }
        public ulong bufferedAmount => (ulong)Interlocked.Read(ref buffered);

        readonly RTCPeerConnection connection;
        long buffered;

        internal RTCDataChannel(RTCPeerConnection connection, string label, ushort id, bool ordered)
        {
            this.connection = connection;
            this.label = label;
            this.id = id;
            this.ordered = ordered;
        }

        public void send(byte[] data)
        {
            if (readyState != RTCDataChannelState.open) throw new InvalidOperationException($"Data channel {label} is not open.");
            Interlocked.Add(ref buffered, data.Length);
            try
            {
                connection.Send(RTCPeerConnection.DataFrame, id.Value, data);
            }
            catch (Exception e)
            {
                Error = e.Message;
                RTCPeerConnection.Raise(() => onerror?.Invoke(e.Message));
            }
            finally
            {
                Interlocked.Add(ref buffered, -data.Length);
            }
        }

        /// <summary>Closes both ends: the remote channel of the same id is told to close.</summary>
        public void close()
        {
            if (readyState == RTCDataChannelState.open)
            {
                readyState = RTCDataChannelState.closing;
                try { connection.Send(RTCPeerConnection.CloseFrame, id.Value, new byte[0]); } catch { }
            }
            Closed();
        }

        internal void Open()
        {
            if (readyState != RTCDataChannelState.connecting) return;
            readyState = RTCDataChannelState.open;
            RTCPeerConnection.Raise(() => onopen?.Invoke());
        }

        internal void Receive(byte[] data)
        {
            if (readyState == RTCDataChannelState.open) onmessage?.Invoke(this, DataChannelPayloadProtocols.WebRTC_Binary, data);
        }

        internal void Closed()
        {
            if (readyState == RTCDataChannelState.closed) return;
            readyState = RTCDataChannelState.closed;
            RTCPeerConnection.Raise(() => onclose?.Invoke());
        }
    }
}
