// Issue 9: the plug-in's Eto views (the Callaro panel, connected users, document and object properties,
// the connection window) opened as the plug-in opens them, on the headless Eto platform, read back
// from the views' own state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Callaro;
using Callaro.RhinoCore;
using Callaro.RhinoCore.RhinoPlugin;
using Callaro.RhinoCore.RhinoPlugin.UI;
using Callaro.Networking;
using Schema = Callaro.Schema;
using Eto.Forms;
using Eto.Headless;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;
using Bitmap = Eto.Drawing.Bitmap;
using Label = Eto.Forms.Label;
using RhinoDoc = Rhino.RhinoDoc;

/// <summary>
/// Helpers shared by both test classes. They open the panel, press buttons found by tool tip, read
/// private fields through reflection, decode the QR code and join a room as a device.
/// </summary>
static class Views
{
    /// <summary>
    /// Tool tip of the panel's connect button. Click finds the button only by an exact match on
    /// this text.
    /// </summary>
    public const string Connect = "Show a QR code to connect a device";

    /// <summary>Waits with the views held still; a read of the device's document that meets a change is tried again.</summary>
    public static void WaitFor(Func<bool> done, string what) => Wait.For(() => { lock (HeadlessPlatform.UiLock) return done(); }, what);

    /// <summary>No session, a new document holding <paramref name="geometry"/>, and the panel opened by the Callaro command.</summary>
    public static MainView Panel(params GeometryBase[] geometry)
    {
        PluginHost.Load();
        // Runs whether or not a session exists; a Failure with no session is ignored.
        StandInHost.RunCommand("XRStop");
        var doc = StandInHost.NewDocument();
        foreach (var g in geometry) doc.Objects.Add(g, null);
        StandInHost.RunCommand("Callaro");
        return (MainView)StandInHost.GetPanel(typeof(MainView));
    }

    /// <summary>The panel with a session its Connect button started (XRStart).</summary>
    public static MainView Connected(params GeometryBase[] geometry)
    {
        var panel = Panel(geometry);
        // The button runs XRStart, and the session is already connected when the click returns.
        Click(panel, Connect);
        Assert.Equal(SessionState.Connected, XRSession.Instance?.Session.State);
        return panel;
    }

    /// <summary>
    /// Searches only the direct children of root and returns the first match. First throws if
    /// nothing matches, and the cast throws if root is not a Container.
    /// </summary>
    public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control => ((Container)root).Children.OfType<T>().First(match ?? (_ => true));
    public static void Click(Control root, string toolTip) => Find<Button>(root, b => b.ToolTip == toolTip).PerformClick();
    /// <summary>
    /// A misspelt name makes GetField return null, which ends in a NullReferenceException.
    /// </summary>
    public static T Field<T>(object view, string name) => (T)view.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);

    /// <summary>The connection window XRStart keeps as its current one.</summary>
    public static QRCodeView Window => (QRCodeView)typeof(XRStartCommand).GetField("currentView", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>What a phone's camera reads from the connection window.</summary>
    public static string Scan(QRCodeView window) => new ZXing.Eto.Forms.BarcodeReader().Decode((Bitmap)Field<ImageView>(window, "qrView").Image)?.Text;

    /// <summary>Opens a drop-down's menu as a click does and sets one item.</summary>
    public static void Pick(DropDown dropDown, string item)
    {
        // MouseDown opens the menu so LastMenu holds its items; checking an item sets the
        // drop-down's value. First throws if no item has that text.
        HeadlessPlatform.MouseDown(dropDown);
        ((CheckMenuItem)HeadlessPlatform.LastMenu.Items.First(i => i.Text == item)).Checked = true;
    }

    /// <summary>A device joining the room named by the connection string (no host: the default signaling address, here PluginHost's).</summary>
    public static Session Device(string connection, string name, Schema.DeviceType type)
    {
        // The "h" entry, when present, names the signaling host. PrimaryValue is the room joined
        // below.
        var link = new ConnectionData().FromUri(connection);
        var device = new Session(link.TryGetValue("h", out var h) ? h : PluginHost.SignalingUrl);
        // The device asks for scene documents and sends user frames, which is what a phone does.
        device.SetProperties(new Schema.UserProperties { IncomingFeatures = Schema.FeatureFlags.SceneDocuments, OutgoingFeatures = Schema.FeatureFlags.UserFrames });
        var request = new ConnectionRequest { session_id = Guid.NewGuid().ToString(), room_id = link.PrimaryValue, device_name = name, device_type = type };
        // Blocks on the connection and fails the test if Connect returns false.
        Assert.True(device.Connect(request, CancellationToken.None).Result);
        return device;
    }

    /// <summary>The Rhino scene as the device holds it.</summary>
    public static Schema.Document Scene(Session device) => device.Clients.FirstOrDefault()?.Documents.FirstOrDefault(d => d.Document.Properties?.Type == Schema.DocumentType.Scene)?.Document;
}

