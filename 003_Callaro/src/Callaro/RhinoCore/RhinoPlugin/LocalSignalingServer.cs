/*
 * Keeps at most one LocalServer in a static field, so the rest of the plugin can start, stop or
 * query the offline host. The field is null whenever no server is running.
 */
using Microsoft.Extensions.Logging;
using Rhino;

namespace Callaro.RhinoCore.RhinoPlugin
{
    internal static class LocalSignalingServer
    {
        static readonly ILogger Log = LogFactory.CreateLogger("LocalSignalingServer");

        static LocalServer localServer;

        public static string GetConnectionAddress()
        {
            return localServer?.GetConnectionAddress();
        }

        public static bool IsRunning => localServer != null;

        /// <summary>
        /// Clears the field even when no server exists.
        /// </summary>
        public static void Shutdown()
        {
            localServer?.Stop();
            localServer = null;
        }

        /// <summary>
        /// Any running server is stopped first. If Start throws, the exception is logged, the field
        /// is cleared so IsRunning reports false, and false is returned.
        /// </summary>
        public static bool StartServer()
        {
            // This will lead to the old server being shutdown when relocalising.
            if (localServer != null)
            {
                localServer.Stop();
                localServer = null;
                Log.LogInformation("Offline host stopped.");
            }

            localServer = new LocalServer();

            RhinoApp.SetCommandPrompt("Starting offline host...");

            try
            {
                localServer.Start(9090);
            }
            catch (System.Exception e)
            {
                Log.LogError("Failed to start offline host");
                Log.LogError(e.ToString());
                localServer = null;
                return false;
            }

            Log.LogInformation($"Offline host started: {localServer.GetConnectionAddress()}");

            return true;
        }
    }
}
