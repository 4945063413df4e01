/*
 * Drives the loaded plug-in through its commands the way a command line does, checking sessions,
 * markers, document and object properties, the settings file and the panel. Each test calls
 * PluginHost.Load, which loads the plug-in only once per run, and most start from
 * NoSessionNewDocument, so a session left by an earlier test is stopped and a fresh document is
 * active. Answers to prompts are queued with StandInHost.TypeLine before RunCommand reads them, so
 * their order must match the order in which the command asks. Tests that change shared settings
 * such as SignalingAddress restore them in finally blocks, because all tests share one host and
 * the assembly turns off parallel tests. Device-side checks join the room named by the scanned
 * code through Views.Device and read what the device holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Callaro;
using Callaro.RhinoCore;
using Callaro.RhinoCore.RhinoPlugin;
using Callaro.RhinoCore.RhinoPlugin.UI;
using Callaro.Schema;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;
using DisplayMode = Callaro.RhinoCore.DisplayMode;
using InteractionType = Callaro.RhinoCore.InteractionType;

/// <summary>The jobs of issue 4, run as the start runs them: command lines on the loaded plug-in.</summary>
public class RhinoPluginJobTests
{
    /// <summary>
    /// Every address setting the plug-in reads. They are copied into the second application domain,
    /// and they are saved and restored around the settings-file test so later tests still reach the
    /// local servers.
    /// </summary>
    static readonly string[] Addresses = { "SignalingAddress", "PublishingAddress", "LogReportAddress", "ThumbnailAddress",
        "LinkAddress", "QRMarkersAddress", "PackageFeedAddress", "UpdateAddress" };
    /// <summary>
    /// The folder that holds settings.json, under the roaming application data folder.
    /// </summary>
    static readonly string WorkingFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Callaro", "XR", "Rhino");

    /// <summary>The loaded plug-in with no session running (an earlier test may have left one) and a new document.</summary>
    static RhinoDoc NoSessionNewDocument()
    {
        PluginHost.Load();
        // With no session, XRStop returns Failure (see the XRStart test), so it runs only when an
        // instance exists.
        if (XRSession.Instance != null) StandInHost.RunCommand("XRStop");
        return StandInHost.NewDocument();
    }

    /// <summary>
    /// Looks through every client's scene documents on the device for a Text with this content. It
    /// returns null until the mirrored geometry has arrived, which suits polling with Wait.For.
    /// </summary>
    static Text PhoneText(Session phone, string content) => phone.Clients.SelectMany(c => c.Documents)
        .Where(d => d.Document.Properties.Type == DocumentType.Scene)
        .SelectMany(d => d.Document.Geometry.Values).OfType<Text>().FirstOrDefault(t => t.Content == content);

    [Fact]
    public void PluginLoadStartsLoggingWarmsUpDrawsAndShutdownStopsTheSession()
    {
        PluginHost.Load();
        Thread.Sleep(1100); // a log file is named by the second the plug-in loaded
        // A fresh Rhino (its own statics) in another application domain, so the shutdown leaves this one running.
        var rhino = AppDomain.CreateDomain("Rhino", null, AppDomain.CurrentDomain.SetupInformation);
        // The new domain has its own statics, so the addresses go in as plain string pairs.
        // GetData and SetData are the only channel between the domains, both in and out.
        rhino.SetData("settings", Addresses.Select(k => new[] { k, PluginHost.Settings.GetString(k) }).ToArray());
        // Runs to the end of the shutdown before returning, so every result below is already
        // stored in the domain's data.
        rhino.DoCallBack(LoadStartAndShutDown);

        Assert.True((bool)rhino.GetData("loaded"));
        Assert.True((bool)rhino.GetData("conduit"));
        Assert.True((bool)rhino.GetData("connected"));
        Assert.True((bool)rhino.GetData("modified"));
        // Settings had modified values after the load and start, and none remain modified once
        // Shutdown has run.
        Assert.False((bool)rhino.GetData("modifiedAfter"));
        Assert.True((bool)rhino.GetData("stopped"));
        // The log is read before the domain is unloaded; only its path string crossed over.
        var log = File.ReadAllText((string)rhino.GetData("log"));
        AppDomain.Unload(rhino);
        Assert.Contains("Version 1.0.0.0", log);
        Assert.Contains("Generating TLS certificate", log);
    }

    /// <summary>
    /// Static, so the CrossAppDomainDelegate carries no instance from this domain into the other
    /// one.
    /// </summary>
    static void LoadStartAndShutDown()
    {
        var domain = AppDomain.CurrentDomain;
        var settings = PluginHost.Settings;
        // Addresses are set before the plug-in loads so it reads the local servers. Discovery is
        // turned off again, as PluginHost.Load does.
        foreach (var pair in (string[][])domain.GetData("settings")) settings.SetString(pair[0], pair[1]);
        settings.SetBool("LocalSessionDiscovery", false);
        StandInHost.NewDocument();
        domain.SetData("loaded", StandInHost.LoadPlugIn(typeof(XRPlugin).Assembly) != null);
        domain.SetData("conduit", XRPlugin.ViewportRenderer?.Enabled == true);
        domain.SetData("log", typeof(XRSession).Assembly.GetType("Callaro.RhinoCore.Logger").GetProperty("PrimaryLogPath").GetValue(null));
        StandInHost.RunCommand("-XRStart Online");
        var session = XRSession.Instance;
        domain.SetData("connected", session?.Session.State == SessionState.Connected);
        // A first load counts as an update: the panel opens a second after loading.
        Wait.For(() => StandInHost.GetPanel(typeof(MainView)) != null, "the panel");
        domain.SetData("modified", settings.ContainsModifiedValues(settings));
        StandInHost.Shutdown();
        domain.SetData("modifiedAfter", settings.ContainsModifiedValues(settings));
        // The session object was captured before Shutdown, so both the cleared instance and the
        // Closed state of that same session can be checked.
        domain.SetData("stopped", XRSession.Instance == null && session.Session.State == SessionState.Closed);
    }

    [Fact]
    public void XRStartConnectsShowsTheCodeAndMirrorsTheDocumentThenXRStopEndsIt()
    {
        var doc = NoSessionNewDocument();
        doc.Objects.AddTextDot("hello", new Point3d(1, 2, 3), null);

        Assert.Equal(Result.Success, StandInHost.RunCommand("XRStart"));
        var xr = XRSession.Instance;
        Assert.Equal(SessionState.Connected, xr.Session.State);
        var window = Views.Window;
        Assert.True(window.Visible);
        var code = Views.Scan(window);
        Assert.StartsWith("callaro://?r=", code);
        // Joins as an iOS device using the scanned code. The finally disposes it so the room holds
        // no device when later tests start.
        var phone = Views.Device(code, "phone", Callaro.Schema.DeviceType.iOS);
        try
        {
            Wait.For(() => PhoneText(phone, "hello") != null, "the document on the phone");

            // This answers the prompt the second XRStart gives while a session is running:
            // ShowConnectionCode keeps the same session but opens a new window showing the same
            // code.
            StandInHost.TypeLine("ShowConnectionCode");
            Assert.Equal(Result.Success, StandInHost.RunCommand("XRStart"));
            Assert.Same(xr, XRSession.Instance);
            Assert.NotSame(window, Views.Window);
            Assert.Equal(code, Views.Scan(Views.Window));

            Assert.Equal(Result.Success, StandInHost.RunCommand("XRStop"));
            Assert.Null(XRSession.Instance);
            Wait.For(() => phone.Clients.Length == 0, "Rhino leaving the phone's room");
            // A second XRStop finds no session and fails.
            Assert.Equal(Result.Failure, StandInHost.RunCommand("XRStop"));
        }
        finally { phone.Dispose(); }
    }

    [Fact]
    public void ScriptedXRStartShowsNoWindowAndOnlyStartNewSessionReplacesTheSession()
    {
        NoSessionNewDocument();
        var window = Views.Window;
        Assert.Equal(Result.Success, StandInHost.RunCommand("-XRStart Online"));
        var first = XRSession.Instance;
        Assert.Equal(SessionState.Connected, first.Session.State);
        // The scripted form opens no connection window, so the current window is still the one
        // from before.
        Assert.Same(window, Views.Window);
        // With a session running, answering the prompt with Esc cancels and keeps the first
        // session.
        Assert.Equal(Result.Cancel, StandInHost.RunCommand("-XRStart Esc"));
        Assert.Same(first, XRSession.Instance);

        // The StartNewSession option closes the first session and connects a replacement.
        Assert.Equal(Result.Success, StandInHost.RunCommand("-XRStart StartNewSession Online"));
        Assert.NotSame(first, XRSession.Instance);
        Assert.Equal(SessionState.Closed, first.Session.State);
        Assert.Equal(SessionState.Connected, XRSession.Instance.Session.State);
        Assert.Equal(Result.Success, StandInHost.RunCommand("XRStop"));
    }

    [Fact]
    public void XRStartFailsAndClosesTheWindowWhenSignalingIsUnreachable()
    {
        NoSessionNewDocument();
        // A port with nothing listening, so the connection cannot succeed.
        PluginHost.Settings.SetString("SignalingAddress", $"ws://127.0.0.1:{Wait.FreePort()}/signal");
        try
        {
            Assert.Equal(Result.Failure, StandInHost.RunCommand("XRStart"));
            Assert.False(Views.Window.Visible);
            // Disposal may finish after the command has returned, so it is awaited rather than
            // asserted.
            Wait.For(() => XRSession.Instance == null, "the failed session to be disposed");
        }
        finally { PluginHost.Settings.SetString("SignalingAddress", PluginHost.SignalingUrl); }
    }

    [Fact]
    public void EscapeCancelsAStartingSession()
    {
        NoSessionNewDocument();
        // A signaling server that never answers keeps the session starting until Escape is pressed.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        PluginHost.Settings.SetString("SignalingAddress", $"ws://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/signal");
        try
        {
            // Queued first, so the starting command reads Esc while it waits on the connection.
            StandInHost.TypeLine("Esc");
            Assert.NotEqual(Result.Success, StandInHost.RunCommand("XRStart"));
            Assert.False(Views.Window.Visible);
            silent.Stop(); // ends the abandoned connection attempt
            Wait.For(() => XRSession.Instance == null, "the cancelled session to be disposed");
        }
        finally
        {
            PluginHost.Settings.SetString("SignalingAddress", PluginHost.SignalingUrl);
            silent.Stop();
        }
    }

    [Fact]
    public void XRMarkerMarksPointsAndSelMarkerSelectsThem()
    {
        var doc = NoSessionNewDocument();
        // Two selected points; XRMarker with no arguments marks each selected point and leaves the
        // new markers selected.
        doc.Objects.Select(new[] { doc.Objects.Add(new Rhino.Geometry.Point(new Point3d(0, 0, 0)), null), doc.Objects.Add(new Rhino.Geometry.Point(new Point3d(1, 0, 0)), null) });
        Assert.Equal(Result.Success, StandInHost.RunCommand("XRMarker"));
        var markers = XRMarkerSelectCommand.GetVisibleMarkers(doc).ToList();
        Assert.Equal(new[] { 0.0, 1.0 }, markers.Select(m => ((TextDot)m.Geometry).Point.X).OrderBy(x => x));
        Assert.Equal(markers.Select(m => m.Id).OrderBy(i => i), doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).OrderBy(i => i));

        doc.Objects.UnselectAll();
        // A point and two label answers. Of the two, only Door-1 ends up as the marker's text.
        Assert.Equal(Result.Success, StandInHost.RunCommand("XRMarker 5,5,0 bad!label Door-1"));
        var picked = XRMarkerSelectCommand.GetVisibleMarkers(doc).Select(m => (TextDot)m.Geometry).Single(d => d.Point == new Point3d(5, 5, 0));
        Assert.Equal("Door-1", picked.Text);

        doc.Objects.UnselectAll();
        Assert.Equal(Result.Success, StandInHost.RunCommand("SelMarker"));
        // The two earlier markers plus the one at 5,5,0 make three.
        Assert.Equal(3, doc.Objects.GetSelectedObjects(false, false).Count());
    }

    [Fact]
    public void XRPropertiesSetsEachOptionAndRefusesAnOutOfRangeValue()
    {
        NoSessionNewDocument();
        // 5000 is beyond Scale's limit and is asked again; Inherit drops the toggles picked before it.
        foreach (var answer in new[] { "Scale=5000", "Scale=2", "Alignment", "MaxTextureSize=2048", "FarClip=50", "ObjectDisplay=Wireframe",
            "ViewportDisplay", "Meshes", "", "Interactivity", "Move", "Select", "",
            "ViewportDisplay", "Points", "Inherit", "" })
            StandInHost.TypeLine(answer);
        // Empty answers close the ViewportDisplay and Interactivity sub-prompts and then the
        // command itself.
        Assert.Equal(Result.Success, StandInHost.RunCommand("XRProperties"));
        var p = XRProperties.Instance;
        Assert.Equal(2f, p.Scale);
        // The Alignment toggle turned z-up enforcement off.
        Assert.False(p.EnforceZUp);
        Assert.Equal(2048, p.MaxTextureDimension);
        Assert.Equal(50f, p.FarClipDistance);
        Assert.Equal(DisplayMode.Wireframe, p.ObjectDisplay);
        // Meshes from the first ViewportDisplay round stays. Points, picked before Inherit, is
        // dropped. Users is set though it was never picked.
        Assert.Equal(XRProperties.FeatureFlags.Users | XRProperties.FeatureFlags.Meshes, p.UserDisplay);
        Assert.Equal(InteractionType.Move | InteractionType.Select, p.Interactivity);
        // A new document resets XRProperties, so later tests see the defaults.
        StandInHost.NewDocument();
    }

    [Fact]
    public void XRSettingsOpensReloadsAndResetsTheSettingsFile()
    {
        PluginHost.Load();
        var file = Path.Combine(WorkingFolder, "settings.json");
        // Any settings file already there is kept in memory and written back in the finally block.
        var kept = File.Exists(file) ? File.ReadAllBytes(file) : null;
        File.Delete(file);
        var settings = PluginHost.Settings;
        var addresses = Addresses.Select(settings.GetString).ToArray();
        var opened = Path.GetTempFileName();
        // The opener found on PATH logs each request it gets into this file, which is how the test
        // learns the settings file was opened.
        Environment.SetEnvironmentVariable("CALLARO_OPENER_LOG", opened);
        var opener = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Opener"));
        // The opener folder is put in front once, with ':' as the separator, so a second run does
        // not add it again.
        if (!Environment.GetEnvironmentVariable("PATH").StartsWith(opener))
            Environment.SetEnvironmentVariable("PATH", opener + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Rewrites one entry under Values in the settings file and leaves the other entries as
        // they are.
        void Edit(string key, double value)
        {
            var json = JObject.Parse(File.ReadAllText(file));
            json["Values"][key] = value;
            File.WriteAllText(file, json.ToString());
        }
        try
        {
            // The person edits the opened file, then presses Enter at the prompt.
            var person = new Thread(() =>
            {
                // Waits until the opener has logged the settings file, then edits TapDuration. On
                // timeout it still presses Enter so the command does not wait forever.
                try { Wait.For(() => File.ReadAllText(opened).Contains(file), "the opened settings file"); Edit("TapDuration", 0.75); }
                catch (TimeoutException) { }
                StandInHost.TypeLine("");
            });
            person.Start();
            // Blocks on its prompt until the thread's Enter arrives, then reads the edited file,
            // which gives TapDuration 0.75.
            Assert.Equal(Result.Success, StandInHost.RunCommand("XRSettings OpenFile"));
            person.Join();
            Assert.Equal(0.75, settings.GetDouble("TapDuration"));

            Edit("HoldDuration", 2);
            // The scripted ReloadFile takes up the file's edits without any prompt.
            Assert.Equal(Result.Success, StandInHost.RunCommand("-XRSettings ReloadFile"));
            Assert.Equal(2, settings.GetDouble("HoldDuration"));

            // ResetFile brings TapDuration back to 0.5 in the settings and writes HoldDuration 1.0
            // into the file.
            Assert.Equal(Result.Success, StandInHost.RunCommand("-XRSettings ResetFile"));
            Assert.Equal(0.5, settings.GetDouble("TapDuration"));
            Assert.Equal(1.0, (double)JObject.Parse(File.ReadAllText(file))["Values"]["HoldDuration"]);
        }
        finally
        {
            // Puts back the addresses taken before the settings-file commands ran.
            for (int i = 0; i < Addresses.Length; i++) settings.SetString(Addresses[i], addresses[i]);
            settings.SetBool("LocalSessionDiscovery", false);
            File.Delete(file);
            File.Delete(opened);
            if (kept != null) File.WriteAllBytes(file, kept);
        }
    }

    [Fact]
    public void SavedDocumentKeepsItsXRPropertiesAndANewDocumentResetsThem()
    {
        NoSessionNewDocument();
        // An empty answer ends the scripted XRProperties after the options given on its command
        // line.
        StandInHost.TypeLine("");
        Assert.Equal(Result.Success, StandInHost.RunCommand("-XRProperties Scale=3 FarClip=20"));
        var path = Path.GetTempFileName();
        StandInHost.SaveDocument(path);

        StandInHost.NewDocument();
        // A new document returns Scale to 1 and, as checked below, FarClip to 100.
        Assert.Equal(1f, XRProperties.Instance.Scale);
        StandInHost.OpenDocument(path);
        Assert.Equal(3f, XRProperties.Instance.Scale);
        Assert.Equal(20f, XRProperties.Instance.FarClipDistance);
        StandInHost.NewDocument();
        Assert.Equal(100f, XRProperties.Instance.FarClipDistance);
        File.Delete(path);
    }

    [Fact]
    public void SavedDocumentKeepsAnObjectsOverridesAndNothingElseOfThem()
    {
        var doc = NoSessionNewDocument();
        var id = doc.Objects.Add(new Point(new Point3d(1, 2, 3)), null);
        // Only one override is set on the point, so the reopened document can show that it
        // survived.
        doc.Objects.FindId(id).XRSetDisplayMode<XRObjectProperties>(DisplayMode.Wireframe, null);
        var path = Path.GetTempFileName();
        StandInHost.SaveDocument(path);
        Assert.DoesNotContain("Callaro Properties", File.ReadAllText(path)); // the user data's description
        StandInHost.OpenDocument(path);
        // Opening the file makes a new active document, so the object is looked up through
        // RhinoDoc.ActiveDoc rather than doc.
        Assert.Equal(DisplayMode.Wireframe, RhinoDoc.ActiveDoc.Objects.FindId(id).XRGetProperties().DisplayMode);
        File.Delete(path);
    }

    [Fact]
    public void CallaroPanelFollowsTheSessionAndListsConnectedUsers()
    {
        NoSessionNewDocument();
        Assert.Equal(Result.Success, StandInHost.RunCommand("Callaro"));
        var panel = (MainView)StandInHost.GetPanel(typeof(MainView));
        // Private fields of the panel, read through reflection by Views.Field.
        var status = Views.Field<Eto.Forms.Label>(panel, "connectionStatusDescription");
        var users = Views.Field<Eto.Forms.StackLayout>(panel, "connectedUserList");
        Assert.Equal("Not connected.", status.Text);

        Assert.Equal(Result.Success, StandInHost.RunCommand("XRStart"));
        // The status already reads Ready. when XRStart returns, with no waiting.
        Assert.Equal("Ready.", status.Text);
        var phone = Views.Device(Views.Scan(Views.Window), "phone", Callaro.Schema.DeviceType.iOS);
        try
        {
            Wait.For(() => users.Items.Count == 1, "the phone in the user list");
            Assert.Equal("phone", Views.Field<Eto.Forms.Label>(users.Items[0].Control, "name").Text);
            Assert.Equal(Result.Success, StandInHost.RunCommand("XRStop"));
            Assert.Equal("Not connected.", status.Text);
            // XRStop clears the status and the user list before it returns.
            Assert.Empty(users.Items);
        }
        finally { phone.Dispose(); }
    }
}
