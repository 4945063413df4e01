// Stand-in for SIPSorcery's RTCPeerConnection (WebRTC). Data channels travel over one TCP link on
// 127.0.0.1: the offer's SDP names the port the offerer listens on, the answerer dials it, and each
// side sends its certificate, which the other checks against the fingerprint in the SDP it was given.
// Frames are [kind:1][channel id:2][length:4][payload].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SIPSorcery.Net
{
    public class RTCPeerConnection
    {
        internal const byte HelloFrame = 0, DataFrame = 1, CloseFrame = 2;
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        static readonly ILogger Log = LogFactory.CreateLogger(nameof(RTCPeerConnection));

        public event Action<SDPMediaTypesEnum> OnTimeout;
        public event Action<RTCIceConnectionState> oniceconnectionstatechange;
        public event Action<RTCPeerConnectionState> onconnectionstatechange;
        public event Action<RTCIceCandidate> onicecandidate;
        public event Action onnegotiationneeded;

        public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;
        public IReadOnlyCollection<RTCDataChannel> DataChannels { get { lock (channels) return channels.ToArray(); } }
        public RTCSessionDescription localDescription { get; private set; }

        readonly List<RTCDataChannel> channels = new List<RTCDataChannel>();
        readonly List<RTCIceCandidateInit> remoteCandidates = new List<RTCIceCandidateInit>();
        readonly TaskCompletionSource<string> remoteFingerprint = new TaskCompletionSource<string>();
        readonly RTCCertificate2 certificate;
        readonly RTPChannel rtpChannel = new RTPChannel();
        readonly object writeLock = new object();
        TcpListener listener;
        TcpClient link;
        Stream stream;
        int remotePort;
        bool linkStarted;

        public RTCPeerConnection(RTCConfiguration configuration)
        {
            // The ICE servers in the configuration are ignored, unlike SIPSorcery, which uses them
            // to gather STUN and TURN candidates.
            certificate = configuration?.certificates2?.FirstOrDefault();
            if (certificate == null)
            {
                var (cert, key) = DtlsUtils.CreateSelfSignedBouncyCastleCert();
                certificate = new RTCCertificate2 { Certificate = cert, PrivateKey = key };
            }
        }

        public RTPChannel GetRtpChannel() => rtpChannel;

        public RTCSessionDescriptionInit createOffer(object options)
        {
            if (listener == null)
            {
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
            }
            return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = Sdp(((IPEndPoint)listener.LocalEndpoint).Port, "passive") };
        }

        public RTCSessionDescriptionInit createAnswer(object options) =>
            new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = Sdp(9, "active") };

        string Sdp(int port, string setup) =>
            $"v=0\r\no=- {GetHashCode()} 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n" +
            $"m=application {port} TCP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 127.0.0.1\r\n" +
            $"a=setup:{setup}\r\na=fingerprint:sha-256 {DtlsUtils.Fingerprint(certificate.Certificate.GetEncoded())}\r\n";

        /// <summary>The offerer starts listening for the link; the answerer dials the port of the offer.</summary>
        public Task setLocalDescription(RTCSessionDescriptionInit description)
        {
            localDescription = new RTCSessionDescription { type = description.type, sdp = new SDP(description.sdp) };
            if (!linkStarted && (description.type == RTCSdpType.offer || remotePort != 0))
            {
                linkStarted = true;
                new Thread(RunLink) { IsBackground = true, Name = "RTC link" }.Start();
            }
            return Task.CompletedTask;
        }

        public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
        {
            var sdp = description?.sdp ?? "";
            var media = Regex.Match(sdp, @"^m=application (\d+) ", RegexOptions.Multiline);
            var address = Regex.Match(sdp, @"^c=IN IP4 (\S+)", RegexOptions.Multiline);
            var fingerprint = Regex.Match(sdp, @"^a=fingerprint:sha-256 (\S+)", RegexOptions.Multiline);
            if (!media.Success || !fingerprint.Success || address.Groups[1].Value != "127.0.0.1")
                return SetDescriptionResultEnum.Error;

            if (description.type == RTCSdpType.offer) remotePort = int.Parse(media.Groups[1].Value);
            remoteFingerprint.TrySetResult(fingerprint.Groups[1].Value);
            return SetDescriptionResultEnum.OK;
        }

        public void addIceCandidate(RTCIceCandidateInit candidate)
        {
            // Candidates are only stored and never dialed, and onicecandidate is never raised,
            // unlike SIPSorcery, which raises its gathered local candidates and checks the remote
            // ones it is given.
            lock (remoteCandidates) remoteCandidates.Add(candidate);
        }

        public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit init)
        {
            RTCDataChannel channel;
            lock (channels)
            {
                channel = new RTCDataChannel(this, label, init?.id ?? (ushort)channels.Count, init?.ordered ?? true);
                channels.Add(channel);
            }
            // A channel made after the link is up opens once this call has returned.
            if (connectionState == RTCPeerConnectionState.connected) Task.Run(channel.Open);
            return Task.FromResult(channel);
        }

        public void close()
        {
            if (connectionState == RTCPeerConnectionState.closed) return;
            SetState(RTCPeerConnectionState.closed);
            foreach (var channel in DataChannels) channel.Closed();
            listener?.Stop();
            link?.Close();
            Raise(() => oniceconnectionstatechange?.Invoke(RTCIceConnectionState.closed));
        }

        void RunLink()
        {
            try
            {
                SetState(RTCPeerConnectionState.connecting);
                Raise(() => oniceconnectionstatechange?.Invoke(RTCIceConnectionState.checking));
                if (remotePort != 0)
                {
                    link = new TcpClient();
                    link.Connect(IPAddress.Loopback, remotePort);
                }
                else
                {
                    if (!listener.Server.Poll((int)(Timeout.TotalMilliseconds * 1000), SelectMode.SelectRead))
                    {
                        Raise(() => OnTimeout?.Invoke(SDPMediaTypesEnum.application));
                        throw new TimeoutException("No peer connected to the link.");
                    }
                    link = listener.AcceptTcpClient();
                    listener.Stop();
                }
                link.NoDelay = true;
                stream = link.GetStream();
                var reader = new BinaryReader(stream);

                Send(HelloFrame, 0, certificate.Certificate.GetEncoded());
                var hello = ReadFrame(reader);
                if (!remoteFingerprint.Task.Wait(Timeout) || hello.kind != HelloFrame || DtlsUtils.Fingerprint(hello.data) != remoteFingerprint.Task.Result)
                    throw new InvalidDataException("The remote certificate does not match the fingerprint of its description.");

                var remote = (IPEndPoint)link.Client.RemoteEndPoint;
                rtpChannel.NominatedEntry = new ChecklistEntry
                {
                    RemoteCandidate = new RTCIceCandidate { type = RTCIceCandidateType.host, candidate = $"1 1 tcp 2130706431 {remote.Address} {remote.Port} typ host" }
                };
                Log.LogDebug($"Link up with {remote}.");
                Raise(() => oniceconnectionstatechange?.Invoke(RTCIceConnectionState.connected));
                SetState(RTCPeerConnectionState.connected);
                foreach (var channel in DataChannels) channel.Open();

                while (connectionState == RTCPeerConnectionState.connected)
                {
                    var frame = ReadFrame(reader);
                    // A frame whose id has no local channel is dropped, whereas SIPSorcery creates
                    // a channel that the peer opens in-band and raises ondatachannel for it.
                    var channel = DataChannels.FirstOrDefault(c => c.id == frame.id);
                    if (channel == null) Log.LogWarning($"Frame for unknown data channel {frame.id} dropped.");
                    else if (frame.kind == CloseFrame) channel.Closed();
                    else channel.Receive(frame.data);
                }
            }
            catch (Exception e)
            {
                if (connectionState == RTCPeerConnectionState.closed) return;
                Log.LogDebug($"Link ended: {e.Message}");
                var connected = connectionState == RTCPeerConnectionState.connected;
                foreach (var channel in DataChannels) channel.Closed();
                link?.Close();
                SetState(connected ? RTCPeerConnectionState.disconnected : RTCPeerConnectionState.failed);
                Raise(() => oniceconnectionstatechange?.Invoke(connected ? RTCIceConnectionState.disconnected : RTCIceConnectionState.failed));
            }
        }

        static (byte kind, ushort id, byte[] data) ReadFrame(BinaryReader reader)
        {
            var kind = reader.ReadByte();
            var id = reader.ReadUInt16();
            var length = reader.ReadInt32();
            var data = reader.ReadBytes(length);
            if (data.Length != length) throw new EndOfStreamException();
            return (kind, id, data);
        }

        internal void Send(byte kind, ushort id, byte[] data)
        {
            var frame = new byte[7 + data.Length];
            frame[0] = kind;
            BitConverter.GetBytes(id).CopyTo(frame, 1);
            BitConverter.GetBytes(data.Length).CopyTo(frame, 3);
            data.CopyTo(frame, 7);
            lock (writeLock)
            {
                if (stream == null) throw new InvalidOperationException("The link is not connected.");
                stream.Write(frame, 0, frame.Length);
            }
        }

        void SetState(RTCPeerConnectionState state)
        {
            if (connectionState == state) return;
            connectionState = state;
            Raise(() => onconnectionstatechange?.Invoke(state));
        }

        /// <summary>Handler exceptions are logged so they never end the link thread.</summary>
        internal static void Raise(Action raise)
        {
            try { raise(); }
            catch (Exception e) { Log.LogError($"Exception in a WebRTC event handler: {e}"); }
        }
    }
}
