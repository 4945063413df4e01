/*
 * Draws the preview geometry of connected XR users in Rhino viewports, plus a name dot for each
 * user whose device renders to the viewport. The conduit follows the UserDisplay feature flags: it
 * is enabled only while any flag is set, and ScheduleRedraw is subscribed to the update event of
 * each enabled feature. Incoming user, mesh, point or trackable updates therefore trigger one
 * coalesced viewport redraw on the UI thread.
 */
using System;
using System.Runtime.Remoting.Messaging;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;

namespace Callaro.RhinoCore
{
  /// <summary>
  /// Takes world space transformations of XRUser and moves their preview geom to that location.
  /// </summary>
  class UserDisplayConduit : DisplayConduit
  {
    private static readonly ILogger Log = LogFactory.CreateLogger<UserDisplayConduit>();

    XRProperties.FeatureFlags currentFeatures = 0;
    bool redrawPending = false;

    public UserDisplayConduit() : base()
    {
      // Starts disabled and is enabled only once properties with a non-zero feature set arrive,
      // either right away if an instance already exists or later through Changed.
      Enabled = false;
      Log.LogTrace($"{nameof(UserDisplayConduit)} created");

      XREvent.UserRemoved += ScheduleRedraw;
      XRProperties.Changed += OnPropertiesChanged;

      var properties = XRProperties.Instance;
      if (properties != null)
        OnPropertiesChanged(properties);
    }

    void OnPropertiesChanged(XRProperties obj)
    {
      CurrentFeatures = obj.UserDisplay;
      Enabled = CurrentFeatures != 0;
    }
    XRProperties.FeatureFlags CurrentFeatures
    {
      get => currentFeatures;
      set
      {
        // Handlers are added or removed only when a flag differs between the old and new value, so
        // this setter does not attach ScheduleRedraw twice to the same event.
        if (value != currentFeatures)
        {
          if (value.HasFlag(XRProperties.FeatureFlags.Users) && !currentFeatures.HasFlag(XRProperties.FeatureFlags.Users))
            XREvent.UserUpdated += ScheduleRedraw;
          else if (!value.HasFlag(XRProperties.FeatureFlags.Users) && currentFeatures.HasFlag(XRProperties.FeatureFlags.Users))
            XREvent.UserUpdated -= ScheduleRedraw;

          if (value.HasFlag(XRProperties.FeatureFlags.Meshes) && !currentFeatures.HasFlag(XRProperties.FeatureFlags.Meshes))
            XREvent.MeshUpdated += ScheduleRedraw;
          else if (!value.HasFlag(XRProperties.FeatureFlags.Meshes) && currentFeatures.HasFlag(XRProperties.FeatureFlags.Meshes))
            XREvent.MeshUpdated -= ScheduleRedraw;

          if (value.HasFlag(XRProperties.FeatureFlags.Points) && !currentFeatures.HasFlag(XRProperties.FeatureFlags.Points))
            XREvent.PointsUpdated += ScheduleRedraw;
          else if (!value.HasFlag(XRProperties.FeatureFlags.Points) && currentFeatures.HasFlag(XRProperties.FeatureFlags.Points))
            XREvent.PointsUpdated -= ScheduleRedraw;

          if (value.HasFlag(XRProperties.FeatureFlags.Trackables) && !currentFeatures.HasFlag(XRProperties.FeatureFlags.Trackables))
            XREvent.TrackableUpdated += ScheduleRedraw;
          else if (!value.HasFlag(XRProperties.FeatureFlags.Trackables) && currentFeatures.HasFlag(XRProperties.FeatureFlags.Trackables))
            XREvent.TrackableUpdated -= ScheduleRedraw;

          currentFeatures = value;
        }
      }
    }

    void ScheduleRedraw(object sender, EventArgs args)
    {
      // While a redraw is queued, further events are ignored, so a burst of updates gives one
      // redraw; the flag is cleared inside the UI callback, even when a running command skips the
      // redraw.
      if (redrawPending)
        return;

      redrawPending = true;
      RhinoApp.InvokeOnUiThread(() =>
      {
        if (!Command.InCommand())
        {
          RhinoApp.Wait();
          RhinoApp.Wait();
          RhinoDoc.ActiveDoc?.Views?.Redraw(); // use full redraw to avoid times when the display is updated, but not the view.
        }
        redrawPending = false;
      });
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
      if (e.RhinoDoc == null)
      {
        return;
      }

      foreach (var user in XREvent.CurrentUsers())
      {
        foreach (var previewObject in user.AllPreviewData())
        {
          // Including each preview's clipping box keeps the view's clipping range wide enough to
          // show the user geometry.
          e.IncludeBoundingBox(previewObject.ClippingBox);
        }
      }
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
      if (e.RhinoDoc == null)
      {
        return;
      }

      foreach (var user in XREvent.CurrentUsers())
      {
        foreach (var preview in user.AllPreviewData())
        {
          preview.DrawViewportWires(new Grasshopper.Kernel.GH_PreviewWireArgs(e.Viewport, e.Display, user.Color, 1));
          preview.DrawViewportMeshes(new Grasshopper.Kernel.GH_PreviewMeshArgs(e.Viewport, e.Display, user.Material, MeshingParameters.Default));
        }
      }
    }

    protected override void DrawOverlay(DrawEventArgs args)
    {
      if (Command.InCommand())
        return;

      foreach (var user in XREvent.CurrentUsers())
      {
        if (user.Device != null && user.RenderToViewport) // only draw text if rendering to viewport
        {
          // The dot sits 0.1 above the origin in device space and is then moved by the device
          // transform, so it follows the device.
          var textDot = new TextDot(user.Name, new Point3d(0, 0, 0.1))
          {
            FontHeight = 12,
          };
          textDot.Transform(user.Device.Transform);
          // Dot text is white when the user's colour has brightness below 0.75 and black
          // otherwise; pure yellow has brightness 0.5 and gets white text, pure white has 1.0 and
          // gets black.
          args.Display.DrawDot(textDot, user.Color, user.Color.GetBrightness() < 0.75f ? System.Drawing.Color.White : System.Drawing.Color.Black, user.Color);
        }
      }
    }
  }
}