/// <summary>
/// Opens each Eto view through the plug-in's own commands and buttons, then checks what the view
/// shows and what a joined device receives.
/// </summary>
public class ViewJobTests
{
    [Fact]
    public void CallaroCommandOpensThePanelWhoseStatusFollowsTheSessionAndWhoseButtonsRunTheJobs()
    {
        var openerLog = Path.GetTempFileName();
        // The opener logs the documentation button's request here, as in the settings-file test.
        Environment.SetEnvironmentVariable("CALLARO_OPENER_LOG", openerLog);
        var opener = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Opener"));
        var path = Environment.GetEnvironmentVariable("PATH");
        if (!path.StartsWith(opener)) Environment.SetEnvironmentVariable("PATH", opener + ":" + path);
        var panel = Views.Panel();
        // The status label is the content of the panel's first Scrollable.
        var status = (Label)Views.Find<Scrollable>(panel).Content;
        Assert.Equal("Not connected.", status.Text);
        var seen = new List<string>();
        // Records every text the status passes through. The lock guards the list because the
        // handler may run off the test thread.
        status.TextChanged += (s, e) => { lock (seen) seen.Add(status.Text); };

        Views.Click(panel, Views.Connect);
        Assert.Equal(SessionState.Connected, XRSession.Instance?.Session.State);
        // Only the last two texts are compared, since earlier tests may leave entries;
        // Connecting.... must come right before Ready.
        Assert.Equal(new[] { "Connecting....", "Ready." }, seen.Skip(seen.Count - 2));
        var first = Views.Window;
        Assert.True(first.Visible);

        // A second click hides the first window and shows a new one for the same session.
        Views.Click(panel, Views.Connect);
        Assert.False(first.Visible);
        Assert.True(Views.Window.Visible);

        Views.Click(panel, "Publish this model to the cloud");
        // Publishing an empty document shows a message instead of publishing.
        Assert.StartsWith("This model does not contain any geometry", HeadlessPlatform.Messages.Last());

        Views.Click(panel, "Open Callaro Documentation");
        Views.WaitFor(() => File.ReadAllText(openerLog).Contains("\turl\thttps://docs.callaro.example\t"), "the opener");
        StandInHost.RunCommand("XRStop");
        Assert.Equal("Not connected.", status.Text);
    }

    [Fact]
    public void PanelReturnsToNotConnectedWhenTheConnectionFails()
    {
        var panel = Views.Panel();
        var status = (Label)Views.Find<Scrollable>(panel).Content;
        var seen = new List<string>();
        status.TextChanged += (s, e) => { lock (seen) seen.Add(status.Text); };
        PluginHost.Settings.SetString("SignalingAddress", $"ws://127.0.0.1:{Wait.FreePort()}/signal");
        // The address is restored in finally, so a throwing click cannot leave later tests unable
        // to connect.
        try { Views.Click(panel, Views.Connect); }
        finally { PluginHost.Settings.SetString("SignalingAddress", PluginHost.SignalingUrl); }
        Assert.Null(XRSession.Instance);
        Assert.False(Views.Window.Visible);
        Assert.Equal(new[] { "Connecting....", "Not connected." }, seen.Skip(seen.Count - 2));
        // After the failure the Connect button is enabled again.
        Assert.True(Views.Find<Button>(panel, b => b.ToolTip == Views.Connect).Enabled);
    }

    /// <summary>
    /// The pixel at 8,8 serves as a fingerprint of the icon, compared with the same pixel of the
    /// expected bitmap.
    /// </summary>
    static Eto.Drawing.Color Icon(ConnectedUserView view) => ((Bitmap)Views.Find<ImageView>(view).Image).GetPixel(8, 8);

