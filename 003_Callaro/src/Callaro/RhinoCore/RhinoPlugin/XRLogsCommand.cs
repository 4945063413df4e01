/*
 * Rhino command XRLogs offers three options for the current log: open the log folder, open the
 * latest log file, or post the log's text to a report endpoint. Paths come from Logger.LogFolder
 * and Logger.LogFileName. Submission reads the file and builds a URL from
 * XRSettings.LogReportAddress plus the query string of a connection request. It then keeps Rhino's
 * message loop running until the HTTP post completes.
 */
using System;
using System.IO;
using System.Net.Http;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Microsoft.Extensions.Logging;
using Callaro.RhinoCore.RhinoPlugin;

namespace Callaro.RhinoCore.RhinoPlugin
{
    public class XRLogsCommand : Command
    {
        private static readonly ILogger Log = LogFactory.CreateLogger<XRLogsCommand>();

        /// <summary>
        /// Each construction overwrites the static Instance with the newest object.
        /// </summary>
        public XRLogsCommand()
        {
            Instance = this;
        }

        public static XRLogsCommand Instance { get; private set; }

        public override string EnglishName => "XRLogs";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetOption go = new GetOption();
            var openLatestOption = go.AddOption("OpenLatest");
            var openFolderOption = go.AddOption("OpenFolder");
            var submitOption = go.AddOption("SubmitReport");

            go.SetCommandPrompt("Logs");

            // Any result other than a chosen option, such as cancelling the prompt, falls through
            // and returns Success.
            var res = go.Get();
            if (res == Rhino.Input.GetResult.Option)
            {
                var option_idx = go.OptionIndex();

                if (option_idx == openFolderOption)
                {
                    Log.LogDebug($"Opening logs folder: {Logger.LogFolder}");
                    RhinoCore.Utils.StartProcess(Logger.LogFolder);
                    return Result.Success;
                }
                // Unlike OpenFolder, this branch does not return early but reaches the same
                // Success below.
                if (option_idx == openLatestOption)
                {
                    Log.LogDebug("Opening latest log.");
                    RhinoCore.Utils.StartProcess(System.IO.Path.Combine(Logger.LogFolder, Logger.LogFileName));
                }
                else if (option_idx == submitOption)
                {
                    return SubmitLog();
                }
            }
            return Result.Success;
        }

        private static Result SubmitLog()
        {
            var file = System.IO.Path.Combine(Logger.LogFolder, Logger.LogFileName);

            string logData = null;
            try
            {
                logData = ReadFile(file);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"Unable to read log file: {e.Message}");
                return Result.Failure;
            }

            RhinoApp.SetCommandPrompt("Submitting log...");

            // Both arguments are null; only the resulting query string is used, appended after
            // '?'.
            var query = XRStartCommand.GetConnectionRequest(null, null);
            var url = $"{XRSettings.LogReportAddress}?{query.ToQueryString()}";
            using (var client = new HttpClient())
            {
                var content = new StringContent(logData);
                var post = client.PostAsync(url, content);
                // Polling with RhinoApp.Wait lets Rhino keep processing its events while the post
                // is in flight, instead of blocking on the task.
                while (!post.IsCompleted)
                {
                    RhinoApp.Wait();
                }
                if (post.IsCanceled)
                    return Result.Cancel;
                if (post.IsFaulted)
                {
                    RhinoApp.WriteLine("Something went wrong while submitting this report. Please open the logs folder manually and attach in an email to support@vendor.example");
                    return Result.Failure;
                }
                // Reached only when the post completed normally; a non-success status is reported
                // with its code and returns Failure.
                var response = post.Result;
                if (response.IsSuccessStatusCode)
                {
                    RhinoApp.WriteLine($"Report recieved. {response.Content.ReadAsStringAsync().Result}");
                    return Result.Success;
                }
                else
                {
                    RhinoApp.WriteLine($"Unable to submit report ({response.StatusCode}). If issues persist, please email support@vendor.example directly.");
                    return Result.Failure;
                }
            }
        }

        private static string ReadFile(string path)
        {
            // FileShare.ReadWrite lets the file open even while other handles have it open for
            // reading or writing.
            using (var logFile = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(logFile))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
