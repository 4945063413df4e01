// Stand-in for SIPSorcery's WebRTC description, candidate and state types, as the core library uses them.
using System.Collections.Generic;

namespace SIPSorcery.Net
{
    // Member orders match Callaro.ClientConnectionState and Callaro.ChannelState, which cast these.
    public enum RTCPeerConnectionState { closed, failed, disconnected, @new, connecting, connected }
    public enum RTCDataChannelState { connecting, open, closing, closed }
    public enum RTCIceConnectionState { @new, checking, connected, disconnected, failed, closed }
    public enum RTCSdpType { offer, answer }
    /// <summary>
    /// Only host and relay here; SIPSorcery also has srflx and prflx.
    /// </summary>
    public enum RTCIceCandidateType { host, relay }
    public enum RTCIceCredentialType { password }
    public enum SetDescriptionResultEnum { OK, Error }
    public enum DataChannelPayloadProtocols { WebRTC_Binary }
    public enum SDPMediaTypesEnum { application }

    public class RTCConfiguration
    {
        public List<RTCIceServer> iceServers;
        public List<RTCCertificate2> certificates2;
    }

    public class RTCIceServer
    {
        public string urls, username, credential;
        public RTCIceCredentialType credentialType;
    }

    public class RTCIceCandidate
    {
        public string candidate, sdpMid, usernameFragment;
        public ushort sdpMLineIndex;
        public RTCIceCandidateType type;
    }

    public class RTCIceCandidateInit
    {
        public string candidate, sdpMid, usernameFragment;
        public ushort? sdpMLineIndex;
    }

    public class RTCSessionDescriptionInit
    {
        public RTCSdpType type;
        public string sdp;
    }

    public class SDP
    {
        readonly string raw;
        /// <summary>
        /// The text is kept as given and RawString returns it unchanged, whereas SIPSorcery's
        /// RawString builds the text from the parsed fields of the description.
        /// </summary>
        public SDP(string raw) { this.raw = raw; }
        public string RawString() => raw;
    }

    public class RTCSessionDescription
    {
        public RTCSdpType type;
        public SDP sdp;
    }

    public class RTCDataChannelInit
    {
        public bool? ordered, negotiated;
        public ushort? id, maxRetransmits, maxPacketLifeTime;
    }

    /// <summary>The candidate pair the link runs on; filled in when the link connects.</summary>
    public class ChecklistEntry { public RTCIceCandidate RemoteCandidate; }
    public class RTPChannel { public ChecklistEntry NominatedEntry; }
}