    [Fact]
    public void ConnectedUsersAreListedWithNameIconAndStateUntilTheyLeave()
    {
        var panel = Views.Connected();
        var connection = Views.Scan(Views.Window);
        var phone = Views.Device(connection, "Ada's phone", Schema.DeviceType.iOS);
        var rig = Views.Device(connection, "Bench rig", Schema.DeviceType.Unity);
        ConnectedUserView[] users = null;
        // The assignment inside the predicate leaves users holding the list that matched last.
        Views.WaitFor(() => (users = panel.Children.OfType<ConnectedUserView>().ToArray()).Length == 2
            && users.All(u => Views.Field<Label>(u, "status").Text == "Connected"), "two users listed as connected");
        var ada = users.Single(u => Views.Field<Label>(u, "name").Text == "Ada's phone");
        var bench = users.Single(u => Views.Field<Label>(u, "name").Text == "Bench rig");
        // An iOS device gets the iPhone icon, while the Unity device falls back to the question
        // mark.
        Assert.Equal(MainView.LoadBitmap("Icon_iPhone.png").GetPixel(8, 8), Icon(ada));
        Assert.Equal(MainView.LoadBitmap("Icon_QuestionMark.png").GetPixel(8, 8), Icon(bench));

        phone.Dispose();
        // Once the phone leaves, the bench's view is the only one left, and it is the same
        // instance as before.
        Views.WaitFor(() => panel.Children.OfType<ConnectedUserView>().SequenceEqual(new[] { bench }), "the phone's view removed");
        rig.Dispose();
        StandInHost.RunCommand("XRStop");
    }

