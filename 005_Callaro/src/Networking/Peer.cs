/*
 * Wraps one SIPSorcery RTCPeerConnection for a single remote client, exchanging offers, answers
 * and ICE candidates through the owning Signaler. Incoming peer messages arrive through
 * HandleSignal, and outgoing ones leave through SendSignal, addressed to the remote session id. A
 * DTLS certificate is held in static fields and shared by every Peer. Warm loads it from a cached
 * JSON string or generates it, and returns the JSON for the caller to store. Calling Warm first
 * keeps the constructor from blocking on generation. ICE candidates gathered before the local
 * description has gone out are held back and sent right after it.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;

using SIPSorcery.Net;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1;

namespace Callaro.Networking
{
    class Peer : IDisposable
    {
        public event EventHandler<SignalMessageEventArgs>? SignalMessageReceived;
        public event EventHandler<RTCDataChannel>? DataChannelCreated;
        public event EventHandler<RTCPeerConnectionState>? ConnectionStateChanged;

        public RTCPeerConnectionState ConnectionState  => peerConnection.connectionState;
        internal IReadOnlyCollection<RTCDataChannel> DataChannels => peerConnection.DataChannels;

        public readonly ClientInfo Info;
        private readonly RTCPeerConnection peerConnection;
        private bool hasSentLocalDescription;
        private readonly Signaler manager;
        /// <summary>
        /// Shared by every peer created after it is set; Warm assigns it, and the constructor
        /// generates one if it is still null.
        /// </summary>
        private static RTCCertificate2? certificate;
        /// <summary>
        /// Holds the generation task so later callers reuse it instead of building a second
        /// certificate.
        /// </summary>
        private static Task<RTCCertificate2>? certificateTask;
        private static readonly ILogger Log = LogFactory.CreateLogger<Peer>();

        /// <summary>
        /// JSON shape exchanged with callers of Warm: DER bytes of the X.509 certificate and of the
        /// PKCS#8 private key info.
        /// </summary>
        [Serializable]
        private class CachedCertificate
        {
            public byte[] PrivateKey = null!;
            public byte[] Certificate = null!;
        }

        /// <summary>
        /// On a readable cache, returns that same string unchanged. On a missing or undecodable
        /// cache, logs the error, generates a certificate and returns its new JSON.
        /// </summary>
        public static async Task<string> Warm(string? cache = null)
        {
            if (!String.IsNullOrWhiteSpace(cache))
            {
                try
                {
                    Log.LogDebug("Loading cached DTLS certificate");
                    var decodedCert = JsonConvert.DeserializeObject<CachedCertificate>(cache);
                    var privateKey = PrivateKeyFactory.CreateKey(decodedCert.PrivateKey);
                    var x509 = new X509Certificate(decodedCert.Certificate);
                    certificate = new()
                    {
                        Certificate = x509,
                        PrivateKey = privateKey,
                    };
                    return cache;
                } catch (Exception e)
                {
                    Log.LogError("Unable to decode cached certificate. A new one will be generated. " + e.Message);
                }
            }

            certificate = await GetCertificate();

            var cert = new CachedCertificate
            {
                Certificate = certificate.Certificate.GetEncoded(),
                PrivateKey = PrivateKeyInfoFactory.CreatePrivateKeyInfo(certificate.PrivateKey).ToAsn1Object().GetDerEncoded()
            };

            return JsonConvert.SerializeObject(cert);
        }

        private static Task<RTCCertificate2> GetCertificate()
        {
            Log.LogDebug("Generating TLS certificate");

            // Later calls return the stored task, even one that has already completed, so the same
            // certificate is handed out again.
            if (certificateTask != null) return certificateTask;
            return certificateTask = Task.Run(() =>
            {
                // Runs on the thread pool via Task.Run, so awaiting callers are not held on the
                // generating thread.
                var (cert, key) = DtlsUtils.CreateSelfSignedBouncyCastleCert();
                return new RTCCertificate2
                {
                    Certificate = cert,
                    PrivateKey = key,
                };
            });
        }

        public Peer(Signaler owner, ClientInfo item)
        {
            Log.LogDebug("Creating peer " + item.session_id + " (" + item.device_name + ")");

            manager = owner;
            Info = item;

            // If Warm has not finished, .Result blocks this thread until generation completes.
            // IceCredentials is null until the server has sent credentials.
            peerConnection = new(new RTCConfiguration { iceServers = manager.IceCredentials, certificates2 = new() { certificate ?? GetCertificate().Result } });

            peerConnection.OnTimeout += (mediaType) => Log.LogDebug($"Timeout on media {mediaType}.");
            peerConnection.oniceconnectionstatechange += (state) => Log.LogDebug($"ICE connection state changed to {state}.");
            peerConnection.onconnectionstatechange += (state) =>
            {
                Log.LogDebug($"Peer connection state changed to {state}.");

                // Only on reaching connected does it read the nominated ICE pair, marking the peer
                // as relayed when the remote candidate is a relay (TURN) candidate.
                if (state == RTCPeerConnectionState.connected)
                {
                    IsUsingRelay = peerConnection.GetRtpChannel().NominatedEntry.RemoteCandidate.type == RTCIceCandidateType.relay;
                    if (IsUsingRelay) Log.LogWarning("Connection is using a relay. For best results, connect to the same WiFi network.");
                }

                ConnectionStateChanged?.Invoke(this, state);
            };
            // Subscribed before any deferred candidate handler, so the flag is already true when
            // those handlers run on the same event.
            OnLocalDescriptionSent += () => hasSentLocalDescription = true;
            peerConnection.onicecandidate += (c) =>
            {
                // Candidates found before the offer or answer is sent are queued as one-shot
                // handlers. Each sends its candidate once the description is out, then
                // unsubscribes itself.
                if (!hasSentLocalDescription)
                {
                    void handler() { SendIceCandidate(c); OnLocalDescriptionSent -= handler; };
                    OnLocalDescriptionSent += handler;
                    return;
                }

                SendIceCandidate(c);
            };
            peerConnection.onnegotiationneeded += async () => await OnNegotationNeeded();

            Log.LogTrace("Peer created");
        }

        /// <summary>
        /// Creates an offer, applies it as the local description, then signals it. Both
        /// onnegotiationneeded and InitialiateCall use this path.
        /// </summary>
        private async Task OnNegotationNeeded()
        {
            Log.LogDebug("onnegotiationneeded");

            try
            {
                await peerConnection.setLocalDescription(peerConnection.createOffer(null));
            }
            catch (Exception ex)
            {
                Log.LogError("Exception while setting local description: {ex}", ex);
                throw ex;
            }

            SendLocalDescription(peerConnection.localDescription);
        }

        /// <summary>
        /// Creates the channels in the order given and raises DataChannelCreated once per channel
        /// as soon as it exists.
        /// </summary>
        public async Task CreateDataChannels(params DataChannelInit[] datachannels)
        {
            Log.LogDebug("Creating data channels");
            foreach (var init in datachannels)
            {
                var channel = await peerConnection.createDataChannel(init.Label, new RTCDataChannelInit
                {
                    ordered = init.Ordered,
                    negotiated = init.Negotiated,
                    maxRetransmits = init.MaxRetransmits,
                    maxPacketLifeTime = init.MaxPacketLifetime,
                    id = init.Id,
                });
                Log.LogDebug($"Created data channel {channel.label} with ID {channel.id}");

                DataChannelCreated?.Invoke(this, channel);
            }
        }

        /// <summary>
        /// Signaler calls this only on the side it picks to initiate, so just one end sends the
        /// first offer.
        /// </summary>
        public async Task InitialiateCall()
        {
            Log.LogDebug("Initiating call.");
            await OnNegotationNeeded();
        }

        /// <summary>
        /// Closes each data channel before the connection itself. Dispose takes this same path.
        /// </summary>
        public void Close()
        {
            foreach (var channel in peerConnection.DataChannels) channel.close();
            peerConnection.close();
        }

        public void Dispose()
        {
            Close();
            Log.LogTrace("Peer disposed");
        }

        /// <summary>
        /// Consumes candidates and descriptions itself. Any other peer message type is raised to
        /// subscribers with this peer as the source.
        /// </summary>
        public void HandleSignal(SignalPeerMessage message)
        {
            if (message is IceCandidateMessage cm) HandleIceCandidate(cm.candidate);
            else if (message is LocalDescriptionMessage dm) HandleLocalDescription(dm.description);
            else SignalMessageReceived?.Invoke(this, new(this, message));
        }

        /// <summary>
        /// An offer sets the remote description, then creates, applies and sends an answer. An
        /// answer only sets the remote description. A failed setRemoteDescription is logged, not
        /// thrown.
        /// </summary>
        private async void HandleLocalDescription(RTCSessionDescriptionInit description)
        {
            if (description.type == RTCSdpType.offer)
            {
                Log.LogDebug("Received offer");
                var result = peerConnection.setRemoteDescription(description);
                if (result != SetDescriptionResultEnum.OK)
                {
                    Log.LogError($"Error setting remote description: {result}");
                }
                await peerConnection.setLocalDescription(peerConnection.createAnswer(null));
                SendLocalDescription(peerConnection.localDescription);
            }
            else if (description.type == RTCSdpType.answer)
            {
                Log.LogDebug("Received answer");
                var result = peerConnection.setRemoteDescription(description);
                if (result != SetDescriptionResultEnum.OK)
                {
                    Log.LogError($"Error setting remote description: {result}");
                }
            }
            else Log.LogError("Unsupported SDP type");
        }

        private void HandleIceCandidate(RTCIceCandidateInit candidate)
        {
            Log.LogDebug("Received ICE candidate");

            try
            {
                peerConnection.addIceCandidate(candidate);
            }
            catch (Exception ex)
            {
                Log.LogError("Exception while adding ice candidate: {ex}", ex);
                throw ex;
            }
        }

        public void SendSignal(SignalPeerMessage message)
        {
            manager!.SendSignal(message);
        }

        /// <summary>
        /// Adds the "candidate:" prefix to the raw candidate line. A missing sdpMid falls back to
        /// the m-line index as text; for example, index 0 with no mid gives "0".
        /// </summary>
        private void SendIceCandidate(RTCIceCandidate? candidate)
        {
            var message = new IceCandidateMessage
            {
                candidate = new RTCIceCandidateInit
                {
                    candidate = "candidate:" + candidate.candidate,
                    sdpMid = candidate.sdpMid ?? candidate.sdpMLineIndex.ToString(),
                    sdpMLineIndex = candidate.sdpMLineIndex, // needed on firefox.
                    usernameFragment = candidate.usernameFragment
                },
                destination = Info.session_id
            };
            SendSignal(message);
        }

        /// <summary>
        /// Sends the raw SDP and its type, then fires OnLocalDescriptionSent, which sets
        /// hasSentLocalDescription and releases any queued candidates.
        /// </summary>
        private void SendLocalDescription(RTCSessionDescription description)
        {
            SendSignal(new LocalDescriptionMessage
            {
                description = new()
                {
                    sdp = description.sdp.RawString(),
                    type = description.type
                },
                destination = Info.session_id
            });
            OnLocalDescriptionSent?.Invoke();
        }

        private event Action? OnLocalDescriptionSent;
        /// <summary>
        /// Stays false until the connection first reaches connected, and is then set from the
        /// nominated candidate type.
        /// </summary>
        public bool IsUsingRelay { get; private set; }
    }
}
