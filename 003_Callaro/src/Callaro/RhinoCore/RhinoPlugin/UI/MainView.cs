/*
 * Builds a panel that reports the state of the current XRSession, lists its connected users, and
 * offers buttons to connect a device, publish the model and open the documentation. The
 * constructor builds the controls and then subscribes to the static XRSession Created and Disposed
 * events. Those handlers attach or detach the per-session user and state handlers. Every handler
 * does its UI work inside Application.Instance.Invoke, so control updates run on the UI thread.
 * The ConnectionStatus setter turns a SessionState into label text and button enablement, and
 * SetListViewVisible shows either the user list or the status label.
 */
using Callaro.RhinoCore.RhinoPlugin.UI;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Image = Eto.Drawing.Image;
using System.Reflection;

namespace Callaro.RhinoCore.RhinoPlugin.UI
{
  [System.Runtime.InteropServices.Guid("A9DB9296-E548-4E6D-8DDF-5590C773C651")]
  public class MainView : Panel
  {
    public const string PANEL_ID = "A9DB9296-E548-4E6D-8DDF-5590C773C651";
    private Button publishButton;
    private Button connectButton;
    private Button docsButton;
    private Label connectionStatusDescription;
    private Scrollable connectedUserScrollable;
    private StackLayout connectedUserList;

    /// <summary>
    /// Initializes a new instance of the <see cref="MainView" /> class.
    /// </summary>
    public MainView()
    {
      InitializeComponent();
      XRSession.Created += OnSyncCreated;
      XRSession.Disposed += OnSyncDisposed;
      // A session that already exists when the panel is built is handled as if it had just been
      // created. Otherwise the panel resets to an empty list and the Closed state.
      if (XRSession.Instance != null)
        OnSyncCreated(XRSession.Instance);
      else
        OnSyncDisposed(null);
      connectButton.Click += OnConnectButtonClick;
      publishButton.Click += OnPublishButtonClick;
      docsButton.Click += OnDocsButtonClick;
    }

    protected override void Dispose(bool disposing)
    {
      // The static events would otherwise keep a closed panel alive and updating its controls.
      XRSession.Created -= OnSyncCreated;
      XRSession.Disposed -= OnSyncDisposed;
      base.Dispose(disposing);
    }

    private void OnDocsButtonClick(object sender, EventArgs e)
    {
      RhinoCore.Utils.StartProcess("https://docs.callaro.example");
    }

    private void OnSyncCreated(XRSession sync)
    {
      Application.Instance.Invoke(() =>
      {
        sync.UserAdded += OnUserAdded;
        sync.UserRemoved += OnUserRemoved;
        sync.Session.StateChanged += OnStateChanged;
        // Users already in the session when it is picked up are added here, so the list includes
        // them too.
        foreach (var user in sync.Users)
          OnUserAdded(user);
        ConnectionStatus = sync.Session.State;
        SetListViewVisible();
      });
    }

    private void OnSyncDisposed(XRSession sync)
    {
      Application.Instance.Invoke(() =>
      {
        // sync is null when the constructor finds no session, so only the UI reset runs.
        if (sync != null)
        {
          sync.Session.StateChanged -= OnStateChanged;
          sync.UserAdded -= OnUserAdded;
          sync.UserRemoved -= OnUserRemoved;
        }
        connectedUserList.Items.Clear();
        SetListViewVisible();
        ConnectionStatus = SessionState.Closed;
      });
    }

    private void OnStateChanged(object sender, SessionEventArgs e)
    {
      Application.Instance.Invoke(() => { ConnectionStatus = e.Session.State; });
    }

    private void OnUserAdded(XRUser obj)
    {
      Application.Instance.Invoke(() =>
      {
        connectedUserList.Items.Add(new ConnectedUserView(obj));
        SetListViewVisible();
      });
    }

    private void OnUserRemoved(XRUser obj)
    {
      Application.Instance.Invoke(() =>
      {
        // Finds the entry by comparing each ConnectedUserView's Owner with the removed user. The
        // cast assumes the list holds only ConnectedUserView controls. If nothing matches, the
        // list is left unchanged.
        var item =
          connectedUserList.Items.Where(x => ((ConnectedUserView)x.Control).Owner == obj).FirstOrDefault();
        if (item != null) connectedUserList.Items.Remove(item);
        SetListViewVisible();
      });
    }

    private void SetListViewVisible()
    {
      // Swaps what the scrollable shows: with zero entries it shows the status label, and once a
      // first user is added it shows the list.
      connectedUserScrollable.Content = connectedUserList.Items.Count == 0
        ? connectionStatusDescription : connectedUserList;
    }

    public SessionState ConnectionStatus
    {
      set
      {
        // Failed shows the same text as Closed, and any state not named here shows "Connection
        // failed.". Only Connecting disables both buttons.
        switch (value)
        {
          case SessionState.Closed:
          case SessionState.Failed:
            connectionStatusDescription.Text = "Not connected.";
            connectButton.Enabled = true;
            publishButton.Enabled = true;
            break;

          case SessionState.Connecting:
            connectionStatusDescription.Text = "Connecting....";
            connectButton.Enabled = false;
            publishButton.Enabled = false;
            break;

          case SessionState.Connected:
            connectionStatusDescription.Text = "Ready.";
            connectButton.Enabled = true;
            publishButton.Enabled = true;
            break;

          default:
            connectionStatusDescription.Text = "Connection failed.";
            connectButton.Enabled = true;
            publishButton.Enabled = true;
            break;
        }
      }
    }

