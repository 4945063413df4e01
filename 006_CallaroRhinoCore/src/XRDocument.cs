/*
 * Mirrors a remote environment document for one user as Grasshopper goo, keyed by object id.
 * Meshes and point clouds go into Geometry, and trackable nodes go into Trackables. SetDocument
 * subscribes to a DocumentManager's GeometrySet and NodeSet events. Their handlers parse the
 * schema data and pass it to update methods that run on the Rhino UI thread, where the
 * dictionaries change and GeometryUpdated or TrackableUpdated fire with old and new goo, null
 * marking an add or removal. Node transforms are cached by id so they can be applied when geometry
 * arrives later.
 */
using System;
using Callaro.Schema;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Security.Cryptography;
using Transform = Rhino.Geometry.Transform;

namespace Callaro.RhinoCore
{
  public class XRDocument : IXRUserObject
  {
    private static readonly ILogger Log = LogFactory.CreateLogger<XRDocument>();

    public event Action<XRGeometryGoo, XRGeometryGoo> GeometryUpdated;
    public event Action<XRTrackableGoo, XRTrackableGoo> TrackableUpdated;

    private DocumentManager xrDoc;
    public Transform TransformToDocumentCoordinates { get => m_originXfm; }
    public XRUser Owner { get; private set; }

    #region XR Object Cache
    /// <summary>
    /// Holds the last node transform per id, even before that id has geometry. SetDocument does not
    /// clear it, and it loses an entry only when a node with geometry is deleted.
    /// </summary>
    private readonly Dictionary<string, Transform> geomTransformCache = new();
    public readonly Dictionary<string, XRGeometryGoo> Geometry = new();
    public readonly Dictionary<string, XRTrackableGoo> Trackables = new();
    #endregion

    private Transform m_originXfm = Transform.Identity;

    public XRDocument(XRUser owner)
    {
      this.Owner = owner;
    }

    /// <summary>
    /// Every cached item is first reported as removed through (old, null) and the dictionaries are
    /// cleared. Then the old manager's handlers are detached and the new ones attached. RaiseEvents
    /// comes after subscribing, so anything it raises reaches these handlers.
    /// </summary>
    internal void SetDocument(DocumentManager newDoc)
    {
      RhinoApp.InvokeOnUiThread(() =>
      {
        foreach (var kv in Geometry)
        {
          GeometryUpdated?.Invoke(kv.Value, null);
        }
        Geometry.Clear();

        foreach (var kv in Trackables)
        {
          TrackableUpdated?.Invoke(kv.Value, null);
        }
        Trackables.Clear();

        if (xrDoc is not null)
        {
          xrDoc.GeometrySet -= OnGeometrySet;
          xrDoc.NodeSet -= OnNodeSet;

          Log.LogDebug("Replacing environment document");
          xrDoc = null;
        }

        if (newDoc is null)
        {
          xrDoc = null;
          Log.LogDebug("Removed environment document");
        }
        else
        {
          xrDoc = newDoc;
          xrDoc.GeometrySet += OnGeometrySet;
          xrDoc.NodeSet += OnNodeSet;
          xrDoc.RaiseEvents();
        }

      });
    }

    /// <summary>
    /// If parsing returns null, nothing is changed. A null object reaches SetGeometry, which leaves
    /// any existing entry as it is, so entries are only removed through OnNodeDeleted.
    /// </summary>
    private void OnGeometrySet(object sender, GeometryEventArgs e)
    {
      switch (e.Object)
      {
        case Schema.Mesh meshRaw:
          var mesh = Conversion.ParseMesh(meshRaw);
          if (mesh is not null) SetGeometry(e.ObjectId, mesh);
          break;
        case Schema.Points pointsRaw:
          var points = Conversion.ParsePoints(pointsRaw);
          if (points is not null) SetGeometry(e.ObjectId, points);
          break;
        case null: SetGeometry(e.ObjectId, null); break;
        default: Log.LogDebug($"Receiving geometry type {e.Object.GetType()} is not implemented"); break;
      }
    }

    private void OnNodeSet(object sender, NodeEventArgs e)
    {
      if (e.Object is { } node)
      {
        SetNode(e.ObjectId, node);
      }
      else
      {
        SetNode(e.ObjectId, null);
      }
    }

    /// <summary>
    /// A null map is ignored. Otherwise the map is looked up by the active session document's id.
    /// </summary>
    internal void UpdateOrigin(Dictionary<string, Schema.Transform> documentTransforms)
    {
      if (documentTransforms is null)
        return;

      // Without an active session document or a transform for it, the origin is left unchanged.
      if (
        XRSession.Instance?.DocumentWatcher?.DocManager is {} doc &&
        documentTransforms.TryGetValue(doc.DocumentId, out var docTform)
      ) OnOriginUpdated(Conversion.ParseTransform(docTform));
    }