    [Fact]
    public void DocumentPropertiesMenusChangeXRPropertiesAndWhatDevicesReceive()
    {
        var panel = Views.Connected(new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)));
        var device = Views.Device(Views.Scan(Views.Window), "Ada's phone", Schema.DeviceType.iOS);
        Views.WaitFor(() => Views.Scene(device)?.Nodes.Values.OfType<Schema.GeometryNode>().Any() == true, "the scene on the device");
        // scale, visualization (user display), interactivity, display mode
        var menus = Views.Find<DocumentPropertiesView>(panel).Children.OfType<DropDown>().ToArray();

        // The menus come in order: scale, user display, interactivity, display mode. "1 : 100"
        // sets Scale to 1/100 = 0.01.
        Views.Pick(menus[0], "1 : 100");
        var redraws = StandInHost.RedrawCount;
        // Changing the user display must redraw the viewport.
        Views.Pick(menus[1], "Meshes");
        Assert.True(StandInHost.RedrawCount > redraws);
        Views.Pick(menus[2], "Rotate");
        Views.Pick(menus[3], "Wireframe");

        var properties = XRProperties.Instance;
        Assert.Equal((0.01f, XRProperties.FeatureFlags.Users | XRProperties.FeatureFlags.Meshes, InteractionType.Rotate, DisplayMode.Wireframe),
            (properties.Scale, properties.UserDisplay, properties.Interactivity, properties.ObjectDisplay));
        // Scale and user display show as strings, interactivity as the enum value itself, and
        // display mode as a string.
        Assert.Equal(new object[] { "1 : 100", "Users, Meshes", InteractionType.Rotate, "Wireframe" }, menus.Select(m => m.SelectedValue));
        var rhino = device.Clients[0];
        // The device must show the new scale, the interaction and display mode on every node, and
        // Rhino's client asking for environment meshes, which follows from picking Meshes.
        Views.WaitFor(() => Views.Scene(device).Properties.Scale == 0.01f
            && Views.Scene(device).Nodes.Values.OfType<Schema.GeometryNode>().All(n => n.Interactions == Schema.InteractionType.Rotate && n.DisplayMode == Schema.DisplayMode.Wireframe)
            && (rhino.Properties.IncomingFeatures & Schema.FeatureFlags.EnvironmentMeshes) != 0, "the device to receive the properties");
        device.Dispose();
        StandInHost.RunCommand("XRStop");
    }

    [Fact]
    public void ObjectPropertiesOverrideTheSelectedObjectsAndReachTheDevices()
    {
        // An earlier test's selection is let go first, as a person would before opening a new model.
        RhinoDoc.ActiveDoc?.Objects.UnselectAll();
        // Two curves and one point are added. Only the curves become geometry nodes on the device,
        // and only they are counted in the overrides title.
        var panel = Views.Connected(new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)), new LineCurve(new Point3d(0, 1, 0), new Point3d(1, 1, 0)), new Rhino.Geometry.Point(new Point3d(2, 2, 2)));
        var device = Views.Device(Views.Scan(Views.Window), "Ada's phone", Schema.DeviceType.iOS);
        var doc = RhinoDoc.ActiveDoc;
        var ids = doc.Objects.GetObjectList(new Rhino.DocObjects.ObjectEnumeratorSettings()).Select(o => o.Id).ToArray();
        var view = Views.Find<ObjectPropertiesView>(panel);
        var title = Views.Field<Label>(view, "configLabel");
        var menus = view.Children.OfType<DropDown>().ToArray(); // interactivity, display mode
        IEnumerable<Schema.GeometryNode> Nodes() => Views.Scene(device)?.Nodes.Values.OfType<Schema.GeometryNode>() ?? new Schema.GeometryNode[0];
        Views.WaitFor(() => Nodes().Count() == 2, "the curves on the device");
        // With nothing selected, the overrides view is hidden.
        Assert.False(view.Visible);

        doc.Objects.Select(ids);
        Views.WaitFor(() => view.Visible && title.Text == "Overrides (2 objects)", "the overrides of the two curves");
        Assert.Equal(new object[] { "Inherited", "Inherited" }, menus.Select(m => m.SelectedValue));
        Views.Pick(menus[0], "Scale");
        Views.Pick(menus[1], "Shaded");
        // The first two ids are taken to be the curves, in the order they were added.
        foreach (var id in ids.Take(2))
        {
            var set = (XRObjectProperties)doc.Objects.FindId(id).XRGetProperties();
            Assert.Equal((InteractionType.Scale, DisplayMode.Shaded), (set.Interactivity, set.DisplayMode));
        }
        Views.WaitFor(() => Nodes().All(n => n.Interactions == Schema.InteractionType.Scale && n.DisplayMode == Schema.DisplayMode.Shaded), "the overrides on the device");

        doc.Objects.UnselectAll();
        Views.WaitFor(() => !view.Visible, "the overrides hidden");
        doc.Objects.Select(ids[0]);
        Views.WaitFor(() => view.Visible && title.Text == "Overrides (1 object)", "the overrides of one curve");
        // Clears the display override on the first curve only. Selecting the second curve then
        // mixes Inherited with Shaded, which shows as <varies>.
        Views.Pick(menus[1], "Inherited");
        doc.Objects.Select(ids[1]);
        Views.WaitFor(() => title.Text == "Overrides (2 objects)" && (menus[1].SelectedValue as string) == "<varies>", "a display mode that varies");
        Assert.Equal(InteractionType.Scale, menus[0].SelectedValue);
        // The inherited curve is drawn Rendered and the other stays Shaded.
        Views.WaitFor(() => Nodes().Select(n => n.DisplayMode).OrderBy(m => m).SequenceEqual(new Schema.DisplayMode?[] { Schema.DisplayMode.Rendered, Schema.DisplayMode.Shaded }), "the inherited display mode on the device");
        device.Dispose();
        StandInHost.RunCommand("XRStop");
    }

    [Fact]
    public void ConnectionWindowShowsTheCodeTheQuickLinkTheThumbnailAndTheStats()
    {
        // Started on a UI thread, as the start runs it: the link's answer waits for it, so it finds the window shown.
        SynchronizationContext.SetSynchronizationContext(null);
        StandInHost.Start();
        Label code;
        try
        {
            Views.Connected(new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)), new LineCurve(new Point3d(0, 1, 0), new Point3d(1, 1, 0)));
            code = Views.Field<Label>(Views.Window, "quickLinkCode");
            // Pumping inside the wait lets the link's answer reach the window until the code
            // replaces its placeholder text.
            Views.WaitFor(() => { StandInHost.PumpUiThread(); return code.Text != "••••"; }, "the quick-link code");
        }
        finally { typeof(Rhino.RhinoApp).GetField("UiThread", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null); }
        var window = Views.Window;
        var room = new ConnectionData().FromUri(Views.Scan(window)).PrimaryValue;
        // Looks the quick-link code up on the local web service; its data must be the room id from
        // the QR code.
        var link = JObject.Parse(new WebClient().DownloadString(PluginHost.WebBase + "/api/links/" + code.Text));
        Assert.Equal(room, (string)link["data"]);

        var thumbnail = (Bitmap)Views.Field<ImageView>(window, "thumbView").Image;
        Assert.Equal(new Eto.Drawing.Size(640, 640), thumbnail.Size);
        // The 640 × 640 thumbnail must hold at least one pixel that is not fully transparent.
        using (var pixels = thumbnail.Lock())
            Assert.Contains(Enumerable.Range(0, 640 * 640), i => pixels.GetPixel(i % 640, i / 640).A > 0);

        var grid = Views.Field<GridView>(window, "statsView");
        Assert.False(grid.Visible);
        HeadlessPlatform.MouseDown(Views.Find<Label>(window, l => l.Text == "Stats for Nerds"));
        Assert.True(grid.Visible);
        var rows = grid.DataStore.Cast<QRCodeView.Statistic>().ToDictionary(r => r.Name, r => r.Value);
        var stats = ModelStats.GetStats(XRSession.Instance.Session);
        // Rows appear in the order of ModelStats' public fields, each value as its string.
        Assert.Equal(typeof(ModelStats).GetFields().Select(f => f.GetValue(stats).ToString()), rows.Values);
        // The two line curves are counted as polylines.
        Assert.Equal("2", rows["Polyline"]);
        // With no markers in the document, the marker warning is shown.
        Assert.True(Views.Field<Panel>(window, "markerWarningPanel").Visible);
        StandInHost.RunCommand("XRStop");
    }

    [Fact]
    public void ConnectionWindowShowsAPlaceholderWhileConnectingClosesWhenADeviceJoinsAndKeepsItsPlace()
    {
        var panel = Views.Panel();
        bool? placeholder = null;
        // The handler is hooked as each session is created, so it sees the Connecting state and
        // records whether the placeholder content was showing then.
        Action<XRSession> created = s => s.Session.StateChanged += (o, e) =>
        {
            if (e.Session.State == SessionState.Connecting) placeholder = Views.Window.Content == Views.Field<Panel>(Views.Window, "placeholderContent");
        };
        XRSession.Created += created;
        try { Views.Click(panel, Views.Connect); }
        finally { XRSession.Created -= created; }
        var window = Views.Window;
        Assert.True(placeholder);
        Assert.Same(Views.Field<Panel>(window, "mainContent"), window.Content);

        // Normal state first, so the location and size set next are the window's restore bounds.
        window.WindowState = WindowState.Normal;
        window.Location = new Eto.Drawing.Point(120, 80);
        window.Size = new Eto.Drawing.Size(900, 700);
        var device = Views.Device(Views.Scan(window), "Ada's phone", Schema.DeviceType.Quest);
        Views.WaitFor(() => !window.Visible, "the window to close when the device joins");
        // Closing when the device joins saves the bounds into the settings under this key.
        Assert.True(PluginHost.Settings.TryGetRectangle("QRWindowRestoreBounds", out var kept));
        Assert.Equal(new System.Drawing.Rectangle(120, 80, 900, 700), kept);

        // A marker now exists, so the reopened window hides the marker warning.
        StandInHost.RunCommand("XRMarker 1,2,3 M1");
        Views.Click(panel, Views.Connect);
        var again = Views.Window;
        Assert.True(again.Visible);
        // The new window opens with the saved bounds, in the normal state.
        Assert.Equal((new Eto.Drawing.Rectangle(120, 80, 900, 700), WindowState.Normal), (again.Bounds, again.WindowState));
        Assert.False(Views.Field<Panel>(again, "markerWarningPanel").Visible);
        device.Dispose();
        StandInHost.RunCommand("XRStop");
    }

    [Fact]
    public void ALinearBarcodesTextIsCentredUnderItsBars()
    {
        PluginHost.Load();
        var writer = new ZXing.Eto.Forms.BarcodeWriter { Format = ZXing.BarcodeFormat.EAN_13, Options = new ZXing.Common.EncodingOptions { Width = 300, Height = 100 } };
        var bitmap = writer.Write("5901234123457");
        // The text band is one line of Arial 10 at the bottom of the 100-pixel-high image.
        var band = (int)new Eto.Drawing.Font("Arial", 10).LineHeight;
        // Columns with any dark pixel (red below 0.5) in that band, which is the printed digits.
        var inked = Enumerable.Range(0, 300).Where(x => Enumerable.Range(100 - band, band).Any(y => bitmap.GetPixel(x, y).R < 0.5f)).ToArray();
        // The midpoint of the inked columns must lie within 10 pixels of 150, the centre of the
        // 300-pixel width. For example, ink from 40 to 260 gives exactly 150.
        Assert.InRange((inked.First() + inked.Last()) / 2.0, 140, 160);
    }
}
