/*
 * Serves a fixed set of local files over HTTP, each at most once, then shuts down. Serve starts an
 * HttpListener on the given prefix and runs a request loop on a separate task. Each request path
 * is looked up in the caller's dictionary, the file is read from disk and written out, and the
 * entry is removed. When the dictionary is empty the loop ends, waits a second and closes the
 * listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

using Rhino;

namespace Callaro.RhinoCore.RhinoPlugin
{
    internal class LocalFileServer
    {
        /// <summary>
        /// Pairs a file on disk with the Content-Type header sent for it.
        /// </summary>
        public readonly struct FileToServe
        {
            public readonly string ContentType;
            public readonly string LocalPath;

            public FileToServe(string localPath, string contentType)
            {
                ContentType = contentType;
                LocalPath = localPath;
            }
        }

        private static readonly ILogger Log = LogFactory.CreateLogger<LocalFileServer>();
        /// <summary>
        /// The dictionary maps URL absolute paths, such as "/model.bin", to files and is emptied by
        /// this call. The task ends once every entry has been requested, or sooner if the loop
        /// throws or is cancelled.
        /// </summary>
        public static async Task<bool> Serve(Uri hostAddress, CancellationToken token, IDictionary<string, FileToServe> pathToFileMap)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(hostAddress.ToString());
            listener.Start();
          
            // StartNew with an async lambda yields a Task of Task; Unwrap gives a task that
            // completes when the loop itself finishes, not when the lambda first yields.
            var serving = Task.Factory.StartNew(async () =>
            {
                try
                {
                    while (true)
                    {

                        var contextAsync = listener.GetContextAsync();
                        contextAsync.Wait(token);
                        var res = contextAsync.Result.Response;
                        res.AppendHeader("Access-Control-Allow-Origin", "*");
                        var path = contextAsync.Result.Request.Url.AbsolutePath;
                        Log.LogDebug($"Received connection request to {path} ({contextAsync.Result.Request.HttpMethod}).");

                        // CORS preflight requests get only the allow-origin header and do not use
                        // up a file.
                        if (contextAsync.Result.Request.HttpMethod == "OPTIONS")
                        {
                            res.Close();
                            continue;
                        }

                        if (!pathToFileMap.TryGetValue(path, out var file))
                            throw new InvalidOperationException($"Recieved a request to a file we are not serving ({path})");
                        // Because the entry is removed, a repeat request for the same path reaches
                        // the throw above.
                        pathToFileMap.Remove(path);

                        var fileContents = File.ReadAllBytes(file.LocalPath);
                        res.ContentLength64 = fileContents.Length;
                        res.ContentType = file.ContentType;
                        res.OutputStream.WriteAsync(fileContents, 0, fileContents.Length).Wait(token);
                        res.Close();
                        Log.LogDebug($"Served file of {fileContents.Length} bytes.");

                        if (pathToFileMap.Count == 0)
                            break;
                    }
                    Log.LogDebug("All files have been served. Closing server.");
                    // This is useful if the request hit Rhino, rather than our internalserver, that we have some extra time before shutdown.
                    await Task.Delay(1000);
                }
                finally
                {
                    // This does call .Dispose()
                    listener.Close();
                }
            }, token).Unwrap();

            await serving;
            return serving.IsCompleted && !serving.IsFaulted && !serving.IsCanceled;
        }
    }
}
