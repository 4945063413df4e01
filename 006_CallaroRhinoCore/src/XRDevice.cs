/*
 * Represents a user's headset or phone: its pose in document coordinates, its tracking state, and
 * a display mesh chosen by device type. SetTransform is the update path from incoming poses and
 * raises Updated with a pre-change copy and the live object. Assigning a different Transform drops
 * the cached transformed mesh, and Geometry rebuilds that mesh lazily from the untransformed model
 * on its next read.
 */
using Microsoft.Extensions.Logging;
using Rhino.Geometry;
using System;

namespace Callaro.RhinoCore
{
  public class XRDevice : IXRUserObject,
    IXRGooable<XRDeviceGoo>
  {
    private static readonly ILogger Log = LogFactory.CreateLogger<XRDevice>();

    public event Action<XRDevice, XRDevice> Updated;

    public DateTime CreationTime { get; private set; } = DateTime.Now;
    public DateTime TrackingStartTime { get; private set; }
    public XRUser Owner { get; private set; }
    public XRDeviceGoo ToGoo() => new XRDeviceGoo(Duplicate());
    public bool IsTracked { get; private set; }
    public DeviceType DeviceType => Owner.DeviceType;

    private Transform m_transform;
    public Transform Transform
    {
      get => m_transform;
      set
      {
        // The cache is only invalidated when the value actually differs, so repeated identical
        // poses reuse the transformed mesh.
        if (value != m_transform)
        {
          m_transform = value;
          m_transformedGeometry = null;
        }
      }
    }

    public string Id { get; private set; }

    private Mesh m_deviceMesh;
    private Mesh m_transformedGeometry;

    public Mesh Geometry
    {
      get
      {
        // Geometry stays null when the device type has no model mesh. Otherwise the model is
        // copied and transformed once per transform change.
        if (m_transformedGeometry == null && m_deviceMesh is not null)
        {
          m_transformedGeometry = m_deviceMesh.DuplicateMesh();
          m_transformedGeometry.Transform(Transform);
        }

        return m_transformedGeometry;
      }
    }

    internal XRDevice(XRUser owner, string id)
    {
      Id = id;
      Owner = owner;

      // Duplicate also goes through this constructor, so each copy repeats this lookup, and any
      // warning, before its initializer replaces the mesh.
      switch (owner.DeviceType)
      {
        case DeviceType.HoloLens2: m_deviceMesh = MeshUtils.GetMesh("Device Models", "device-hl2.3dm"); break;
        case DeviceType.Quest: m_deviceMesh = MeshUtils.GetMesh("Device Models", "device-quest3.3dm"); break;
        case DeviceType.Android: m_deviceMesh = MeshUtils.GetMesh("Device Models", "device-android.3dm"); break;
        case DeviceType.iOS: m_deviceMesh = MeshUtils.GetMesh("Device Models", "device-iphone.3dm"); break;
        default: Log.LogWarning($"Device type \"{owner.DeviceType}\" doesn't have an associated mesh"); break;
      }
    }

    internal void SetTransform(Schema.Transform pose)
    {
      // A null pose means tracking was lost. While untracked, further nulls return early without
      // raising Updated, and on loss the last Transform is kept.
      if (IsTracked == false && pose == null) return;

      var oldDevice = Updated != null ? Duplicate() : null;
      var wasTracked = IsTracked;

      this.IsTracked = pose != null;

      if (this.IsTracked)
      {
        if (!wasTracked)
        {
          TrackingStartTime = DateTime.Now;
        }

        Transform = Owner.TransformToDocumentCoordinates * Conversion.ParseTransform(pose);
      }

      Updated?.Invoke(oldDevice, this);
    }

    /// <summary>
    /// The copy shares the model mesh instance, and its transformed mesh is rebuilt from that model
    /// on first read.
    /// </summary>
    public XRDevice Duplicate() => new XRDevice(Owner, Id)
    {
      Transform = Transform,
      m_deviceMesh = m_deviceMesh,
      IsTracked = IsTracked,
      CreationTime = CreationTime,
      TrackingStartTime = TrackingStartTime
    };

    public void TransformGeometry(Transform xfm) => this.Transform = xfm * Transform;
  }
}
