/*
 * Adds a "Live Tracing" menu item that, while checked, highlights the objects of the active
 * Grasshopper document whose solution phase is Blank, along with the wires between them. The
 * on/off state is saved in the Grasshopper settings and restored on load. Turning it on registers
 * a FlowTagArtist on the canvas and subscribes to canvas document switches and to the current
 * document's SolutionStart event. OnSolutionStart fills the artist's object and wire lists, and
 * the artist paints them just before the canvas draws its wires. Turning it off removes the artist
 * and both subscriptions.
 */
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.TagArtists;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;

namespace Callaro.RhinoCore.GrasshopperPlugin {
  public class LiveUpdateDisplay : DelayedLoadMenuItem {

    public static bool IsLiveDisplayEnabled;

    private System.Windows.Forms.ToolStripMenuItem toggleLiveDisplayButton;
    /// <summary>
    /// Counts SolutionStart events while tracing is on. Its parity picks the highlight colour, so
    /// consecutive solutions alternate between yellow and lime.
    /// </summary>
    private static int _updateCount = 0;

    private FlowTagArtist? _flowTagArtist;

    /// <summary>
    /// Reads the saved setting, false if it was never set, before building the menu item so the
    /// check mark matches it. The artist is attached at once if tracing was left on.
    /// </summary>
    public override void OnLoaded(System.Windows.Forms.ToolStripMenuItem parent) {
      IsLiveDisplayEnabled = Grasshopper.Instances.Settings.GetValue("IsLiveDisplayEnabled", false);

#pragma warning disable CA1416

      toggleLiveDisplayButton = parent.DropDown.Items.Add("Live Tracing", Resources.Nodes, OnLiveDisplayToggled) as System.Windows.Forms.ToolStripMenuItem;
      toggleLiveDisplayButton!.ToolTipText = "Visually shows which components are updating in the document";
      toggleLiveDisplayButton.Checked = IsLiveDisplayEnabled;

#pragma warning restore CA1416

      if (IsLiveDisplayEnabled) {
        LoadTagArtist();
      }
    }

    /// <summary>
    /// Flips the static flag and the check mark together, then attaches or detaches the artist and
    /// saves the new state so it survives a restart.
    /// </summary>
    void OnLiveDisplayToggled(object sender, EventArgs e) {
      toggleLiveDisplayButton.Checked = IsLiveDisplayEnabled = !IsLiveDisplayEnabled;

      if (IsLiveDisplayEnabled) {
        LoadTagArtist();
      } else {
        UnloadTagArtist();
      }

      Grasshopper.Instances.Settings.SetValue("IsLiveDisplayEnabled", IsLiveDisplayEnabled);
    }

    /// <summary>
    /// Creates the artist once and reuses it on later toggles. Removing the handler before adding
    /// it keeps a single subscription if this runs twice. The ChangeActiveDocument call hooks the
    /// document already open, since DocumentChanged only fires on later switches.
    /// </summary>
    public void LoadTagArtist() {
      _flowTagArtist ??= new FlowTagArtist();
      Instances.ActiveCanvas.AddTagArtist(_flowTagArtist);

      Instances.ActiveCanvas.DocumentChanged -= OnDocumentChanged;
      Instances.ActiveCanvas.DocumentChanged += OnDocumentChanged;
      ChangeActiveDocument(null, Instances.ActiveCanvas?.Document);
    }

    /// <summary>
    /// Clears the highlight list as well as removing the artist, so a later LoadTagArtist shows no
    /// stale objects. ChangeActiveDocument then drops the current document's SolutionStart
    /// subscription.
    /// </summary>
    public void UnloadTagArtist() {
      if (_flowTagArtist is not null) {
        Instances.ActiveCanvas.RemoveTagArtist(_flowTagArtist);
        _flowTagArtist.ObjectsToHighlight.Clear();
      }

      Instances.ActiveCanvas.DocumentChanged -= OnDocumentChanged;
      ChangeActiveDocument(Instances.ActiveCanvas?.Document, null);
    }

    void OnDocumentChanged(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e) {
      ChangeActiveDocument(e.OldDocument, e.NewDocument);
    }

    /// <summary>
    /// Moves the SolutionStart subscription from the old document to the new one, with the same
    /// remove-then-add guard against duplicates. It then clears highlights left from the previous
    /// document and forces a redraw.
    /// </summary>
    void ChangeActiveDocument(GH_Document? oldDoc, GH_Document? newDoc) {
      if (oldDoc is not null)
        oldDoc.SolutionStart -= OnSolutionStart;

      if (newDoc is not null) {
        newDoc.SolutionStart -= OnSolutionStart;
        newDoc.SolutionStart += OnSolutionStart;
      }

      if (_flowTagArtist is not null) {
        _flowTagArtist.ObjectsToHighlight.Clear();
        Instances.RedrawCanvas();
      }
    }

