using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace Callaro
{
    [JsonObject]
    public class NearbySession : System.IDisposable
    {
        [JsonIgnore]
        private CancellationTokenSource cts;

        // routing/classification properties
        [JsonProperty("type")]
        public string type = "session";
        [JsonProperty("id")]
        public string Id;
        [JsonProperty("link")]
        public string Link;
        [JsonProperty("name")]
        public string Name;
        [JsonIgnore]
        public System.DateTime LastSeen = System.DateTime.Now;
        [JsonProperty("lifetime")]
        public int Lifetime = (int)SessionFinder.DISCOVERY_TIMEOUT.TotalMilliseconds;

        [JsonIgnore]
        public bool IsValid =>
                type == "session"
            && !string.IsNullOrEmpty(Id)
            && !string.IsNullOrEmpty(Link)
            && !string.IsNullOrEmpty(Name)
            && Lifetime > 0;

        internal void Track(SessionFinder sessionFinder)
        {
            var timeout = System.TimeSpan.FromMilliseconds(Lifetime);

            cts = new CancellationTokenSource();

            _ = Task.Run(async () =>
            {
                while (System.DateTime.Now - LastSeen < timeout)
                {
                    try
                    {
                        await Task.Delay(LastSeen + System.TimeSpan.FromMilliseconds(Lifetime + 1) - System.DateTime.Now, cts.Token);
                    }
                    catch (System.Exception e) when (e is TaskCanceledException || e is System.OperationCanceledException)
                    {
                        return;
                    }
                }
                sessionFinder.OnSessionTimeout(this);
            });
        }

        public override string ToString()
        {
            return $"{Name} ({Id})";
        }

        public void Dispose()
        {
            cts?.Cancel();
            cts = null;
        }
    }

    /// <summary>
    /// Listens for sessions announced by other devices on the LAN.
    /// </summary>
    public class SessionFinder : System.IDisposable
    {
        private static readonly ILogger Log = LogFactory.CreateLogger<SessionFinder>();

        public const int LISTEN_PORT = 9098;
        public static IPAddress MulticastGroup = IPAddress.Parse("239.255.255.250");
        public static System.TimeSpan DISCOVERY_TIMEOUT = System.TimeSpan.FromSeconds(5);

        private object m_lock = new object();
        private Dictionary<string, NearbySession> nearbySessions = new Dictionary<string, NearbySession>();

        public NearbySession[] NearbySessions
        {
            get
            {
                lock (m_lock)
                {
                    return nearbySessions.Values.ToArray();
                }
            }
        }
        
        public event System.Action<NearbySession> OnSessionFound;
        public event System.Action<NearbySession> OnSessionLost;

        private UdpClient udpClient;
        
        private CancellationTokenSource cts;

        public SessionFinder()
        {
            udpClient = new UdpClient
            {
                EnableBroadcast = true,
                ExclusiveAddressUse = false // allow multiple clients to bind to the same port
            };
            udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, LISTEN_PORT));
#if !UNITY_WSA100
            udpClient.JoinMulticastGroup(SessionFinder.MulticastGroup);
#endif
            cts = new CancellationTokenSource();
            _ = Task.Run(() =>
            {
                Listen(cts.Token);
            });

            Log.LogDebug($"Listening for nearby sessions on {IPAddress.Any}:{LISTEN_PORT}");
        }

        internal void OnSessionTimeout(NearbySession session)
        {
            lock (m_lock)
            {
                if (nearbySessions.Remove(session.Id))
                {
                    try
                    {
                        Log.LogDebug($"Undiscovered nearby session: {session}");
                        OnSessionLost?.Invoke(session);
                    }
                    catch (System.Exception e)
                    {
                        Log.LogError("An exception occurred while running the OnSessionLost event.");
                        Log.LogDebug(e.ToString());
                    }
                }
            }
        }

        private void OnMessage(byte[] message)
        {
            if (message.Length == 0)
            {
                return;
            }
            var messageString = System.Text.Encoding.UTF8.GetString(message);
            try
            {
                NearbySession session = JsonConvert.DeserializeObject<NearbySession>(messageString);
                if (!session.IsValid)
                {
                    throw new System.ArgumentException("Session data was not valid!");
                }
                OnMessage(session);
            }
            catch (System.Exception)
            {
                Log.LogWarning("Malformatted message received.");
                Log.LogDebug(messageString);
            }
        }

        private void OnMessage(NearbySession session)
        {
            lock (m_lock)
            {
                if (nearbySessions.TryGetValue(session.Id, out NearbySession existingSession))
                {
                    existingSession.LastSeen = System.DateTime.Now;
                    return;
                }
                else
                {
                    nearbySessions.Add(session.Id, session);
                }
            }
            try
            {
                Log.LogDebug($"Discovered nearby session: {session}");
                OnSessionFound?.Invoke(session);
            }
            catch (System.Exception e)
            {
                Log.LogError("An exception occurred while running the OnSessionFound event.");
                Log.LogDebug(e.ToString());
            }
            session.Track(this);
        }

        private async void Listen(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && udpClient != null)
                {
                    var result = await udpClient.ReceiveAsync();
                    OnMessage(result.Buffer);
                }
            }
            catch (System.Exception e) when (e is System.OperationCanceledException || e is System.Threading.Tasks.TaskCanceledException || e is System.ObjectDisposedException)
            {
                Log.LogDebug($"Stopped listening.");
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Something went wrong while listening for nearby sessions: " + e.Message);
                Log.LogDebug(e.ToString());
                return;
            }
        }


        public void Dispose()
        {
            cts?.Cancel();
            cts = null;
#if !UNITY_WSA100
            udpClient?.DropMulticastGroup(SessionFinder.MulticastGroup);
#endif
            udpClient?.Dispose();
            udpClient = null;

            lock (m_lock)
            {
                foreach (NearbySession session in nearbySessions.Values)
                {
                    session.Dispose();
                }
                nearbySessions.Clear();
            }
        }
    }

    public class SessionBroadcaster : System.IDisposable
    {
        private static readonly ILogger Log = LogFactory.CreateLogger<SessionBroadcaster>();

        public static System.TimeSpan BROADCAST_FREQUENCY = System.TimeSpan.FromSeconds(1);

        private UdpClient udpClient;
        private CancellationTokenSource cts;
        private byte[] buffer;
        private IPEndPoint destination;

        public SessionBroadcaster(string id, string link, string name)
        {
            udpClient = new UdpClient
            {
                EnableBroadcast = true,
                ExclusiveAddressUse = false // allow multiple clients to bind to the same port
            };

            destination = new IPEndPoint(SessionFinder.MulticastGroup, SessionFinder.LISTEN_PORT);

            cts = new CancellationTokenSource();

            NearbySession session = new NearbySession()
            {
                Id = id,
                Link = link,
                Name = name
            };
            buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(session));

            _ = Task.Run(() =>
            {
                Broadcast(cts.Token);
            });
        }

        private async void Broadcast(CancellationToken token)
        {
            Log.LogDebug($"Beginning session local discovery broadcast to {IPAddress.Broadcast}:{SessionFinder.LISTEN_PORT}. Interval: {BROADCAST_FREQUENCY.TotalMilliseconds}ms.");

            try
            {
                while (!token.IsCancellationRequested && udpClient != null)
                {
                    await udpClient.SendAsync(buffer, buffer.Length, destination);
                    await System.Threading.Tasks.Task.Delay(BROADCAST_FREQUENCY, token);
                }
            }
            catch (System.Exception e) when (e is System.OperationCanceledException || e is System.Threading.Tasks.TaskCanceledException || e is System.ObjectDisposedException)
            {
                Log.LogDebug($"Stopped listening.");
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Something went wrong while listening for nearby sessions: " + e.Message);
                Log.LogDebug(e.ToString());
                return;
            }

            Log.LogDebug("Ended session local discovery broadcast. ");
        }

        public void Dispose()
        {
            cts?.Cancel();
            cts = null;

            udpClient?.Dispose();
            udpClient = null;
        }
    }
}