    private void OnConnectButtonClick(object sender, EventArgs e)
    {
      // With a live session the QR code is shown again. Otherwise the start command is run by its
      // English name, which creates the session.
      if (XRSession.Instance != null)
      {
        // Session already exists - show the connection QR code
        XRStartCommand.ShowConnectionQRCode(XRSession.Instance, false);
      }
      else
      {
        // Start the connection through the start command
        RhinoApp.RunScript(XRStartCommand.Instance.EnglishName, true);
      }
    }

    private void OnPublishButtonClick(object sender, EventArgs e)
    {
      // The button stays disabled only while the RunScript call is running and is enabled again as
      // soon as it returns.
      publishButton.Enabled = false;
      RhinoApp.RunScript(XRPublishCommand.Instance.EnglishName, true);
      publishButton.Enabled = true;
    }

    public static readonly Color COLOR_CALLARO_PURPLE = Color.Parse("#4D15CE");

    void InitializeComponent()
    {
      Size = new Size(-1, -1);

      // Set up a minimum size so the window can't get too small.
      MinimumSize = new Size(150, 300);

      var connectButtonIcon = LoadBitmap("Rhino_Connect_Button.png");
      var uploadButtonIcon = LoadBitmap("Rhino_Upload_Button.png");
      var docsButtonIcon = LoadBitmap("Rhino_Help_Button.png");

      connectButton = Styled<Button>(itm =>
      {
        itm.Size = new Size(-1, ((Image)connectButtonIcon).Height / 2 + 6);
        itm.BackgroundColor = COLOR_CALLARO_PURPLE;
        itm.TextColor = Colors.Black;
        itm.ToolTip = "Show a QR code to connect a device";
        itm.ImagePosition = ButtonImagePosition.Overlay;
        itm.Image = connectButtonIcon;
        itm.Cursor = Cursors.Pointer;
      });

      publishButton = Styled<Button>(itm =>
      {
        itm.Size = new Size(-1, ((Image)uploadButtonIcon).Height / 2 + 6);
        itm.BackgroundColor = COLOR_CALLARO_PURPLE;
        itm.TextColor = Colors.White;
        itm.ToolTip = "Publish this model to the cloud";
        itm.ImagePosition = ButtonImagePosition.Overlay;
        itm.Image = uploadButtonIcon;
        itm.Cursor = Cursors.Pointer;
      });

      docsButton = Styled<Button>(itm =>
      {
        itm.Size = new Size(-1, ((Image)docsButtonIcon).Height / 2 + 6);
        itm.BackgroundColor = Colors.White;
        itm.TextColor = Colors.Black;
        itm.ToolTip = "Open Callaro Documentation";
        itm.ImagePosition = ButtonImagePosition.Overlay;
        itm.Image = docsButtonIcon;
        itm.Cursor = Cursors.Pointer;
      });

      connectionStatusDescription = Styled<Label>(itm =>
      {
        itm.VerticalAlignment = VerticalAlignment.Center;
        itm.TextAlignment = TextAlignment.Center;
        itm.TextColor = Colors.Gray;
      });
      connectionStatusDescription.Text = "Status Description";

      connectedUserList = new StackLayout();
      connectedUserScrollable = new Scrollable() { Content = connectionStatusDescription };

      Content = new DynamicLayout
      {
        Rows =
         {
            new DynamicRow
            {
                new DynamicControl
                {
                    YScale = true,
                    Control = new DynamicLayout
                    {
                        Padding = new Padding(8,8,8,8),
                        Spacing = new Size(8,4),
                        Rows =
                        {
                          connectButton,
                          publishButton,
                          new DynamicRow
                          {
                            new DynamicControl
                            {
                                YScale = true,
                                Control = connectedUserScrollable,
                            }
                          },
                          docsButton,
                          new Panel
                          {
                            Content = new DynamicLayout
                            {
                              Rows =
                              {
                                new DocumentPropertiesView(),
                                new ObjectPropertiesView(),
                              }
                            }
                          }
                        }
                    },
               }
            }
          }
      };
    }

    public static Bitmap LoadBitmap(string resource)
    {
      // Explicitly define the "Eto" namespace here because otherwise it tries to use Eto.Forms.Resources and you'll have a bad day
      return Eto.Drawing.Bitmap.FromResource(typeof(EmbeddedResources).FullName + "." + resource);
    }

    public static Icon LoadIcon(string resource)
    {
      return Eto.Drawing.Icon.FromResource(typeof(EmbeddedResources).FullName + "." + resource);
    }

    /// <summary>
    /// Static, so style names stay unique across every MainView instance. The first styled widget
    /// gets "0".
    /// </summary>
    static ulong currentId = 0;
    private T Styled<T>(Action<T> style)
        where T : Eto.Widget, new()
    {
      var item = new T();
      style(item);
      item.Style = (currentId++).ToString();
      // Registers the same style action under the widget's unique style name, so Eto applies it
      // again whenever that style is applied.
      Eto.Style.Add(item.Style, new Eto.StyleWidgetHandler<T>(style));
      return item;
    }
  }
}
