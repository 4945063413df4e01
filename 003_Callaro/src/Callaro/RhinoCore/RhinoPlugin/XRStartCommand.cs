/*
 * Starts a new collaborative session, or re-displays the running one, and presents its connection
 * QR window. RunCommand first decides what to do with any session held in XRSession.Instance, and
 * in scripted mode it can start the local signaling server. It then builds a new XRSession and
 * connects it, polling on the UI thread until a continuation records the outcome in a shared
 * result. ShowConnectionQRCode opens the window, fetches a quick-link code over HTTP, schedules
 * the window to close before that code expires, and closes it when a user joins. After a
 * successful connection a thumbnail and model statistics are captured, shown in the window, and
 * uploaded for sessions on the online signaling address.
 */
using Eto.Forms;
using Callaro.Networking;
using Callaro.RhinoCore.RhinoPlugin.UI;
using Grasshopper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Callaro.RhinoCore.RhinoPlugin
{
    public class XRStartCommand : Rhino.Commands.Command
    {
        public XRStartCommand()
        {
            Instance = this;
        }

        public static XRStartCommand Instance { get; private set; }

        public override string EnglishName => "XRStart";

        private static readonly ILogger Log = LogFactory.CreateLogger("XRStartCommand");

        /// <summary>
        /// A single client is shared by the link lookup and the thumbnail upload for the life of
        /// the process.
        /// </summary>
        private static HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Generated once per process. It serves as the room id unless an override or a persistent
        /// id applies, so sessions started in the same Rhino run reuse the same room.
        /// </summary>
        public static string RhinoSessionId = Guid.NewGuid().ToString();

        /// <summary>
        /// The bitmap currently shown in the QR window; each thumbnail update disposes it and
        /// replaces it.
        /// </summary>
        private static System.Drawing.Bitmap currentSessionImage;

        private static ModelStats currentModelStats;
        /// <summary>
        /// Only one QR window is tracked at a time, and opening another closes this one first.
        /// </summary>
        private static QRCodeView currentView;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var session = XRSession.Instance;

            if (session != null)
            {
                var alreadyRunning = true;
                // The option pair maps false to StartNewSession and true to ShowConnectionCode,
                // with true as the default, so simply accepting the prompt re-shows the code for
                // the running session.
                if (RhinoGet.GetBool("A session is already running. What would you like to do?", true,
                        "StartNewSession", "ShowConnectionCode", ref alreadyRunning) == Result.Cancel)
                {
                    return Result.Cancel;
                }

                if (alreadyRunning)
                {
                    ShowConnectionQRCode(XRSession.Instance);
                    return Result.Success;
                }

                // Starting over also shuts down the local signaling server. A new interactive
                // session therefore goes online unless a scripted run starts the local server
                // again.
                if (LocalSignalingServer.IsRunning)
                {
                    LocalSignalingServer.Shutdown();
                }

                session.Dispose();
                session = null;
            }

            // Only scripted runs are asked about offline mode. Choosing Offline starts the local
            // signaling server if it is not already running, and a failed start ends the command
            // with Failure.
            if (mode == RunMode.Scripted)
            {
                var onlineMode = true;
                if (RhinoGet.GetBool("Run the session in online mode?", true, "Offline", "Online", ref onlineMode) ==
                    Result.Cancel)
                {
                    return Result.Cancel;
                }

                if (!onlineMode && !LocalSignalingServer.IsRunning && !LocalSignalingServer.StartServer())
                {
                    Log.LogWarning("Something went wrong while attempting to run in offline mode.");
                    return Result.Failure;
                }
            }

            // Interactive runs use the local server only if one is already running at this point.
            var usesLocalServer = LocalSignalingServer.IsRunning;
            var signalingUrl = usesLocalServer
                ? LocalSignalingServer.GetConnectionAddress()
                : XRSettings.SignalingAddress;

            session = new XRSession(GetRoomId(), Guid.NewGuid().ToString(), signalingUrl);

            // Result.Nothing means the outcome is not known yet; the continuation below replaces
            // it, and the wait loop polls for that change.
            Result result = Result.Nothing;

            // When the state becomes Closed, the handler disposes the session; every other state
            // is only logged, in lower case.
            session.Session.StateChanged += (obj, arg) =>
            {
                if (arg.Session.State == SessionState.Closed)
                {
                    session.Dispose();
                    Log.LogInformation("Session disconnected.");
                }
                else
                {
                    Log.LogInformation("Session is " + arg.Session.State.ToString().ToLower());
                }
            };

            QRCodeView view = null;

            // In interactive mode the QR window opens straight away with placeholder content,
            // before the connection is attempted.
            if (mode == RunMode.Interactive)
            {
                view = ShowConnectionQRCode(session, true);
            }

            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    // The connection gets 30 seconds, and pressing Escape cancels the same token
                    // earlier.
                    cts.CancelAfter(TimeSpan.FromSeconds(30));

                    // A using statement accepts null, so the certificate helper is created and
                    // disposed only for the local server, and it stays in scope for the whole wait
                    // loop.
                    using (usesLocalServer ? new Utils.AcceptCertificate() : null)
                    {
                        var connectionTask = session.Session.Connect(GetConnectionRequest(session.RoomId, session.SessionId), cts.Token).
                        ContinueWith((task) => {
                            if (task.IsCanceled)
                            {
                                Log.LogInformation("Connection cancelled.");
                                result = Result.Cancel;
                                session.Dispose();
                                return;
                            }

                            if (task.IsFaulted)
                            {
                                Log.LogError(
                                    "An exception occurred while attempting to connect. Please check your internet connection, and contact support if issues persist.");
                                result = Result.Failure;
                                session.Dispose();
                                return;
                            }

                            if (!task.Result)
                            {
                                Log.LogError(
                                    "Failed to connect to session. Please check your internet connection, and contact support if issues persist.");
                                result = Result.Failure;
                                session.Dispose();
                                return;
                            }

                            result = Result.Success;
                        }
                        );

                        var stopwatch = new Stopwatch();
                        stopwatch.Start();

                        void OnEscapePressed(object sender, EventArgs e) => cts.Cancel();

                        RhinoApp.EscapeKeyPressed += OnEscapePressed;

                        // The loop ends once the continuation has written a result, or once the
                        // token is cancelled by the timeout or by Escape.
                        while (result == Result.Nothing && !cts.IsCancellationRequested)
                        {
                            RhinoApp.SetCommandPrompt("Starting session... Press esc to cancel... " +
                                                      $"{stopwatch.Elapsed.TotalSeconds:F2}s");
                            RhinoApp.Wait();
                        }

                        RhinoApp.EscapeKeyPressed -= OnEscapePressed;
                    }

                    return result;
                }
            }
            finally
            {
                // Only a window that is still visible is touched. On Success the thumbnail and
                // stats are captured and the main content replaces the placeholder; otherwise the
                // window is closed.
                if (view != null && view.Visible)
                {
                    if (result == Result.Success)
                    {
                        UpdateSessionThumbnailAsync(session);
                        view.ShowMainContent();
                    }
                    else view.Close();
                }
            }
        }

        /// <summary>
        /// Captures a new thumbnail and the model statistics on the calling thread, disposing the
        /// previous bitmap first, and pushes both into the current QR window if one exists. The
        /// upload through UpdateLiveThumbnail is started without being awaited, and only for
        /// sessions on the online signaling address, so local sessions upload nothing.
        /// </summary>
        private static void UpdateSessionThumbnailAsync(XRSession session)
        {
            currentSessionImage?.Dispose();
            currentSessionImage = XRPublishCommand.CaptureThumbnail();
            currentView?.SetImage(currentSessionImage);

            currentModelStats = ModelStats.GetStats(session.Session);
            currentView?.SetStats(currentModelStats);

            if (session.Session.SignalingUrl == XRSettings.SignalingAddress)
            {
                var rhinoTitle = RhinoDoc.ActiveDoc.Name ?? "Unnamed";
                var ghTitle = Instances.ActiveCanvas?.Document?.DisplayName;

                UpdateLiveThumbnail(session.SessionId, currentModelStats, currentSessionImage, rhinoTitle, ghTitle);
            }
        }

        /// <summary>
        /// Closes any earlier QR window before creating the new one. The constructor flag is true
        /// when there are no visible markers, including when the lookup returns null. The
        /// quick-link request runs in the background, and its result is applied on the UI thread
        /// only if this particular window is still open. With showPlaceholder false the thumbnail
        /// is captured at once; with true, RunCommand captures it after connecting.
        /// </summary>
        internal static QRCodeView ShowConnectionQRCode(XRSession session, bool showPlaceholder = false)
        {
            var markers = XRMarkerSelectCommand.GetVisibleMarkers(RhinoDoc.ActiveDoc);
            var markerCount = markers?.Count() ?? 0;

            if (currentView != null)
            {
                if (currentView.Visible) currentView.Close();
                currentView = null;
            }

            var connectionString = session.GetConnectionString();
            Log.LogDebug("Showing connection QR code: " + connectionString);

            currentView = new QRCodeView(connectionString, markerCount == 0, showPlaceholder);
            // The local copy ties the callback to this window rather than to whichever window
            // currentView holds when the link arrives.
            var view = currentView;
            GetSessionLink(session.RoomId).ContinueWith(task =>
            {
                // A failed or cancelled lookup, including the HttpRequestException thrown on a
                // non-success status, simply leaves the window without a quick-link code.
                if (!task.IsCompleted || task.IsCanceled || task.IsFaulted)
                {
                    return;
                }

                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (view.IsDisposed || !view.Visible)
                    {
                        return;
                    }

                    view.SetQuickLinkCode(task.Result.link_id);

                    // expires_at is read as milliseconds since the Unix epoch and compared against
                    // the current UTC time.
                    var expiryTime = new DateTime(1970, 1, 1).AddMilliseconds(task.Result.expires_at);
                    var utcNow = DateTime.UtcNow;

                    if (expiryTime < utcNow)
                    {
                        Log.LogError("Quick link code had expired before being shown! Please contact support if issues persist.");
                        view.Close();
                        return;
                    }

                    // The window closes ten seconds before the code expires. A code valid for
                    // another 5 minutes gives a delay of 4 minutes 50 seconds, while a code with 6
                    // seconds left gives minus 4 seconds and closes the window at once.
                    CloseWindowAfterDelay(view, (expiryTime - utcNow) - TimeSpan.FromSeconds(10));
                }));
            });

            if (!showPlaceholder)
            {
                UpdateSessionThumbnailAsync(session);
            }
            currentView.Show();
            HideOnUserConnected(currentView, session);
            return currentView;
        }

        /// <summary>
        /// Async void: a cancelled delay is handled here, and in finally the close handler is
        /// detached and the token disposed. A duration below zero closes the window at once.
        /// </summary>
        private static async void CloseWindowAfterDelay(Window window, TimeSpan duration)
        {
            var cts = new CancellationTokenSource();

            // Closing the window by any other route cancels the pending delay, so the expiry close
            // is skipped entirely.
            EventHandler<EventArgs> onClosed = (obj, arg) => { cts.Cancel(); };
            window.Closed += onClosed;

            try
            {
                await Task.Delay(duration > TimeSpan.Zero ? duration : TimeSpan.Zero, cts.Token);
                // The close is marshalled to the UI thread, because the code after the await is
                // not guaranteed to resume there.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (window.IsDisposed || !window.Visible)
                    {
                        return;
                    }
                    Log.LogInformation("QR Window closed due to link expiration.");
                    window.Close();
                }));
            }
            catch (Exception ex) when (ex is TaskCanceledException || ex is OperationCanceledException)
            {
                return;
            }
            finally
            {
                window.Closed -= onClosed;
                cts.Dispose();
            }
        }

        /// <summary>
        /// Closes the window on the UI thread when a user is added, but users added while
        /// Enumerated is false are ignored. The handler is detached as soon as the window starts
        /// closing, whether this handler, link expiry or the user closed it.
        /// </summary>
        private static void HideOnUserConnected(QRCodeView view, XRSession sync)
        {
            void OnUserAdded(XRUser? arg)
            {
                if (sync.Enumerated)
                {
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        if (view.Visible) view.Close();
                    });
                }
            }

            sync.UserAdded += OnUserAdded;

            view.Closing += (obj, arg) => { sync.UserAdded -= OnUserAdded; };
        }

        /// <summary>
        /// An override always wins. Otherwise a persistent id ties the room to this installation,
        /// falling back to the per-process id if none comes back; when persistent ids are off, the
        /// per-process id is used.
        /// </summary>
        private static string GetRoomId()
        {
            if (!string.IsNullOrEmpty(XRSettings.RoomIdOverride))
                return XRSettings.RoomIdOverride;

            if (XRSettings.UsePersistentRoomId)
                return GetDeviceId() ?? RhinoSessionId;

            return RhinoSessionId;
        }

        /// <summary>
        /// Reads the id stored in install.id in the working folder. A missing, empty or
        /// whitespace-only file gets a fresh GUID written to it, so the id survives restarts.
        /// GetConnectionRequest also calls this, so the file is created on every connection even
        /// when persistent room ids are off.
        /// </summary>
        private static string? GetDeviceId()
        {
            var workingFolder = XRSettings.WorkingFolder;
            var idPath = Path.Combine(workingFolder, "install.id");
            if (File.Exists(idPath))
            {
                var read = File.ReadAllText(idPath);
                if (!string.IsNullOrWhiteSpace(read))
                    return read;
            }

            var guid = Guid.NewGuid().ToString();
            File.WriteAllText(idPath, guid);

            return guid;
        }

        internal static ConnectionRequest GetConnectionRequest(string roomId, string sessionId)
        {
            return new ConnectionRequest
            {
                session_id = sessionId,
                room_id = roomId,
                device_name = Environment.UserName ?? Environment.MachineName,
                device_type = Schema.DeviceType.Rhino,
                device_id = GetDeviceId(),
                app_name = "Callaro for Rhino",
                app_version = XRPlugin.Instance.Version,
                device_model = $"Rhino {RhinoApp.Version}",
                operating_system = RuntimeInformation.OSDescription,
                api_key = null
            };
        }

        /// <summary>
        /// A non-success status throws HttpRequestException, and parse errors are rethrown after
        /// logging, so callers see a faulted task rather than a null result.
        /// </summary>
        internal static async Task<ServerLinkResponse> GetSessionLink(string roomId)
        {
            Log.LogDebug("Retrieving session quick link from " + roomId);
            var response = await httpClient.GetAsync(XRSettings.LinkAddress + "?room_id=" + roomId + "&type=room");
            if (!response.IsSuccessStatusCode)
            {
                Log.LogError(
                    $"Unable to retrieve session quick link for room {roomId}. {response.ReasonPhrase} ({response.StatusCode})");
                throw new HttpRequestException("Non-success status code attempting to retrieve session link.");
            }

            try
            {
                var result = JsonConvert.DeserializeObject<ServerLinkResponse>(await response.Content.ReadAsStringAsync());
                return result;
            }
            catch (Exception e)
            {
                Log.LogError("An exception occurred while parsing a session link.");
                Log.LogDebug(e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Uploads the thumbnail, titles and statistics as multipart form data without the caller
        /// waiting. Exceptions raised inside the upload are caught and logged only at debug level.
        /// </summary>
        internal static async void UpdateLiveThumbnail(string sessionId, ModelStats stats, System.Drawing.Bitmap image,
            string? rhinoTitle, string? ghTitle)
        {
            Log.LogDebug("Starting thumbnail update...");

            using (var ms = new MemoryStream())
            {
                try
                {
                    image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    Log.LogDebug("Saved bitmap...");

                    // Rewinds the stream after saving, so the StreamContent sends the PNG from its
                    // first byte instead of an empty body.
                    ms.Position = 0;

                    using (var form = new MultipartFormDataContent())
                    {
                        form.Add(new StreamContent(ms), "thumbnail", $"session-thumb-{Guid.NewGuid()}.png");
                        // A null or empty title is left out of the form entirely.
                        if (!string.IsNullOrEmpty(rhinoTitle)) form.Add(new StringContent(rhinoTitle), "primary_title");
                        if (!string.IsNullOrEmpty(ghTitle)) form.Add(new StringContent(ghTitle), "secondary_title");

                        // The statistics are sent as a part named model_statistics, marked with
                        // the JSON content type.
                        var statsString = new StringContent(stats.Serialize());
                        statsString.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                        form.Add(statsString, "model_statistics");

                        var url = XRSettings.ThumbnailAddress + "?session_id=" + sessionId;

                        Log.LogDebug("Uploading session thumbnail to " + url);
                        var response = await httpClient.PostAsync(url, form);
                        if (response.IsSuccessStatusCode != true)
                        {
                            Log.LogDebug("Image upload failed: " + response.StatusCode);
                            var content = await response.Content.ReadAsStringAsync();
                            Log.LogDebug("Thumb upload response: " + content);
                            return;
                        }
                        else
                        {
                            Log.LogDebug("Thumbnail upload complete.");
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogDebug("Error during thumbnail upload.");
                }
            }
        }
    }
}
