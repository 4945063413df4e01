/*
 * Ends collaboration by shutting down the local signaling server if it is running and then
 * disposing the current session, returning Success only when there was a session to stop.
 */
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Commands;

namespace Callaro.RhinoCore.RhinoPlugin
{
    public class XRStopCommand : Command
    {
        public XRStopCommand()
        {
            Instance = this;
        }

        public static XRStopCommand Instance { get; private set; }

        public override string EnglishName => "XRStop";

        private static readonly ILogger Log = LogFactory.CreateLogger<XRStopCommand>();

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The local server is shut down even when no session exists, and the command still
            // returns Failure in that case.
            if (LocalSignalingServer.IsRunning)
            {
                LocalSignalingServer.Shutdown();
            }

            if (XRSession.Instance != null)
            {
                XRSession.Instance.Dispose();
                Log.LogInformation("XR session stopped.");
                return Result.Success;
            }

            Log.LogInformation("No XR session found to stop.");

            return Result.Failure;
        }
    }
}
