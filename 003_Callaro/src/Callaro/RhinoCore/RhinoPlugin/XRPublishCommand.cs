/*
 * Packages the current session's model to a temporary file, captures a thumbnail of the active
 * view, and hands both to a browser page. It does this by opening the publishing address with a
 * query that points back at a short-lived local file server. RunCommand drives the whole flow on
 * the UI thread. It polls first the serialization task and then the server task with
 * RhinoApp.Wait, so Rhino stays responsive while the prompt shows progress. The session is taken
 * from XRSession.Instance, or created just for this publish and disposed afterwards.
 */
using Eto.Forms;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;

namespace Callaro.RhinoCore.RhinoPlugin
{
    public class XRPublishCommand : Rhino.Commands.Command
    {
        public XRPublishCommand()
        {
            Instance = this;
        }

        public static XRPublishCommand Instance { get; private set; }

        public override string EnglishName => "XRPublish";

        private static readonly ILogger Log = LogFactory.CreateLogger<XRPublishCommand>();

        /// <summary>
        /// Returns false as soon as one document holds geometry and either has no properties or has
        /// the default type. Documents of any other type are ignored, so a session holding only
        /// those counts as empty, and a session with no documents returns true.
        /// </summary>
        private static bool IsEmpty(Session session)
        {
            foreach (DocumentManager manager in session.GetDocuments())
            {
                var type = manager.Document.Properties?.Type ?? default(Schema.DocumentType);
                if (type == default(Schema.DocumentType) && manager.Document.Geometry.Count > 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Renders the active view of the active document to a 640 by 640 bitmap with a transparent
        /// background and no grid or axes. XRStartCommand uses it for session thumbnails as well,
        /// and both callers dispose the returned bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap CaptureThumbnail()
        {
            var capture = new ViewCapture
            {
                TransparentBackground = true,
                DrawAxes = false,
                DrawGridAxes = false,
                DrawGrid = false,
                Height = 640,
                Width = 640,
                ScaleScreenItems = false
            };

            return capture.CaptureToBitmap(RhinoDoc.ActiveDoc.Views.ActiveView);
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var session = XRSession.Instance;
            // Remembers whether the session was created here, so that only a session made for this
            // publish is disposed on the way out.
            var createdSession = session == null;
            if (createdSession)
            {
                session = new XRSession(null, null, null);
            }

            // This check runs before anything is written to disk, and an empty model ends the
            // command with Cancel rather than Failure.
            if (IsEmpty(session.Session))
            {
                MessageBox.Show("This model does not contain any geometry suitable for publishing. Please try again.",
                    "No Geometry", MessageBoxType.Information);
                if (createdSession) session.Dispose();
                return Result.Cancel;
            }

            // Both files sit in a temp folder under the working folder and have fixed names, so
            // each publish overwrites the files of the previous one.
            var modelPath = Path.Combine(XRSettings.WorkingFolder, "temp", "model.fgx");
            var thumbnailPath = Path.Combine(XRSettings.WorkingFolder, "temp", "thumb.png");

            if (!Directory.Exists(Path.GetDirectoryName(modelPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(modelPath));
            }

            using (var thumbnail = CaptureThumbnail())
            {
                thumbnail.Save(thumbnailPath, ImageFormat.Png);

                try
                {
                    // Set while packaging and serving, and cleared again in the finally block
                    // whatever the outcome.
                    DocumentWatcher.IsInPublishWorkflow = true;

                    using (var stream = new FileStream(modelPath, FileMode.Create))
                    {
                        // Serialization runs as a task, and the loop below pumps Rhino's message
                        // queue with RhinoApp.Wait until that task completes.
                        var saveTask = Serialization.Save(session.Session, stream);
                        RhinoApp.SetCommandPrompt("Packaging...");
                        while (!saveTask.IsCompleted)
                        {
                            RhinoApp.Wait();
                        }

                        // A model that failed to package is not served.
                        if (saveTask.IsFaulted)
                        {
                            Log.LogWarning(
                                "Packaging failed. If issues persist, please contact support with the following message: \n" +
                                saveTask.Exception?.ToString());
                            return Result.Failure;
                        }
                    }

                    // The browser page fetches the model and image back from this local address,
                    // so the same base URI feeds both the query and the server below.
                    var serverAddress = new Uri("http://localhost:9099");
                    var os = "windows";
                    const uint binaryVersion = 1;

                    var parameters = new Dictionary<string, string>
                    {
                        { "model_uri", new Uri(serverAddress, "/model").ToString() },
                        { "image_uri", new Uri(serverAddress, "/image").ToString() }
                    };
                    // For a document named Bracket.3dm the name parameter becomes Bracket, and an
                    // unsaved document is sent as Unnamed.
                    parameters.Add("name", (RhinoDoc.ActiveDoc.Name ?? "Unnamed").Replace(".3dm", ""));
                    parameters.Add("source", "rhino");
                    parameters.Add("rhino_version", RhinoApp.Version.ToString());
                    parameters.Add("plugin_version", XRPlugin.Instance.Version);
                    parameters.Add("binary_version", binaryVersion.ToString());
                    parameters.Add("os", os);

                    // Each value is escaped with Uri.EscapeDataString, so a name such as My Part
                    // is sent as My%20Part; the keys are used as they are.
                    var query = string.Join("&",
                        parameters.Select(kvp => kvp.Key + "=" + Uri.EscapeDataString(kvp.Value)));
                    var url = XRSettings.PublishingAddress + "?" + query;

                    RhinoApp.WriteLine("Launching " + url);
                    RhinoCore.Utils.StartProcess(url);

                    using (var cts = new CancellationTokenSource())
                    {
                        // The server gets 20 seconds in total to deliver both files, and pressing
                        // Escape cancels the same token sooner.
                        cts.CancelAfter(20000);

                        var serveTask = LocalFileServer.Serve(serverAddress, cts.Token,
                            new Dictionary<string, LocalFileServer.FileToServe>
                            {
                                { "/model", new LocalFileServer.FileToServe(modelPath, "callaro/fgx") },
                                { "/image", new LocalFileServer.FileToServe(thumbnailPath, "image/png") }
                            });

                        var stopwatch = new Stopwatch();
                        stopwatch.Start();

                        void OnEscapePressed(object sender, EventArgs e) => cts.Cancel();

                        RhinoApp.EscapeKeyPressed += OnEscapePressed;

                        // Polling stops as soon as the token is cancelled, even if the server task
                        // has not yet observed the cancellation.
                        while (!serveTask.IsCompleted && !cts.IsCancellationRequested)
                        {
                            RhinoApp.SetCommandPrompt("Publishing... Press esc to cancel... " +
                                                      $"{stopwatch.Elapsed.TotalSeconds:F2}s");
                            RhinoApp.Wait();
                        }

                        // The handler is detached before any of the returns below, so that later
                        // Escape presses no longer reach this token source.
                        RhinoApp.EscapeKeyPressed -= OnEscapePressed;

                        if (serveTask.IsFaulted)
                        {
                            Log.LogWarning(
                                "Publishing failed. If issues persist, please contact support with the following message: \n" +
                                serveTask.Exception?.ToString());
                            return Result.Failure;
                        }

                        // Faults are checked first, so an error is reported as Failure even when
                        // the timeout has also fired.
                        if (serveTask.IsCanceled || cts.IsCancellationRequested)
                        {
                            Log.LogInformation("Publishing cancelled.");
                            return Result.Cancel;
                        }

                        // Once the task finished without a fault or cancellation, the server's
                        // boolean result decides between Success and Failure.
                        if (serveTask.Result)
                        {
                            Log.LogInformation("Publish complete.");
                            return Result.Success;
                        }

                        Log.LogWarning("Publish failed.");
                        return Result.Failure;
                    }
                }
                finally
                {
                    DocumentWatcher.IsInPublishWorkflow = false;

                    if (createdSession)
                    {
                        XRSession.Instance.Dispose();
                    }

                    // The packaged model is removed after every attempt, including failed and
                    // cancelled ones.
                    if (File.Exists(modelPath))
                    {
                        File.Delete(modelPath);
                    }
                }
            }
        }
    }
}
