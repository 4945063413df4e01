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
            process.StartInfo = info;
            return process.Start();
        }

    }
}
