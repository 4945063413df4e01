/*
 * Starts a networked XR session for the active Rhino document and shows a code that others use to
 * join it. RunCommand either reuses or replaces a running session, or creates a new one. It picks
 * a signaling address (the local server when it is running, else the configured one), builds an
 * XRSession and keeps the Rhino UI responsive until the connect task finishes.
 * ShowConnectionQRCode and UpdateSessionThumbnailAsync share the static view, bitmap and stats
 * fields, so one QR window and one cached thumbnail are current at a time. After a successful
 * connection the thumbnail is captured and, for the configured server only, uploaded by
 * UpdateLiveThumbnail.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using Eto;
using Eto.Forms;
using Callaro.Networking;
using Callaro.Networking.Connections;
using Callaro.RhinoCore.RhinoPlugin.UI;
using Callaro.Schema;
using Grasshopper;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Callaro;
using Microsoft.Extensions.Logging;
using RCommand = Rhino.Commands.Command;
using EtoLabel = Eto.Forms.Label;

namespace Callaro.RhinoCore.RhinoPlugin
{
    public class XRStartCommand : RCommand
    {
        public XRStartCommand()
        {
            Instance = this;
        }

        public static XRStartCommand Instance { get; private set; }
        /// <summary>
        /// Generated once when the class is first used and kept for the life of the process. Every
        /// XRStart run in one Rhino session therefore reuses the same room ID unless the settings
        /// choose another.
        /// </summary>
        public static string RhinoSessionId = Guid.NewGuid().ToString();

        private static readonly ILogger Log = LogFactory.CreateLogger("XRStartCommand");
        /// <summary>
        /// One client is shared by all thumbnail uploads instead of creating one per call.
        /// </summary>
        private static HttpClient httpClient = new HttpClient();

        public override string EnglishName
        {
            get { return "XRStart"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            XRSession session = XRSession.Instance;

            if (session != null)
            {
                bool showCode = true;
                // Pressing Enter keeps the default true, which maps to ShowConnectionCode.
                // Choosing StartNewSession sets showCode to false and falls through to tear the
                // old session down.
                var getResult = RhinoGet.GetBool("A session is already running. What would you like to do?", acceptNothing: true, "StartNewSession", "ShowConnectionCode", ref showCode);

                if (getResult == Result.Cancel)
                {
                    return Result.Cancel;
                }

                if (showCode)
                {
                    ShowConnectionQRCode(XRSession.Instance);
                    return Result.Success;
                }

                // User has chosen to start a new session
                if (LocalSignalingServer.IsRunning)
                {
                    // The local server is stopped before the old session is disposed. A
                    // replacement session started interactively below therefore connects to the
                    // configured address.
                    LocalSignalingServer.Shutdown();
                }

                session.Dispose();
                session = null;
            }

            // Only scripted runs are asked about offline mode. In interactive runs the local
            // server is used only if it is already running.
            if (mode == RunMode.Scripted)
            {
                bool onlineMode = true;
                var getResult = RhinoGet.GetBool("Run the session in online mode?", true, "Offline", "Online", ref onlineMode);

                if (getResult == Result.Cancel)
                {
                    return Result.Cancel;
                }

                // Start local signaling server
                if (!onlineMode && !LocalSignalingServer.IsRunning)
                {
                    // A start failure ends the command before any new session object is created.
                    if (!LocalSignalingServer.StartServer())
                    {
                        Log.LogWarning("Something went wrong while attempting to run in offline mode.");
                        return Result.Failure;
                    }
                }
            }

            // SignalingAddress is normally set in the XRSettings config,
            // but it is overriden by LocalSignalingServer to ensure a blank slate at start.
            string signalingUrl = LocalSignalingServer.IsRunning ? LocalSignalingServer.GetConnectionAddress() : XRSettings.Instance.SignalingAddress;

            // Each run gets a fresh session ID, while the room ID comes from settings or the
            // per-process ID through GetRoomId.
            session = new XRSession(GetRoomId(), Guid.NewGuid().ToString(), signalingUrl);

            Result result = Result.Nothing;

            // Disposes the session whenever it reaches Closed, whichever side closed it. The
            // failure branches of the connect continuation also dispose it.
            session.Session.StateChanged += (obj, arg) =>
            {
                if (arg.Session.State == SessionState.Closed)
                {
                    session.Dispose();
                    Log.LogInformation("Session disconnected.");
                }
                else
                {
                    Log.LogInformation($"Session is {arg.Session.State.ToString().ToLower()}");
                }
            };

            QRCodeView view = null;

            if (mode == RunMode.Interactive)
            {
                // The view is shown before connecting, with a placeholder, so the code is visible
                // while the connection is in progress. The finally block later swaps in the main
                // content or closes the view.
                view = ShowConnectionQRCode(session, true);
            }

            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource())
                {
                    // Bounds the whole connect attempt to 30 seconds; Escape cancels the same
                    // token earlier.
                    cts.CancelAfter(TimeSpan.FromSeconds(30));

                    // Only the local signaling server uses a certificate of its own;
                    // the configured signaling server is validated by the platform.
                    using (LocalSignalingServer.IsRunning ? new AcceptCertificate() : null)
                    {
                        // The continuation runs off the UI thread and is the only place that
                        // changes result from Nothing. Each failure branch disposes the session
                        // this run created.
                        session.Session.Connect(GetConnectionRequest(session.RoomId, session.SessionId), cts.Token).ContinueWith(task =>
                        {
                            if (task.IsCanceled)
                            {
                                Log.LogInformation("Connection cancelled.");
                                result = Result.Cancel;
                                session.Dispose();
                            }
                            else if (task.IsFaulted)
                            {
                                Log.LogError("An exception occurred while attempting to connect. Please check your internet connection, and contact support if issues persist.");
                                result = Result.Failure;
                                session.Dispose();
                            }
                            else if (!task.Result)
                            {
                                Log.LogError("Failed to connect to session. Please check your internet connection, and contact support if issues persist.");
                                result = Result.Failure;
                                session.Dispose();
                            }
                            else
                            {
                                result = Result.Success;
                            }
                        });

                        Stopwatch stopwatch = new Stopwatch();
                        stopwatch.Start();

                        // A local function, so the exact same delegate can be removed from
                        // EscapeKeyPressed after the loop.
                        void onEscapeKey(object sender, EventArgs e)
                        {
                            cts.Cancel();
                        }

                        RhinoApp.EscapeKeyPressed += onEscapeKey;

                        // RhinoApp.Wait lets Rhino process UI events between polls. This keeps the
                        // prompt updating, for example 'Starting session... 4.25s', and lets the
                        // Escape handler fire.
                        while (result == Result.Nothing && !cts.IsCancellationRequested)
                        {
                            RhinoApp.SetCommandPrompt($"Starting session... Press esc to cancel... {stopwatch.Elapsed.TotalSeconds:F2}s");
                            RhinoApp.Wait();
                        }

                        RhinoApp.EscapeKeyPressed -= onEscapeKey;
                    }
                }

                return result;
            }
            finally
            {
                // Runs on every exit path, including exceptions. The view may already be closed
                // here, because HideOnUserConnected closes it once a user joins.
                if (view != null && view.Visible)
                {
                    if (result == Result.Success)
                    {
                        // In the interactive path the thumbnail is captured only after the
                        // connection succeeds, since the view was created with a placeholder.
                        UpdateSessionThumbnailAsync(session);
                        view.ShowMainContent();
                    }
                    else
                    {
                        view.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Shared by ShowConnectionQRCode and UpdateSessionThumbnailAsync, so a newly opened view
        /// and a later capture see the same image and stats.
        /// </summary>
        private static ModelStats currentModelStats;
        private static Bitmap currentSessionImage;
        private static QRCodeView currentView;

        private static void UpdateSessionThumbnailAsync(XRSession session)
        {
            // The previous bitmap is disposed before being replaced, so no other code should keep
            // a reference to it.
            currentSessionImage?.Dispose();
            // Capture the current session while its running to cache it
            currentSessionImage = Callaro.RhinoCore.RhinoPlugin.XRPublishCommand.CaptureThumbnail();
            currentView?.SetImage(currentSessionImage);

            currentModelStats = ModelStats.GetStats(session.Session);
            currentView?.SetStats(currentModelStats);

            // Uploads only when the session uses the configured signaling address, so sessions on
            // the local offline server are never posted.
            if (session.Session.SignalingUrl == XRSettings.Instance.SignalingAddress)
            {
                string rhTitle = RhinoDoc.ActiveDoc.Name ?? "Unnamed";
                string ghTitle = Instances.ActiveCanvas?.Document?.DisplayName;
                // UpdateLiveThumbnail is async void, so this call returns at its first await and
                // the upload continues in the background.
                UpdateLiveThumbnail(session.SessionId, currentModelStats, currentSessionImage, rhTitle, ghTitle);
            }
        }

        internal static QRCodeView ShowConnectionQRCode(XRSession session, bool showPlaceholder = false)
        {
            // A missing document or marker list counts as zero. The view's second argument is true
            // only when no markers are visible.
            int visibleMarkerCount = XRMarkerSelectCommand.GetVisibleMarkers(RhinoDoc.ActiveDoc)?.Count() ?? 0;

            // Close existing QR code view
            if (currentView != null)
            {
                // Only one QR view is kept; an earlier one is closed and dropped before the new
                // one is built.
                if (currentView.Visible)
                {
                    currentView.Close();
                }
                currentView = null;
            }

            ConnectionData connectData = new ConnectionData(session.RoomId);
            // The address is added to the code only when it differs from the configured default,
            // for example while the local signaling server runs, so joiners learn where to
            // connect.
            if (session.Session.SignalingUrl != XRSettings.Instance.SignalingAddress)
            {
                connectData.AddValue("h", session.Session.SignalingUrl);
            }

            string code = connectData.ToString();

            Log.LogDebug($"Showing connection QR code: {code}");

            currentView = new QRCodeView(code, visibleMarkerCount == 0, showPlaceholder);

            // With a placeholder, RunCommand captures the thumbnail later, after the connection
            // succeeds.
            if (!showPlaceholder)
            {
                UpdateSessionThumbnailAsync(session);
            }

            // Maximize and show the window
            currentView.Maximize();
            currentView.Show();

            // Close window when a user is added to the sync.
            HideOnUserConnected(currentView, session);

            return currentView;
        }


        private static void HideOnUserConnected(QRCodeView view, XRSession sync)
        {
            void handleUserConnected(XRUser arg)
            {
                // Closes the view only if the session's Enumerated flag is set at the moment a
                // user is added; otherwise the view stays open.
                if (sync.Enumerated)
                {
                    // Run on UI thread to avoid cross-thread operation exceptions
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        if (view.Visible)
                        {
                            view.Close();
                        }
                    }));
                }
            }

            // Paired with the Closing handler below, so the session does not keep calling into
            // this view after it closes.
            sync.UserAdded += handleUserConnected;

            // Unsubscribe from the UserAdded event when the window is closed
            view.Closing += (obj, arg) =>
            {
                sync.UserAdded -= handleUserConnected;
            };
        }

        /// <summary>
        /// Order of precedence: a non-empty RoomIdOverride first, then the install ID from
        /// GetDeviceId when UsePersistentRoomId is set, then the per-process RhinoSessionId.
        /// </summary>
        private static string GetRoomId()
        {
            // Prefer RoomIdOverride over other room ID settings
            if (!string.IsNullOrEmpty(XRSettings.Instance.RoomIdOverride))
            {
                return XRSettings.Instance.RoomIdOverride;
            }
            else if (XRSettings.Instance.UsePersistentRoomId)
            {
                // Use the device ID as the room ID
                return GetDeviceId() ?? RhinoSessionId;
            }
            else
            {
                return RhinoSessionId;
            }
        }

        private static string GetDeviceId()
        {
            // Get the install ID, or create it if it has not been accessed before.
            var filePath = Path.Combine(XRSettings.WorkingFolder, "install.id");

            // The file is created on first use and then reused across Rhino restarts. An empty or
            // whitespace-only file counts as missing and is overwritten with a new GUID.
            if (File.Exists(filePath))
            {
                var content = File.ReadAllText(filePath);
                if (!string.IsNullOrWhiteSpace(content))
                {
                    return content;
                }
            }

            var newId = Guid.NewGuid().ToString();
            File.WriteAllText(filePath, newId);
            return newId;
        }

        internal static ConnectionRequest GetConnectionRequest(string roomId, string sessionId)
        {
            // Every field except api_key comes from the local machine, Rhino or the plugin.
            // Building the request also creates install.id if it does not exist yet.
            return new ConnectionRequest
            {
                session_id = sessionId,
                room_id = roomId,
                device_name = Environment.UserName ?? Environment.MachineName,
                device_type = DeviceType.PC,
                device_id = GetDeviceId(), // this value is a string
                app_name = "Callaro for Rhino",
                app_version = XRPlugin.Instance.Version,
                device_model = $"Rhino {RhinoApp.Version}",
                operating_system = RuntimeInformation.OSDescription,
                api_key = null
            };
        }


        /// <summary>
        /// Posts multipart form data to ThumbnailAddress with the session ID as a query parameter,
        /// so session ID abc gives '...?session_id=abc'. The form holds the thumbnail as PNG, the
        /// optional Rhino and Grasshopper titles, and the model statistics as JSON. Any exception
        /// is caught and logged at debug level only, so callers never see upload errors.
        /// </summary>
        internal static async void UpdateLiveThumbnail(string sessionId, ModelStats stats, Bitmap image, string rhinoTitle, string ghTitle)
        {
            Log.LogDebug("Starting thumbnail update...");
            using (var ms = new MemoryStream())
            {
                try
                {
                    image.Save(ms, ImageFormat.Png);
                    Log.LogDebug("Saved bitmap...");

                    // Rewinds after Save so StreamContent reads the PNG from its first byte.
                    ms.Position = 0;

                    using (var form = new MultipartFormDataContent())
                    {
                        var fileContent = new StreamContent(ms);
                        // Each upload uses a new random file name.
                        form.Add(fileContent, "thumbnail", $"session-thumb-{Guid.NewGuid()}.png");

                        if (!string.IsNullOrEmpty(rhinoTitle))
                        {
                            form.Add(new StringContent(rhinoTitle), "primary_title");
                        }

                        if (!string.IsNullOrEmpty(ghTitle))
                        {
                            form.Add(new StringContent(ghTitle), "secondary_title");
                        }

                        var stringContent = new StringContent(stats.Serialize());
                        stringContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        form.Add(stringContent, "model_statistics");


                        var url = XRSettings.Instance.ThumbnailAddress + "?session_id=" + sessionId;

                        Log.LogDebug($"Uploading session thumbnail to {url}");

                        var response = await httpClient.PostAsync(url, form);

                        // A non-success response is logged together with its body and is not
                        // retried.
                        if (!response.IsSuccessStatusCode)
                        {
                            Log.LogDebug("Image upload failed: " + response.StatusCode);
                            var responseString = await response.Content.ReadAsStringAsync();
                            Log.LogDebug("Thumb upload response: " + responseString);
                        }
                        else
                        {
                            Log.LogDebug("Thumbnail upload complete.");
                        }
                    }
                }
                catch
                {
                    Log.LogDebug("Error during thumbnail upload.");
                }
            }
        }
    }
}