    /// <summary>
    /// The scale acts after the origin transform. For example, with a factor of 1000, an origin
    /// translation of 2 becomes 2000. The combined transform is then pushed to every cached
    /// geometry and trackable.
    /// </summary>
    public void OnOriginUpdated(Transform origin)
    {
      m_originXfm = Transform.Scale(Point3d.Origin, Conversion.ScaleToRhino) * origin;

      foreach (var g in Geometry.Values)
      {
        g.SetRelativeOrigin(m_originXfm);
      }

      foreach (var t in Trackables.Values)
      {
        t.Value.SetRelativeOrigin(m_originXfm);
      }
    }

    /// <summary>
    /// An existing entry is replaced by a new goo copied from the old one, so the old goo handed to
    /// listeners keeps its prior state. A null geometry changes nothing.
    /// </summary>
    private void SetGeometry(string id, GeometryBase newGeometry)
    {
      RhinoApp.InvokeOnUiThread(() =>
      {
        if (Geometry.TryGetValue(id, out var oldGoo))
        {
          if (newGeometry is not null)
          {
            var geometry = Geometry[id] = new(oldGoo);
            geometry.SetGeometry(newGeometry);
            geometry.SetRelativeOrigin(m_originXfm);

            // The server sends it largely before geometry
            if (geomTransformCache.TryGetValue(id, out var xfm))
            {
              geometry.SetNodeTransform(xfm);
            }

            GeometryUpdated?.Invoke(oldGoo, geometry);
          }
        }
        else if (newGeometry is not null)
        {
          // New entries get the current origin and any node transform that was cached before the
          // geometry arrived.
          var geometry = Geometry[id] = new(Owner, id, newGeometry);
          geometry.SetRelativeOrigin(m_originXfm);

          if (geomTransformCache.TryGetValue(id, out var xfm))
          {
            geometry.SetNodeTransform(xfm);
          }

          // Here oldGoo is null, because the lookup failed, so listeners see (null, new).
          GeometryUpdated?.Invoke(oldGoo, geometry);
        }
      });
    }

    private void SetNode(string id, INode node)
    {
      // A null node means deletion. Unknown node types are only logged.
      switch (node)
      {
        case GeometryNode geometryNode:
          OnGeometryNodeSet(id, geometryNode);
          break;
        case TrackableNode trackable:
          OnTrackableNodeSet(id, trackable);
          break;
        case null:
          OnNodeDeleted(id);
          break;
        default:
          Log.LogWarning("Unsupported node type set: " + node.GetType());
          break;
      }
    }

    /// <summary>
    /// Trackables are checked first, so an id present in both dictionaries only loses its trackable
    /// on this call.
    /// </summary>
    private void OnNodeDeleted(string id)
    {
      RhinoApp.InvokeOnUiThread(() =>
      {
        if (Trackables.TryGetValue(id, out var trackable))
        {
          Trackables.Remove(id);
          TrackableUpdated?.Invoke(trackable, null);
          return;
        }

        if (Geometry.TryGetValue(id, out var geometry))
        {
          Geometry.Remove(id);
          GeometryUpdated?.Invoke(geometry, null);
          geomTransformCache.Remove(id);
        }
      });
    }

    /// <summary>
    /// A node without a transform changes nothing. Unlike SetGeometry, the goo is changed in place
    /// and raised as both old and new.
    /// </summary>
    private void OnGeometryNodeSet(string id, GeometryNode geometryNode)
    {
      RhinoApp.InvokeOnUiThread(() =>
      {
        if (geometryNode.Transform is not null)
        {
          var xfm = Conversion.ParseTransform(geometryNode.Transform);
          geomTransformCache[id] = xfm;

          if (Geometry.TryGetValue(id, out var geometry))
          {
            geometry.SetNodeTransform(xfm);
            GeometryUpdated?.Invoke(geometry, geometry);
          }
        }
      });
    }

    /// <summary>
    /// SetNode sends null nodes to OnNodeDeleted, so the trackable here is non-null. An existing
    /// entry is replaced by a copied goo before the update, which keeps the old goo unchanged for
    /// listeners.
    /// </summary>
    private void OnTrackableNodeSet(string id, TrackableNode trackable)
    {
      RhinoApp.InvokeOnUiThread(() =>
      {
        if (Trackables.TryGetValue(id, out var oldGoo))
        {
          var geometry = Trackables[id] = new(oldGoo);
          geometry.Value.Set(trackable);
          geometry.Value.SetRelativeOrigin(m_originXfm);
          TrackableUpdated?.Invoke(oldGoo, geometry);
        }
        else if (trackable is not null)
        {
          var geometry = Trackables[id] = new(new XRTrackable(Owner, id));
          geometry.Value.Set(trackable);
          geometry.Value.SetRelativeOrigin(m_originXfm);
          TrackableUpdated?.Invoke(null, geometry);
        }
      });
    }
  }
}
