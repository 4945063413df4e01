using System;
using System.Reflection;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Callaro;
using Callaro.RhinoCore.RhinoPlugin;
using Rhino;
using Rhino.Runtime;

// One Rhino, one document, one running session: the tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The plug-in loaded once as Rhino loads it (the start's way), with every address on 127.0.0.1:
/// signaling on the core library's own LocalServer, the web services on their stand-in (stubs/WebServices,
/// data in <see cref="WebData"/>), LAN discovery off.
/// </summary>
static class PluginHost
{
    static readonly object gate = new object();
    static bool loaded;
    public static LocalServer Signaling;
    public static string SignalingUrl;
    public static string WebBase;
    public static string WebData = Path.Combine(Path.GetTempPath(), "callaro-web-" + Guid.NewGuid().ToString("N"));

    public static PersistentSettings Settings => PersistentSettings.FromPlugInId(new Guid("468A328B-20D9-494B-B9E1-CBE9F827D3A2"));

    /// <summary>Starts the web services stand-in, then loads the plug-in (once).</summary>
    public static void Load()
    {
        lock (gate)
        {
            if (loaded) return;
            var port = Wait.FreePort();
            Signaling = new LocalServer();
            Signaling.Start(port);
            SignalingUrl = $"ws://127.0.0.1:{port}/signal";
            Settings.SetString("SignalingAddress", SignalingUrl);
            Settings.SetBool("LocalSessionDiscovery", false);
            var webPort = Wait.FreePort();
            WebBase = $"http://127.0.0.1:{webPort}";
            // In this process, so it ends with the test run.
            var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/WebServices/bin/Debug/WebServices.exe"));
            var main = Assembly.LoadFrom(exe).GetType("WebServices").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            new Thread(() => main.Invoke(null, new object[] { new[] { webPort.ToString(), WebData } })) { IsBackground = true }.Start();
            for (var tries = 0; ; tries++)
                try { using (new TcpClient("127.0.0.1", webPort)) break; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            foreach (var (key, path) in new[] { ("PublishingAddress", "/publish"), ("LogReportAddress", "/api/logs"),
                ("ThumbnailAddress", "/api/sessions/thumbnail"), ("LinkAddress", "/api/links/create"),
                ("QRMarkersAddress", "/markers"), ("PackageFeedAddress", ""), ("UpdateAddress", "/api/downloads/rhino") })
                Settings.SetString(key, WebBase + path);
            StandInHost.NewDocument();
            StandInHost.LoadPlugIn(typeof(XRPlugin).Assembly);
            loaded = true;
        }
    }
}
