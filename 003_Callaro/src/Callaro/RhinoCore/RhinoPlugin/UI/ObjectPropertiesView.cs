/*
 * Shows and edits the interactivity and display-mode overrides shared by the XR-compatible objects
 * selected in the active Rhino document. Rhino selection events clear the stored selection and
 * schedule a throttled refresh on the UI thread. The refresh reads the selection, works out
 * whether each property is common or varies, fills the two drop-downs and then stores the objects
 * in selectedObjs. Choosing an item from a drop-down's context menu writes the value to every
 * stored object. The panel hides itself when nothing compatible is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Eto.Drawing;
using Eto.Forms;
using Rhino.DocObjects;

namespace Callaro.RhinoCore.RhinoPlugin.UI
{
  public class ObjectPropertiesView : Panel
  {
    List<RhinoObject> selectedObjs;
    /// <summary>
    /// Static, so every instance's refreshes share one throttler and the "selection" key.
    /// </summary>
    static Throttler throttler = new Throttler(50);

    DropDown interactivityDropDown;
    DropDown displayModeDropDown;
    Label configLabel;

    /// <summary>
    /// Null here means either "Inherited" or "&lt;varies&gt;"; the drop-down text tells the two
    /// apart.
    /// </summary>
    InteractionType? currentInteractionType;
    DisplayMode? currentDisplayMode;

    /// <summary>
    /// Source of unique style names for Styled; each call uses the next number.
    /// </summary>
    private long currentId = 1000;

    public ObjectPropertiesView()
    {
      this.InitializeComponent();

      Rhino.RhinoDoc.SelectObjects += OnSelectionChanged;
      Rhino.RhinoDoc.DeselectObjects += OnSelectionChanged;
      Rhino.RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;

      // following emulates deselect, which would make shown true at startup,
      // that isn't ideal because it would enlarge the rhino window at plugin start
      this.Visible = false;
      var doc = Rhino.RhinoDoc.ActiveDoc;
      if (doc != null)
      {
        // Fills the panel from a selection that already exists when the panel is created.
        OnSelectionChanged(doc);
      }
    }

    protected override void Dispose(bool disposing)
    {
      // The static events would otherwise keep a closed panel alive and updating its controls.
      Rhino.RhinoDoc.SelectObjects -= OnSelectionChanged;
      Rhino.RhinoDoc.DeselectObjects -= OnSelectionChanged;
      Rhino.RhinoDoc.DeselectAllObjects -= OnDeselectAllObjects;
      base.Dispose(disposing);
    }

    void OnDeselectAllObjects(object sender, Rhino.DocObjects.RhinoDeselectAllObjectsEventArgs e)
    {
      // Clears the list directly, without the throttled refresh, so menu edits stop applying at
      // once.
      this.selectedObjs = null;
      this.Visible = false;

    }

    void OnSelectionChanged(object sender, Rhino.DocObjects.RhinoObjectSelectionEventArgs e)
    {
      // Cleared before the throttled refresh runs, so menu edits made in the meantime change no
      // objects.
      this.selectedObjs = null;
      this.OnSelectionChanged(e.Document);
    }
    void OnSelectionChanged(Rhino.RhinoDoc doc)
    {
      throttler.Throttle("selection", () =>
      {

        Application.Instance.Invoke(() =>
        {
          // The arguments include light objects and leave out grips.
          var objs = doc.Objects.GetSelectedObjects(true, false).Where(x => x.IsXRCompatible()).ToList();

          configLabel.Text = $"Overrides ({objs.Count} object{(objs.Count == 1 ? "" : "s")})";

          if (objs.Count > 0)
            this.Visible = true;
          else
          {
            this.selectedObjs = null;
            this.Visible = false;
            return;
          }

          // The first object is the reference. For display modes A, A, B, the check at i = 2 sets
          // variedDisplayMode.
          InteractionType? interactiveness = objs[0].XRGetProperties()?.Interactivity ?? null;
          DisplayMode? displayMode = objs[0].XRGetProperties()?.DisplayMode ?? null;

          bool variedInteractive = false;
          bool variedDisplayMode = false;
          for (int i = 1; i < objs.Count; i++)
          {
            var other = objs[i].XRGetProperties();
            if (!variedInteractive && other?.Interactivity != interactiveness)
              variedInteractive = true;
            if (!variedDisplayMode && other?.DisplayMode != displayMode)
              variedDisplayMode = true;
            // Once both properties vary, the remaining objects cannot change the result.
            if (variedDisplayMode && variedInteractive)
              break;
          }

          if (variedDisplayMode)
          {
            currentDisplayMode = null;
            displayModeDropDown.DataStore = new object[] { "<varies>" };
            displayModeDropDown.SelectedValue = "<varies>";
          }
          else
          {
            currentDisplayMode = displayMode;
            if (currentDisplayMode == null)
            {
              displayModeDropDown.DataStore = new object[] { "Inherited" };
              displayModeDropDown.SelectedValue = "Inherited";

            }
            else
            {
              displayModeDropDown.DataStore = new object[] { currentDisplayMode };
              displayModeDropDown.SelectedValue = currentDisplayMode;

            }
          }


          if (variedInteractive)
          {
            currentInteractionType = null;
            interactivityDropDown.DataStore = new object[] { "<varies>" };
            interactivityDropDown.SelectedValue = "<varies>";
          }
          else
          {
            currentInteractionType = interactiveness;
            if (currentInteractionType == null)
            {
              interactivityDropDown.DataStore = new object[] { "Inherited" };
              interactivityDropDown.SelectedValue = "Inherited";

            }
            else
            {
              interactivityDropDown.DataStore = new object[] { currentInteractionType.Value };
              interactivityDropDown.SelectedValue = currentInteractionType.Value;

            }

          }
          // Assigned last, so edits only reach objects whose values the drop-downs already show.
          selectedObjs = objs;
        });

      });
    }

    /// <summary>
    /// A null type sets every object back to inheriting. The document manager passed may be null if
    /// no session is running.
    /// </summary>
    void OnInteractionTypeChanged(InteractionType? type)
    {
      if (selectedObjs != null)
      {
        foreach (var item in selectedObjs)
        {
          item.XRSetInteractivity<XRObjectProperties>(type, XRSession.Instance?.DocumentWatcher?.DocManager);
        }

      }
    }

    void OnDisplayModeChanged(DisplayMode? mode)
    {
      if (selectedObjs != null)
      {
        foreach (var item in selectedObjs)
        {
          item.XRSetDisplayMode<XRObjectProperties>(mode, XRSession.Instance?.DocumentWatcher?.DocManager);
        }
      }
    }


    /// <summary>
    /// Each drop-down holds a single entry showing the current value. MouseDown rebuilds its
    /// context menu on every click. Interactivity is edited as flags: checking an item ORs its bit
    /// into current and unchecking clears it with AND NOT. None and Move are not offered. Display
    /// mode takes a single value.
    /// </summary>
    void InitializeComponent()
    {

      var defaultFont = new Label().Font;
      var headerFont = new Font(defaultFont.Family, defaultFont.Size + 1, FontStyle.None, FontDecoration.None);

      this.configLabel = this.Styled<Label>(itm =>
      {
        itm.Font = headerFont;
      });
      this.configLabel.Text = "## Objects Selected";
      this.interactivityDropDown = new DropDown() { DataStore = new object[] { "Inherited" }, SelectedValue = "Inherited" };
      this.interactivityDropDown.MouseDown += (obj, arg) =>
      {
        var current = currentInteractionType.GetValueOrDefault();
        var clear = new CheckMenuItem() { Checked = currentInteractionType == null, Text = "Inherited" };
        clear.CheckedChanged += (sender, e) =>
        {
          this.currentInteractionType = null;
          this.OnInteractionTypeChanged(this.currentInteractionType);

          interactivityDropDown.DataStore = new object[] { "Inherited" };
          interactivityDropDown.SelectedValue = "Inherited";
        };
        var menu = new ContextMenu(new MenuItem[] { clear }.Concat(
          Enum.GetValues(typeof(InteractionType)).Cast<InteractionType>()
        .Where(x => x != InteractionType.None && x != InteractionType.Move)
        .Select(x =>
        {
          var itm = new CheckMenuItem() { Checked = current.HasFlag(x), Text = x.ToString() };
          itm.CheckedChanged += (sender, e) =>
          {
            if (itm.Checked)
            {
              current |= x;
            }
            else
            {
              current &= ~x;
            }
            this.currentInteractionType = current;
            this.OnInteractionTypeChanged(this.currentInteractionType);

            interactivityDropDown.DataStore = new object[] { this.currentInteractionType.Value };
            interactivityDropDown.SelectedValue = this.currentInteractionType.Value;
          };
          return itm;
        })));
        menu.Show(interactivityDropDown, new PointF(0, interactivityDropDown.Height));

      };


      this.displayModeDropDown = new DropDown() { DataStore = new object[] { "Inherited" }, SelectedValue = "Inherited" };
      this.displayModeDropDown.MouseDown += (obj, arg) =>
      {
        var clear = new CheckMenuItem() { Checked = currentDisplayMode == null, Text = "Inherited" };
        clear.CheckedChanged += (sender, e) =>
        {
          this.currentDisplayMode = null;
          this.OnDisplayModeChanged(this.currentDisplayMode);

          displayModeDropDown.DataStore = new object[] { "Inherited" };
          displayModeDropDown.SelectedValue = "Inherited";
        };
        var menu = new ContextMenu(new MenuItem[] { clear }.Concat(
          Enum.GetValues(typeof(DisplayMode)).Cast<DisplayMode>()
        .Select(x =>
        {
          var itm = new CheckMenuItem() { Checked = currentDisplayMode == x, Text = x.ToString() };
          itm.CheckedChanged += (sender, e) =>
          {
            this.currentDisplayMode = x;
            this.OnDisplayModeChanged(this.currentDisplayMode);

            displayModeDropDown.DataStore = new object[] { this.currentDisplayMode?.ToString() };
            displayModeDropDown.SelectedValue = this.currentDisplayMode?.ToString();
          };
          return itm;
        })));
        menu.Show(displayModeDropDown, new PointF(0, displayModeDropDown.Height));

      };

      this.Content = new DynamicLayout
      {
        Rows =
        {
          new Panel() { Padding=new Padding(0,10,0,5),Content= this.configLabel},
          new TableLayout
          {
            Rows =
            {
              new TableRow { Cells = { new Label() { Width=80,Text= "Interactivity" }, this.interactivityDropDown } },
              new TableRow { Cells = { "Display Mode", this.displayModeDropDown } },



            }
          }
        }
      };

    }

    /// <summary>
    /// Applies the style action at once and registers the same action under a fresh numeric style
    /// name taken from currentId.
    /// </summary>
    private T Styled<T>(Action<T> style)
                            where T : Eto.Widget
    {
      var itm = Activator.CreateInstance<T>();
      style(itm);

      var style2 = (currentId++).ToString();
      itm.Style = style2;
      Eto.Style.Add(style2, new Eto.StyleWidgetHandler<T>(style));
      return itm;
    }



    public static Bitmap LoadBitmap(string resource)
    {
      // The resource name is the full name of EmbeddedResources, a dot, then the given name.
      return Bitmap.FromResource(typeof(EmbeddedResources).FullName + "." + resource);
    }
  }
}