    /// <summary>
    /// Runs at the start of each document solution. Only GH_ActiveObject instances are kept, and of
    /// those only the objects in the Blank phase are highlighted.
    /// </summary>
    void OnSolutionStart(object sender, GH_SolutionEventArgs e) {
      if (IsLiveDisplayEnabled && _flowTagArtist is not null) {
        _updateCount++;
        var objectsList = e.Document.EnabledObjects();
        var objectsList2 = new List<IGH_ActiveObject>();

        foreach (var activeObject in objectsList) {
          if (activeObject is GH_ActiveObject goo) {
            objectsList2.Add(goo);
          }
        }

        // The progress total decides how the lists change. With a total of 0, the object list is
        // replaced and the wire list reset. Otherwise the Blank objects are appended to the
        // existing list, and wires gathered earlier are kept.
        e.Document.SolutionProgress(out int total, out int processed);

        if (total == 0) {
          _flowTagArtist.ObjectsToHighlight = objectsList2.Where(x => x.Phase == GH_SolutionPhase.Blank).ToList();
          _flowTagArtist.WiresToHighlight = new List<Tuple<IGH_Param, IGH_Param>>();
        } else {
          _flowTagArtist.ObjectsToHighlight.AddRange(objectsList2.Where(x => x.Phase == GH_SolutionPhase.Blank).ToList());
        }

        // A wire is recorded only when both of its ends are highlighted. Each source whose
        // top-level owning object is in ObjectsToHighlight adds a (receiving param, source param)
        // pair. Sources are read from the inputs of a highlighted component, or from a highlighted
        // standalone parameter.
        foreach (var obj in _flowTagArtist.ObjectsToHighlight) {

          if (obj is IGH_Component comp) {
            foreach (var input in comp.Params.Input) {
              foreach (var source in input.Sources) {
                var topLevelObj = source?.Attributes?.GetTopLevel?.DocObject;

                if (topLevelObj is not null && _flowTagArtist.ObjectsToHighlight.Contains(topLevelObj)) {
                  _flowTagArtist.WiresToHighlight.Add(new Tuple<IGH_Param, IGH_Param>(input, source));
                }
              }
            }
          } else if (obj is IGH_Param param) {
            foreach (var source in param.Sources) {
              var topLevelObj = source?.Attributes?.GetTopLevel?.DocObject;

              if (topLevelObj is not null && _flowTagArtist.ObjectsToHighlight.Contains(topLevelObj)) {
                _flowTagArtist.WiresToHighlight.Add(new Tuple<IGH_Param, IGH_Param>(param, source));
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Holds the lists that OnSolutionStart fills and paints them. The outer class's static flag
    /// and update count decide whether it draws and in which colour.
    /// </summary>
    public class FlowTagArtist : GH_TagArtist {

      public static readonly Guid FlowTagId = new("7A5541B0-87A3-4536-8A70-EB81FA940285");

      public List<IGH_ActiveObject> ObjectsToHighlight = new();
      public List<Tuple<IGH_Param, IGH_Param>> WiresToHighlight = new();

      /// <summary>
      /// This is constant false, so the moving-dot branches in BeforeWirePaint never run.
      /// </summary>
      private static readonly bool _animatedPaths = false;
      private static readonly float _offset = 8.0f;
      private static readonly float _radius = 6.0f;

      private static readonly int _alpha = 200;
      private static readonly int _wireAlpha = 200;

      private static readonly Brush[] _scheme = new Brush[] {
        new SolidBrush(Color.FromArgb(_alpha, Color.Yellow)),
        new SolidBrush(Color.FromArgb(_alpha, Color.Lime))
      };

      private static readonly Pen[] _wireScheme = new Pen[] {
        new Pen(Color.FromArgb(_wireAlpha, Color.Yellow), 8),
        new Pen(Color.FromArgb(_wireAlpha, Color.Lime), 8)
      };

      public FlowTagArtist() : base(FlowTagId) { }

      /// <summary>
      /// Paint is called for each canvas channel. The remove-then-add keeps exactly one pending
      /// BeforeWirePaint handler, which then removes itself. The highlight is therefore drawn once
      /// per repaint, before the wires are painted.
      /// </summary>
      public override void Paint(GH_Canvas canvas, GH_CanvasChannel channel) {
        canvas.CanvasPrePaintWires -= BeforeWirePaint;
        canvas.CanvasPrePaintWires += BeforeWirePaint;
      }

      private void BeforeWirePaint(GH_Canvas canvas) {
        canvas.CanvasPrePaintWires -= BeforeWirePaint;

        if (IsLiveDisplayEnabled && ObjectsToHighlight.Count > 0) {
          // The colour index is _updateCount modulo 2. For example, a count of 3 gives index 1,
          // which is lime for both the fills and the wires.
          Brush brush = _scheme[_updateCount % _scheme.Length];
          Pen wirePen = _wireScheme[_updateCount % _scheme.Length];

          // Comp bounding boxes
          foreach (var obj in ObjectsToHighlight) {
            var bounds = obj.Attributes.Bounds;
            // Grows each object's bounds by 8 on every side so a rim shows around it; a 100 by 40
            // box becomes 116 by 56.
            bounds.Inflate(_offset, _offset);
            using GraphicsPath innerPath = RoundedRect(bounds, _radius);
            canvas.Graphics.FillPath(brush, innerPath);
          }

          // Wires
          if (WiresToHighlight.Count > 0) {
            // Item1 is the receiving parameter and Item2 is its source, so the path runs from the
            // receiver's input grip to the source's output grip.
            foreach (var entry in WiresToHighlight) {
              using GraphicsPath path = GH_Painter.ConnectionPath(
                entry.Item1.Attributes.InputGrip,
                entry.Item2.Attributes.OutputGrip,
                GH_WireDirection.left,
                GH_WireDirection.right
                );
              canvas.Graphics.DrawPath(wirePen, path);

              if (_animatedPaths) {
                // Uses the millisecond part of the clock as a 0 to 1 position along the wire. The
                // second dot sits half a wire further on and wraps around, so 700 ms gives 0.7 and
                // 0.2.
                float step = DateTime.Now.Millisecond / 1000.0f;

                PointF p1 = GetBezierPoint(path, step);
                canvas.Graphics.FillEllipse(brush, RectangleAt(p1, 16));

                float distanceToJump = 0.5f;
                float step2 = (step + distanceToJump) % 1.0f;

                PointF p2 = GetBezierPoint(path, step2);
                canvas.Graphics.FillEllipse(brush, RectangleAt(p2, 16));
              }
            }
          }
          // Asks the canvas to redraw after 20 ms so the dots keep moving.
          if (_animatedPaths)
            canvas.ScheduleRegen(20);
        }
      }

      /// <summary>
      /// Returns a square of side width centred on position; the point (10, 10) with width 16 gives
      /// a square from (2, 2) to (18, 18).
      /// </summary>
      private RectangleF RectangleAt(PointF position, float width) {
        return new RectangleF(
            new PointF(position.X - width / 2, position.Y - width / 2),
            new SizeF(width, width)
            );
      }

      /// <summary>
      /// Treats the first four points of the connection path as cubic Bezier control points and
      /// evaluates the curve at t.
      /// </summary>
      private static PointF GetBezierPoint(GraphicsPath g, float t) {
        return GH_BezierSolver.PointAt(ref g.PathPoints[0], ref g.PathPoints[1], ref g.PathPoints[2], ref g.PathPoints[3], t);
      }

      /// <summary>
      /// Builds a rounded rectangle from four quarter arcs, placed clockwise in a square of side
      /// 2·radius at each corner. The joins between arcs and CloseFigure supply the straight edges.
      /// For bounds (0, 0, 100, 50) and radius 6, the corner square moves to x 88, then y 38, then
      /// back to x 0. A radius of 0 returns a plain rectangle.
      /// </summary>
      public static GraphicsPath RoundedRect(RectangleF bounds, float radius) {
        var cornerSize = new SizeF(radius * 2, radius * 2);
        var corner = new RectangleF(bounds.Location, cornerSize);
        var path = new GraphicsPath();

        if (radius == 0) {
          path.AddRectangle(bounds);
          return path;
        }

        // top left
        path.AddArc(corner, 180, 90);

        // top right
        corner.X = bounds.Right - radius * 2;
        path.AddArc(corner, 270, 90);

        // bottom right
        corner.Y = bounds.Bottom - radius * 2;
        path.AddArc(corner, 0, 90);

        // bottom left
        corner.X = bounds.Left;
        path.AddArc(corner, 90, 90);

        path.CloseFigure();
        return path;
      }
    }
  }
}
