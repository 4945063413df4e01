/*
 * Shows a Rhino Eto window with a QR code for a given string, a numeric app link code, an optional
 * missing-markers warning, a model thumbnail and a collapsible statistics grid. The string
 * constructor builds both content panels, renders the QR image, greys out the link code, can swap
 * in a spinner placeholder, restores the saved window bounds and saves them again on close.
 * Callers then fill it with SetImage, SetStats and SetQuickLinkCode, and switch to the layout with
 * ShowMainContent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;
using Bitmap = Eto.Drawing.Bitmap;
using Form = Eto.Forms.Form;
using Label = Eto.Forms.Label;
using Size = Eto.Drawing.Size;

namespace Callaro.RhinoCore.RhinoPlugin.UI
{
  public class QRCodeView : Form
  {
    /// <summary>
    /// Width of the right-hand info column, which is also the smallest width the QR panel may
    /// shrink to.
    /// </summary>
    const int INFOPANEL_WIDTH = 300;

    ImageView thumbView;
    ImageView qrView;
    GridView statsView;
    Panel placeholderContent;
    Panel mainContent;
    Panel markerWarningPanel;
    Label quickLinkCode;

    public QRCodeView()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Saves the window's size/position upon closing to persistent settings.
    /// </summary>
    void CachePosition()
    {
      // Both settings keys live under this plugin id and are read back by LoadPosition.
      var settings = Rhino.PersistentSettings.FromPlugInId(XRPlugin.Instance.Id);

      // Use LTRB to clone the rectangle. Saving the actual rectangle object saves a reference.
      // Use RestoreBounds instead of Bounds to get the pre-maximized position
      // https://developer.rhino3d.com/api/RhinoWindows/html/P_Rhino_UI_PersistableDialog_RestoreBounds.htm

      settings.SetRectangle(
        "QRWindowRestoreBounds",
        System.Drawing.Rectangle.FromLTRB(
          RestoreBounds.Left,
          RestoreBounds.Top,
          RestoreBounds.Right,
          RestoreBounds.Bottom
        )
      );

      settings.HideSettingFromUserInterface("QRWindowRestoreBounds");

      settings.SetBool("QRWindowMaximized", WindowState == WindowState.Maximized);
      settings.HideSettingFromUserInterface("QRWindowMaximized");
    }

    /// <summary>
    /// Restores the window's cached size/position from the persistent settings.
    /// </summary>
    void LoadPosition()
    {
      var settings = Rhino.PersistentSettings.FromPlugInId(XRPlugin.Instance.Id);

      if (settings.TryGetRectangle("QRWindowRestoreBounds", out System.Drawing.Rectangle bounds))
      {
        var etoBounds = new Eto.Drawing.Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        Location = etoBounds.Location;
        Width = etoBounds.Width;
        Height = etoBounds.Height;
      }

      // A missing flag also maximizes, so the first opening shows the window maximized.
      if (!settings.TryGetBool("QRWindowMaximized", out var maximized) || maximized)
        Maximize();
    }

    public QRCodeView(string qr, bool warnNoMarkers, bool showPlaceholder = false) : this()
    {
      // Check if markers are present and warn if not
      markerWarningPanel.Visible = warnNoMarkers;

      // The bitmap is rendered at 1280 px square and the ImageView scales it to fit its panel.
      qrView.Image = CreateQRCode(qr, 1280);

      // Show placeholder for the link code until it is set
      quickLinkCode.Text = "••••";
      // The grey dots stay until SetQuickLinkCode writes the real code in black.
      quickLinkCode.TextColor = Colors.LightGrey;

      if (showPlaceholder)
        ShowPlaceholder();

      LoadPosition();
      Closing += OnClose;
    }

    void OnClose(object sender, CancelEventArgs e)
    {
      CachePosition();
    }

    public void SetImage(System.Drawing.Bitmap image)
    {
      thumbView.Image = image.ToEto();
    }

    internal void SetStats(ModelStats stats)
    {
      statsView.DataStore = EnumerateStatistics(stats).ToList();
    }

    IEnumerable<Statistic> EnumerateStatistics(ModelStats stats)
    {
      var statsType = typeof(ModelStats);

      // Each public field of ModelStats becomes one grid row, and its value must be non-null
      // because ToString is called on it.
      foreach (var field in statsType.GetFields())
      {
        // Puts a space before each inner capital, so "MeshFaceCount" becomes "Mesh Face Count",
        // and the next line trims it to "Mesh Face".
        var name = Regex.Replace(field.Name, "((?<!^)([A-Z][a-z]|(?<=[a-z])[A-Z]))", " $1").Trim();
        name = name.Replace(" Count", "");

        yield return new Statistic(name, field.GetValue(stats).ToString());
      }
    }

    public void ShowPlaceholder()
    {
      Content = placeholderContent;
    }

    public void ShowMainContent()
    {
      Content = mainContent;
    }

    public void SetQuickLinkCode(string linkCode)
    {
      quickLinkCode.Text = linkCode;
      quickLinkCode.TextColor = Colors.Black;
    }

    static Bitmap CreateQRCode(string text, int size, int border = 0)
    {
      // A null string gives a null image, which leaves the QR view empty.
      if (text is null) return null;

      var writer = new ZXing.Eto.Forms.BarcodeWriter()
      {
        Format = BarcodeFormat.QR_CODE,
        Options = new EncodingOptions()
        {
          Height = size,
          Width = size,
          Margin = border
        }
      };
      writer.Options.Hints.Add(EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.M);

      return writer.Write(text);
    }

    #region UI
    /// <summary>
    /// The QR panel width is clamped between INFOPANEL_WIDTH and the smaller of the client height
    /// and the width left beside the info column; at 800x600 that gives max(300, min(600, 500)) =
    /// 500. The thumbnail is shown only above 750 px of client height, and mainContent is the
    /// starting content.
    /// </summary>
    void InitializeComponent()
    {
      Size = new Size(800, 600);
      MinimumSize = new Size(800, 600);

      BackgroundColor = Colors.White;

      Icon = LoadIcon("favicon.ico");
      Title = "Callaro";

      Topmost = true;
      Minimizable = false;
      ShowInTaskbar = false;

      qrView = new ImageView()
      {
        Size = new Size(-1, -1)
      };

      thumbView = new ImageView()
      {
        Width = 268,
        Height = 268
      };

      var qrViewPanel = new Panel
      {
        Padding = 32,
        Content = qrView,
        Width = Math.Max(INFOPANEL_WIDTH, Math.Min(ClientSize.Height, ClientSize.Width - INFOPANEL_WIDTH)),
      };

      var baseFont = new Label().Font;

      quickLinkCode = new Label
      {
        Text = "123454",
        Font = new Font(baseFont.Family, 48, FontStyle.Bold),
        TextAlignment = TextAlignment.Center
      };

      markerWarningPanel = new Panel
      {
        Content = new StackLayout
        {
          Spacing = 4,
          Padding = 8,
          Items =
          {
            new Label
            {
              Text = "No Markers Found",
              Font = new Font(baseFont.Family, 12, FontStyle.Bold),
              TextColor = Colors.DarkOrange
            },
            new Label
            {
              Text = "Markers are required for precise placement."
            },
            new Label
            {
              Text = "Add or print markers with the XRMarker command."
            }
          }
        }
      };

      // Adjust QR code size when window resizes
      SizeChanged += (sender, e) =>
      {
        qrViewPanel.Width = Math.Max(INFOPANEL_WIDTH, Math.Min(ClientSize.Height, ClientSize.Width - INFOPANEL_WIDTH));

        // If the window is short (in landscape), don't show the thumb view
        thumbView.Visible = ClientSize.Height > 750;
      };

      // Hide thumbView until at least 750px height is reached (to prevent clipping the Content)
      Shown += (sender, e) =>
      {
        qrViewPanel.Width = Math.Max(INFOPANEL_WIDTH, Math.Min(ClientSize.Height, ClientSize.Width - INFOPANEL_WIDTH));
        thumbView.Visible = ClientSize.Height > 750;
      };

      // Stats section
      var statsLabel = new Label
      {
        Text = "Stats for Nerds",
        TextColor = Colors.LightGrey,
        Cursor = Cursors.Pointer
      };
      statsLabel.MouseDown += (obj, arg) => statsView.Visible = !statsView.Visible;

      statsView = new GridView()
      {
        Visible = false,
        ShowHeader = false,
        Height = 120,
        Columns =
        {
          new GridColumn
          {
            HeaderText = "Item",
            Editable = false,
            DataCell = new TextBoxCell
            {
              Binding = Binding.Property<Statistic, string>(kvp => kvp.Name)
            }
          },
          new GridColumn
          {
            HeaderText = "Count",
            AutoSize = true,
            Editable = false,
            DataCell = new TextBoxCell
            {
              Binding = Binding.Property<Statistic, string>(kvp => kvp.Value)
            }
          }
        }
      };

      mainContent = new Panel
      {
        Content = new TableLayout
        {
          Rows =
          {
            new TableRow
            {
              ScaleHeight = true,
              Cells =
              {
                new TableCell { ScaleWidth = true },
                qrViewPanel,
                new TableCell
                {
                  Control = new TableLayout
                  {
                    Padding = 16,
                    Size = new Size(INFOPANEL_WIDTH, -1),
                    Rows =
                    {
                      new TableRow { ScaleHeight = true },
                      new TableRow
                      {
                        Cells =
                        {
                          new StackLayout
                          {
                            Spacing = 8,
                            Padding = 8,
                            Items =
                            {
                              thumbView,

                              new Label
                              {
                                Text = "App Link",
                                Font = new Font(baseFont.Family, 16, FontStyle.Bold)
                              },
                              quickLinkCode,
                              new Label
                              {
                                Text = "Scan this QR code with your Mobile or HoloLens to connect."
                              },
                              new Label
                              {
                                Text = "For Quest headsets, launch Callaro and enter the numbers above."
                              }
                            }
                          }
                        }
                      },
                      new TableRow { Cells = { markerWarningPanel } },
                      new TableRow
                      {
                        Cells =
                        {
                          new StackLayout
                          {
                            Spacing = 4,
                            Padding = 8,
                            Items =
                            {
                              new Label
                              {
                                Text = "Trouble Connecting?",
                                Font = new Font(baseFont.Family, 12, FontStyle.Bold),
                                TextColor  = Colors.Gray
                              },
                              new Label
                              {
                                Text = "Find help at docs.xrmodel.example",
                                TextColor = Colors.Gray
                              }
                            }
                          }
                        }
                      },
                      new TableRow
                      {
                        Cells =
                        {
                          new StackLayout
                          {
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            Padding = 8,
                            Items =
                            {
                              statsLabel,
                              statsView
                            }
                          }
                        }
                      },
                      new TableRow
                      {
                        ScaleHeight = true,
                      }
                    }
                  }
                },
                new TableCell { ScaleWidth = true },
              }
            }
          },
        },
      };

      // QR Code is hidden until connecting phase message is received.
      placeholderContent = new Panel()
      {
        Size = new Size(-1, -1),
        Content = new TableLayout
        {
          Rows =
          {
            new TableRow { ScaleHeight = true },
            new TableRow
            {
              Cells =
              {
                new StackLayout
                {
                  Size = new Size(-1, -1),
                  Orientation = Orientation.Vertical,
                  HorizontalContentAlignment = HorizontalAlignment.Center,
                  VerticalContentAlignment = VerticalAlignment.Center,
                  Spacing = 16,
                  Items =
                  {
                    new Spinner
                    {
                      Enabled = true,
                      Size = new Size(64, 64)
                    },
                    new Label { Text = "Connecting..." }
                  }
                }
              }
            },
            new TableRow { ScaleHeight = true }
          }
        }
      };

      Content = mainContent;
    }
    #endregion


    #region Helpers
    public static Bitmap LoadBitmap(string resource)
    {
      // The resource name is the full name of the EmbeddedResources type, a dot, and the file
      // name.
      return Bitmap.FromResource(typeof(EmbeddedResources).FullName + "." + resource);
    }

    public static Icon LoadIcon(string resource)
    {
      return Icon.FromResource(typeof(EmbeddedResources).FullName + "." + resource);
    }

    static ulong currentId;

    /// <summary>
    /// Applies the style action once, then registers the same action as an Eto style under a new
    /// numeric name taken from the static currentId counter, so each widget gets its own style key.
    /// </summary>
    T Styled<T>(Action<T> style) where T : Eto.Widget
    {
      var widget = Activator.CreateInstance<T>();
      style(widget);
      widget.Style = $"{currentId++}";
      Eto.Style.Add(widget.Style, new Eto.StyleWidgetHandler<T>(style));
      return widget;
    }
    #endregion

    /// <summary>
    /// Row item for the stats grid, whose two columns bind to Name and Value.
    /// </summary>
    public class Statistic
    {
      public string Name { get; set; }
      public string Value { get; set; }

      public Statistic(string name, string value)
      {
        Name = name;
        Value = value;
      }
    }
  }
}
