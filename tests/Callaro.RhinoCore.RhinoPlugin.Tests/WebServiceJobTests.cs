/*
 * Exercises the plug-in commands that reach HTTP services (XRStart quick links, XRPublish, XRLogs,
 * XRMarker PrintAll and the update checks), plus LocalFileServer on port 9099. The constructor
 * loads the plug-in host, drops any leftover session and opens a new document. It also points
 * CALLARO_OPENER_LOG at a per-test file and puts stubs/Opener first on PATH, so pages and files
 * the plug-in opens are recorded as tab-separated log lines. Tests run commands through Run, then
 * poll with Until, which pumps the UI thread, for files the web services write under
 * PluginHost.WebData or for those log lines. Second starts a separate web services process for
 * tests needing other link lifetimes or package lists; Dispose kills it, restores both service
 * addresses and closes any open window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Callaro;
using Callaro.RhinoCore;
using Callaro.RhinoCore.RhinoPlugin;
using Callaro.RhinoCore.RhinoPlugin.UI;
using Eto.Forms;
using Eto.Headless;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

/// <summary>Issue 5: the jobs that reach the web services stand-in, the opener and LocalFileServer (localhost:9099).</summary>
public class WebServiceJobTests : IDisposable
{
    /// <summary>
    /// Reflection flags covering private, public, static and instance members, so Peek and the
    /// setup can reach non-public state.
    /// </summary>
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    /// <summary>
    /// Four directory levels above the test output folder; stubs/Opener and the web services
    /// executable are found from here.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    static readonly Assembly Core = typeof(XRSession).Assembly;
    /// <summary>
    /// A fresh GUID per instance, and xunit builds one instance per test, so each test reads only
    /// the opener lines it caused.
    /// </summary>
    readonly string openerLog = Path.Combine(Path.GetTempPath(), "callaro-opener-" + Guid.NewGuid().ToString("N") + ".log");

    public WebServiceJobTests()
    {
        PluginHost.Load();
        // Disposes a session a previous test left behind, so XRSession.Instance below refers only
        // to this test's session.
        XRSession.Instance?.Dispose();
        StandInHost.NewDocument();
        Environment.SetEnvironmentVariable("CALLARO_OPENER_LOG", openerLog);
        typeof(XRUpdateCheckCommand).GetProperty("HasPromptedUserForUpdate").SetValue(null, false); // each test starts with the user not yet told
        var opener = Path.Combine(Repo, "stubs", "Opener");
        var path = Environment.GetEnvironmentVariable("PATH");
        // The environment outlives each test in the process, so the folder is prepended only when
        // not already first; otherwise PATH would grow by one entry per test. The ':' separator
        // follows the Unix-style PATH this runs under.
        if (!path.StartsWith(opener + ":")) Environment.SetEnvironmentVariable("PATH", opener + ":" + path);
    }

    public void Dispose()
    {
        // Feed and several tests redirect both addresses to the second process; restoring them
        // keeps later tests off a killed server.
        PluginHost.Settings.SetString("LinkAddress", PluginHost.WebBase + "/api/links/create");
        PluginHost.Settings.SetString("PackageFeedAddress", PluginHost.WebBase);
        if (second != null)
        {
            // Kill and wait for exit before deleting the data folder, so the process is no longer
            // writing into it.
            second.Kill();
            second.WaitForExit();
            Directory.Delete(secondData, true);
        }
        XRSession.Instance?.Dispose();
        if (Views.Window?.Visible == true) Views.Window.Close();
        // Runs queued UI work such as the window close before the UI thread field is cleared.
        StandInHost.PumpUiThread();
        typeof(RhinoApp).GetField("UiThread", All).SetValue(null, null); // PluginHost's tests run without a UI thread
        File.Delete(openerLog);
    }

    /// <summary>
    /// Reads a member by name, trying a field first and then a property; with a null target and an
    /// explicit type it reads statics. If neither exists, GetProperty returns null and the call
    /// throws.
    /// </summary>
    static object Peek(object target, string name, Type type = null)
    {
        type ??= target.GetType();
        var field = type.GetField(name, All);
        return field != null ? field.GetValue(target) : type.GetProperty(name, All).GetValue(target);
    }

    static string Setting(string name) => (string)Peek(null, name, Core.GetType("Callaro.RhinoCore.XRSettings"));
    static string LogPath => (string)Peek(null, "PrimaryLogPath", Core.GetType("Callaro.RhinoCore.Logger"));
    /// <summary>
    /// The private label's text, which is "••••" until a code arrives; tests poll on that
    /// placeholder.
    /// </summary>
    static string Code(QRCodeView view) => ((Label)Peek(view, "quickLinkCode")).Text;

    static string ReadShared(string path)
    {
        // FileShare.ReadWrite lets the log be read while the logger still holds it open for
        // writing.
        using (var reader = new StreamReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return reader.ReadToEnd();
    }

    static void Until(Func<bool> done, string what, int seconds = 30)
    {
        // Polls every 50 ms; each round first fails the test once the deadline passes, then pumps
        // the UI thread so queued work can make done true.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(50))
        {
            Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
            StandInHost.PumpUiThread();
        }
    }

    /// <summary>Lines the opener stand-in recorded: time, kind, target, result, page text.</summary>
    string[][] Opened(int count)
    {
        // Waits for at least count lines but returns every line, so callers index entries in the
        // order they were opened.
        Until(() => File.Exists(openerLog) && File.ReadAllLines(openerLog).Length >= count, "the opener");
        return File.ReadAllLines(openerLog).Select(l => l.Split('\t')).ToArray();
    }

    /// <summary>
    /// Null until Second runs; Dispose uses it to decide whether there is a process to end.
    /// </summary>
    Process second;
    string secondAddress, secondData;

    /// <summary>A second web services stand-in with its own data, its links living the given seconds; Dispose ends it.</summary>
    (string address, string data) Second(double linkSeconds = 600)
    {
        // One process per test: later calls return the first one and ignore their linkSeconds.
        if (second != null) return (secondAddress, secondData);
        var port = Wait.FreePort();
        (secondAddress, secondData) = ($"http://127.0.0.1:{port}", $"{PluginHost.WebData}-{port}");
        var exe = Path.Combine(Repo, "stubs/WebServices/bin/Debug/WebServices.exe");
        // Invariant culture keeps the decimal point fixed whatever the locale; arguments are port,
        // data folder, link lifetime.
        var args = $"\"{exe}\" {port} \"{secondData}\" {linkSeconds.ToString(CultureInfo.InvariantCulture)}";
        second = new Process { StartInfo = new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardOutput = true } };
        var ready = new ManualResetEventSlim();
        // Any first line on standard output is taken as the server being ready.
        second.OutputDataReceived += (s, e) => ready.Set();
        second.Start();
        // Output events start only after both Start and BeginOutputReadLine.
        second.BeginOutputReadLine();
        Assert.True(ready.Wait(30000), "the second web services stand-in did not start");
        return (secondAddress, secondData);
    }

    static readonly Version Installed = Version.Parse(XRPlugin.Instance?.Version ?? typeof(XRPlugin).Assembly.GetName().Version.ToString());
    /// <summary>
    /// Adds to the build part only, e.g. installed 1.4.7 and build 2 give "1.4.9"; the result has
    /// three parts.
    /// </summary>
    static string Newer(int build) => $"{Installed.Major}.{Installed.Minor}.{Installed.Build + build}";

    /// <summary>The package feed's list, served by the second stand-in (the check at plug-in load asked the first one).</summary>
    void Feed(params (string version, bool prerelease)[] versions)
    {
        // Writes {"callaro":[{"version":…,"prerelease":…}]} into the second service's data folder.
        var list = new JArray(versions.Select(v => new JObject { ["version"] = v.version, ["prerelease"] = v.prerelease }));
        File.WriteAllText(Path.Combine(Second().data, "packages.json"), new JObject { ["callaro"] = list }.ToString());
        PluginHost.Settings.SetString("PackageFeedAddress", Second().address);
    }

    /// <summary>What the plug-in writes on the command line (its log at Information and above) while run runs.</summary>
    static string CommandLine(Action run)
    {
        var console = Console.Out;
        var captured = new StringWriter();
        // Synchronized because the plug-in can write from other threads; the finally restores the
        // console even if run throws.
        Console.SetOut(TextWriter.Synchronized(captured));
        try { run(); }
        finally { Console.SetOut(console); }
        return captured.ToString();
    }

    static List<string> UpdateMessages(Action run)
    {
        // Messages are counted first so only those raised during run are returned.
        var before = HeadlessPlatform.Messages.Count;
        // The queued Cancel answers the update prompt; the finally clears it so an unused answer
        // cannot leak into a later dialog.
        HeadlessPlatform.Answers.Enqueue(DialogResult.Cancel);
        try
        {
            run();
            // Waits for pending headless UI work, so prompts raised asynchronously are counted.
            HeadlessPlatform.WaitIdle();
            return HeadlessPlatform.Messages.Skip(before).Where(m => m.Contains("new version of Callaro")).ToList();
        }
        finally { HeadlessPlatform.Answers.Clear(); }
    }

    /// <summary>
    /// Adds the unit cube as a mesh, the first mesh made from its brep.
    /// </summary>
    static void AddBox() => RhinoDoc.ActiveDoc.Objects.Add(Mesh.CreateFromBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(1, 1, 1))), null)[0], null);

    /// <summary>
    /// Runs a command as the start does: on its UI thread (work for it runs when it pumps), with no synchronization
    /// context (xunit's would hold the test until the plug-in's async void delays end).
    /// </summary>
    static Result Run(string line)
    {
        SynchronizationContext.SetSynchronizationContext(null);
        StandInHost.Start();
        return StandInHost.RunCommand(line);
    }

    // 1. XRStart interactive
    [Fact]
    public void XRStartShowsTheQuickLinkCodeAndUploadsThumbnailAndStatistics()
    {
        AddBox();
        Assert.Equal(Result.Success, Run("XRStart"));
        var session = XRSession.Instance;
        var view = Views.Window;
        Until(() => Code(view) != "••••", "the quick link code");
        // The link's file name is the shown code, and its data field holds the session's RoomId.
        var link = JObject.Parse(File.ReadAllText(Path.Combine(PluginHost.WebData, "links", Code(view) + ".json")));
        Assert.Equal(Peek(session, "RoomId"), (string)link["data"]);
        var folder = Path.Combine(PluginHost.WebData, "sessions", (string)Peek(session, "SessionId"));
        Until(() => File.Exists(Path.Combine(folder, "model_statistics.json")), "the thumbnail upload");
        // 0x89 is the first byte of the PNG signature.
        Assert.Equal(0x89, File.ReadAllBytes(Path.Combine(folder, "thumbnail.png"))[0]);
        // A single box gives a mesh count of one.
        Assert.Equal(1, (int)JObject.Parse(File.ReadAllText(Path.Combine(folder, "model_statistics.json")))["mesh_count"]);
        Assert.True(view.Visible);
    }

    [Fact]
    public void XRStartClosesTheWindowWhenTheCodeHasAlreadyExpired()
    {
        // A lifetime of -60 s makes each link already expired when created.
        PluginHost.Settings.SetString("LinkAddress", Second(-60).address + "/api/links/create");
        Run("XRStart");
        var view = Views.Window;
        Until(() => !view.Visible, "the window to close");
        // The window closed after a code arrived, not before one was shown.
        Assert.NotEqual("••••", Code(view));
    }

    // 2. XRPublish
    [Fact]
    public void XRPublishServesModelAndThumbnailToThePublishingPage()
    {
        AddBox();
        RhinoDoc.ActiveDoc.Objects.AddTextDot("dot", new Point3d(1, 2, 3), null);
        XRSession published = null;
        // Captures the session through the Created event; the finally unsubscribes so later tests
        // are unaffected.
        Action<XRSession> created = s => published = s;
        XRSession.Created += created;
        try { Assert.Equal(Result.Success, Run("XRPublish")); }
        finally { XRSession.Created -= created; }

        var page = Opened(1)[0];
        Assert.Equal("page", page[1]);
        Assert.StartsWith(PluginHost.WebBase + "/publish?model_uri=http%3A%2F%2Flocalhost%3A9099%2Fmodel", page[2]);
        Assert.Equal("200", page[3]);
        // Numeric sort, so folder "10" comes after "9", which a string sort would not give.
        var folder = Directory.GetDirectories(Path.Combine(PluginHost.WebData, "published")).OrderBy(d => int.Parse(Path.GetFileName(d))).Last();
        var thumbnail = Path.Combine(Setting("WorkingFolder"), "temp", "thumb.png");
        Assert.Equal(File.ReadAllBytes(thumbnail), File.ReadAllBytes(Path.Combine(folder, "image.png")));
        // The temporary model file is gone once it has been served.
        Assert.False(File.Exists(Path.Combine(Setting("WorkingFolder"), "temp", "model.fgx")));

        Dictionary<string, DocumentManager> loaded;
        // Round-trips the served model and compares geometry keys and node keys with node types
        // against what the session sent.
        using (var model = File.OpenRead(Path.Combine(folder, "model.fgx"))) Assert.True(Serialization.Load(model, out loaded));
        var sent = published.Session.GetDocuments().Single().Document;
        var back = loaded.Values.Single().Document;
        Assert.Equal(sent.Geometry.Keys, back.Geometry.Keys);
        string[] Nodes(Callaro.Schema.Document d) => d.Nodes.OrderBy(n => n.Key).Select(n => n.Key + " " + n.Value.GetType().Name).ToArray();
        Assert.Equal(Nodes(sent), Nodes(back));
    }

    [Fact]
    public void XRPublishOfAnEmptyDocumentSaysNoGeometryAndServesNothing()
    {
        var before = HeadlessPlatform.Messages.Count;
        Assert.Equal(Result.Cancel, Run("XRPublish"));
        Assert.Contains("any geometry suitable for publishing", HeadlessPlatform.Messages.Skip(before).Single());
        // The opener never ran, and nothing listens on 9099, so connecting throws.
        Assert.False(File.Exists(openerLog));
        Assert.Throws<SocketException>(() => new TcpClient("localhost", 9099));
    }

    [Fact]
    public void ASessionStartedAfterXRPublishStillSendsAnEmptyLayer()
    {
        AddBox();
        RhinoDoc.ActiveDoc.Layers.Add(new Rhino.DocObjects.Layer { Name = "Empty" });
        Assert.Equal(Result.Success, Run("XRPublish"));
        Assert.Equal(Result.Success, Run("XRStart"));
        // A layer holding no objects still appears as a LayerNode in the later session's document.
        Assert.Contains(XRSession.Instance.Session.GetDocuments().Single().Document.Nodes.Values, n => (n as Callaro.Schema.LayerNode)?.Name == "Empty");
    }

    // 3. XRLogs
    [Fact]
    public void XRLogsOpensLatestLogAndFolderAndSubmitsTheReport()
    {
        Assert.Equal(Result.Success, Run("XRLogs OpenLatest"));
        // Skip(1) drops the time field; kind, target and result are compared.
        Assert.Equal(new[] { "file", LogPath, "exists" }, Opened(1)[0].Skip(1).Take(3));
        Assert.Equal(Result.Success, Run("XRLogs OpenFolder"));
        Assert.Equal(new[] { "folder", Path.GetDirectoryName(LogPath), "exists" }, Opened(2)[1].Skip(1).Take(3));

        Assert.Equal(Result.Success, Run("XRLogs SubmitReport"));
        var folder = Directory.GetDirectories(Path.Combine(PluginHost.WebData, "logs")).OrderBy(d => int.Parse(Path.GetFileName(d))).Last();
        var report = File.ReadAllText(Path.Combine(folder, "report.log"));
        Assert.Contains("(Yak)", report);
        // The log as it stands now must begin with the submitted report, since the logger only
        // appends after it.
        Assert.StartsWith(report, ReadShared(LogPath));
        Assert.Equal("Callaro for Rhino", (string)JObject.Parse(File.ReadAllText(Path.Combine(folder, "query.json")))["app_name"]);
    }

    // 4. XRMarker PrintAll
    [Fact]
    public void XRMarkerPrintAllOpensTheMarkerPageWithTheLabels()
    {
        // The quoted label contains a space, which the page URL encodes as %20; labels are joined
        // by commas in creation order.
        Run("XRMarker 0,0,0 \"A 1\"");
        Run("XRMarker 5,0,0 B-2");
        RhinoDoc.ActiveDoc.Objects.UnselectAll();
        Assert.Equal(Result.Success, Run("XRMarker PrintAll"));
        var page = Opened(1)[0];
        Assert.Equal(PluginHost.WebBase + "/markers?qr=A%201,B-2", page[2]);
        Assert.Contains("<div class=\"marker\">A 1</div> <div class=\"marker\">B-2</div>", page[4]);
    }

    // 5. XRUpdate and the update check at load
    [Fact]
    public void XRUpdateTellsOfANewerStableVersionOnce()
    {
        // 0.0.1 is older and ignored; Single also requires that exactly one message was shown.
        Feed(("0.0.1", false), (Newer(1), false));
        var told = UpdateMessages(() => Assert.Equal(Result.Success, Run("XRUpdate")));
        Assert.EndsWith($"> {Newer(1)}", told.Single());
    }

    [Fact]
    public void UpdateCheckAtLoadTellsOfANewerStableVersionOnce()
    {
        Feed((Newer(2), false));
        var told = UpdateMessages(() =>
        {
            ((System.Threading.Tasks.Task)typeof(XRPlugin).GetMethod("CheckForUpdates", All).Invoke(XRPlugin.Instance, null)).Wait();
            Run("Callaro");
            Run("Callaro");
        });
        Assert.EndsWith($"> {Newer(2)}", told.Single());
    }

    [Fact]
    public void AfterXRUpdateTellsOfTheVersionTheCheckAtLoadDoesNotTellAgain()
    {
        Feed((Newer(2), false));
        var told = UpdateMessages(() =>
        {
            Assert.Equal(Result.Success, Run("XRUpdate"));
            ((System.Threading.Tasks.Task)typeof(XRPlugin).GetMethod("CheckForUpdates", All).Invoke(XRPlugin.Instance, null)).Wait();
            Run("Callaro");
        });
        // XRUpdate and the later load-time check together produce a single message.
        Assert.Single(told);
    }

    [Fact]
    public void XRUpdateOffersNothingOlderAndNoPrereleaseOnTheStableTrack()
    {
        // An older stable version and a prerelease: the stable track offers neither.
        Feed(("0.0.1", false), (Newer(1) + "-pre", true));
        Assert.Empty(UpdateMessages(() => Assert.Equal(Result.Success, Run("XRUpdate"))));
    }

    [Fact]
    public void XRUpdateOnTheAlphaTrackOffersThePrerelease()
    {
        Feed(("0.0.1", false), (Newer(1) + "-pre", true));
        var told = UpdateMessages(() => Assert.Equal(Result.Success, Run("-XRUpdate Alpha")));
        Assert.EndsWith($"> {Newer(1)}.0", told.Single());
    }

    [Fact]
    public void XRUpdateLogsAFeedErrorAndFailsCleanlyOnAnUnreadableList()
    {
        Feed();
        File.WriteAllText(Path.Combine(Second().data, "packages.json"), "{}"); // the feed answers 404
        // CheckForUpdates logs the failed request and reports no update.
        var told = new List<string>();
        // An unreadable list is logged as an exception yet the command still returns Success with
        // no prompt.
        Assert.Contains("Exception while checking for updates", CommandLine(() => told = UpdateMessages(() => Assert.Equal(Result.Success, Run("XRUpdate")))));
        Assert.Empty(told);
        // "latest" cannot be parsed as a version, so the command returns Failure and logs "Update
        // check failed".
        Feed(("latest", false));
        Assert.Contains("Update check failed", CommandLine(() => told = UpdateMessages(() => Assert.Equal(Result.Failure, Run("XRUpdate")))));
        Assert.Empty(told);
    }

    // Rules
    [Fact]
    public void VersionsCompareByNumberAndPreTagsCountOnlyOnTheAlphaTrack()
    {
        Feed((Installed.ToString(3) + "-pre", true), (Newer(2) + "-pre", true), (Newer(10) + "-pre", true), (Newer(3), false));
        // Newer(10) beats Newer(2) by number (build 17 over 9 from 7), and the installed version
        // with a pre tag is not newer.
        Assert.Equal(Version.Parse(Newer(10) + ".0"), XRUpdateCheckCommand.CheckForUpdates(true).Result);
        Assert.Equal(Version.Parse(Newer(3)), XRUpdateCheckCommand.CheckForUpdates(false).Result);
        Feed((Installed.ToString(3) + "-pre", true), ("0.0.1", false));
        // Only an equal prerelease and an older stable version remain, so no update is returned.
        Assert.Null(XRUpdateCheckCommand.CheckForUpdates(true).Result);
    }

    /// <summary>
    /// A 13 s link should close the window 10 s before expiry, about 3 s after showing; a 5 s link
    /// leaves it closed as soon as the code arrives.
    /// </summary>
    [Theory]
    [InlineData(13, 2, 6)]
    [InlineData(5, 0, 4)] // under ten seconds left: closes at once
    public void TheWindowClosesTenSecondsBeforeTheLinkExpires(double linkSeconds, double from, double to)
    {
        PluginHost.Settings.SetString("LinkAddress", Second(linkSeconds).address + "/api/links/create");
        var shown = Stopwatch.StartNew();
        Run("XRStart");
        var view = Views.Window;
        Until(() => Code(view) != "••••", "the quick link code");
        Assert.Equal(linkSeconds > 10, view.Visible);
        Assert.DoesNotContain("UI thread call failed", CommandLine(() => Until(() => !view.Visible, "the window to close", 20)));
        Assert.InRange(shown.Elapsed.TotalSeconds, from, to);
    }

    static string Served(string name, string text)
    {
        // A GUID suffix keeps files from separate tests apart in the temp folder.
        var file = Path.Combine(Path.GetTempPath(), name + Guid.NewGuid().ToString("N"));
        File.WriteAllText(file, text);
        return file;
    }

    static string Fetch(HttpClient client, string path)
    {
        // Failed requests surface as AggregateException through Result and come back as null.
        try { return client.GetStringAsync("http://localhost:9099" + path).Result; }
        catch (AggregateException) { return null; }
    }

    [Fact]
    public void LocalFileServerServesEachFileOnceAndARepeatEndsServing()
    {
        var files = new Dictionary<string, LocalFileServer.FileToServe>
        {
            { "/a", new LocalFileServer.FileToServe(Served("a", "first"), "text/plain") },
            { "/b", new LocalFileServer.FileToServe(Served("b", "second"), "text/plain") },
        };
        using (var cts = new CancellationTokenSource(20000))
        using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
        {
            var serving = LocalFileServer.Serve(new Uri("http://localhost:9099"), cts.Token, files);
            Assert.Equal("first", Fetch(client, "/a"));
            Assert.NotEqual("first", Fetch(client, "/a")); // Mono's listener answers the dropped request empty
            // A repeated path ends serving with InvalidOperationException as the task's inner
            // exception; "/a" was removed after its first serve, "/b" remains.
            Assert.IsType<InvalidOperationException>(Assert.ThrowsAny<Exception>(() => serving.Wait()).InnerException);
            Assert.Equal(new[] { "/b" }, files.Keys);
        }
    }

    [Fact]
    public void LocalFileServerStopsOnAnUnknownPathAndReleasesThePort()
    {
        var files = new Dictionary<string, LocalFileServer.FileToServe> { { "/a", new LocalFileServer.FileToServe(Served("a", "first"), "text/plain") } };
        using (var cts = new CancellationTokenSource(20000))
        using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
        {
            var serving = LocalFileServer.Serve(new Uri("http://localhost:9099"), cts.Token, files);
            // An unknown path also ends serving.
            Fetch(client, "/favicon.ico");
            Assert.IsType<InvalidOperationException>(Assert.ThrowsAny<Exception>(() => serving.Wait()).InnerException);
        }
        // Binding 9099 again succeeds only if the server released the port; Start throws
        // otherwise.
        var port = new TcpListener(System.Net.IPAddress.Loopback, 9099);
        port.Start();
        port.Stop();
    }
}
