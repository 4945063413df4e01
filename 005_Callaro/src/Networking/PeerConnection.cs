/*
 * Event-argument types that give subscribers a Peer along with a data channel message, a data
 * channel or a signaling message. Each one sets its readonly fields once, in its constructor.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using MessagePack;
using Microsoft.Extensions.Logging;

namespace Callaro.Networking
{
    class PeerEventArgs : EventArgs
    {
        public readonly Peer Peer;
        
        public PeerEventArgs(Peer client)
        {
            this.Peer = client;
        }
    }

    class DataChannelMessageEventArgs : EventArgs
    {
        public readonly Peer Peer;
        public readonly SIPSorcery.Net.RTCDataChannel Channel;
        public readonly byte[] RawData;
        /// <summary>
        /// Decodes RawData as UTF-8 on every access, whatever the value of IsBinary.
        /// </summary>
        public string TextData => System.Text.Encoding.UTF8.GetString(RawData);
        public readonly bool IsBinary;
        
        /// <summary>
        /// Keeps the byte array it is given, so changes the caller makes to it later show in
        /// RawData and TextData.
        /// </summary>
        public DataChannelMessageEventArgs(Peer peer, SIPSorcery.Net.RTCDataChannel channel, byte[] message, bool isBinary)
        {
            Peer = peer;
            this.RawData = message;
            Channel = channel;
            IsBinary = isBinary;
        }
    }
    
    class DataChannelEventArgs : EventArgs
    {
        public readonly Peer Peer;
        public readonly SIPSorcery.Net.RTCDataChannel Channel;
        
        public DataChannelEventArgs(Peer peer, SIPSorcery.Net.RTCDataChannel channel)
        {
            Peer = peer;
            this.Channel = channel;
        }
    }

    class SignalMessageEventArgs : EventArgs
    {
        public readonly Peer Peer;
        public readonly SignalPeerMessage Message;
        
        public SignalMessageEventArgs(Peer peer, SignalPeerMessage message)
        {
            this.Peer = peer;
            this.Message = message;
        }
    }
}
