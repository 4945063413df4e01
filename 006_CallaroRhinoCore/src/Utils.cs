using System.Diagnostics;

using Rhino;
using Grasshopper;
using Grasshopper.Kernel;

namespace Callaro.RhinoCore
{
    using Microsoft.Extensions.Logging;
    internal static class Utils
    {

        /// <summary>
        /// Launches the target through the system shell, so a URL opens in the default handler.
        /// Returns false when no new process is started.
        /// </summary>
        public static bool StartProcess(string url)
        {
            Process process = new Process();
            ProcessStartInfo info = new ProcessStartInfo()
            {
                UseShellExecute = true,
                FileName = url
            };
            // Mono on Linux finds xdg-open for a shell execute but never starts it: start the desktop's opener itself.
            if (System.Environment.OSVersion.Platform == System.PlatformID.Unix)
                info = new ProcessStartInfo("xdg-open", "\"" + url + "\"");
            process.StartInfo = info;
            return process.Start();
        }

    }
}
