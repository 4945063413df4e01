/*
 * Stops whatever XR networking is active: first the local signaling server if it is running, then
 * the current XRSession.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Grasshopper;
using Microsoft.Extensions.Logging;
using Callaro.Networking;

namespace Callaro.RhinoCore.RhinoPlugin
{
    public class XRStopCommand : Command
    {
        public XRStopCommand()
        {
            Instance = this;
        }

        public static XRStopCommand Instance { get; private set; }
        private static readonly ILogger Log = LogFactory.CreateLogger<XRStopCommand>();

        public override string EnglishName
        {
            get { return "XRStop"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The server is shut down regardless of whether a session exists.
            if (LocalSignalingServer.IsRunning)
            {
                LocalSignalingServer.Shutdown();
            }

            // Returns Failure when there is no session, even if a local server was just shut down.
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
