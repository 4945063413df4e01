// Stand-in for Rhino's RhinoCommon (Rhino.DocObjects, Rhino.DocObjects.Custom): document objects and
// their attributes (user strings, user dictionary, user data), layers, materials, textures, texture
// mappings, block definitions, and the object event argument types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Collections;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects
{
    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2 }
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }
    /// <summary>
    /// Only Bitmap and Transparency exist here, while Rhino's TextureType also has Bump, Emap and
    /// other kinds; Material.GetTexture gives null for any value other than these two.
    /// </summary>
    public enum TextureType { Bitmap = 1, Transparency = 3 }

    [Flags]
    public enum ObjectType : uint
    {
        /// <summary>
        /// Only a subset of Rhino's ObjectType flags is defined; Rhino also has members such as
        /// Light, Hatch, Grip and Detail, so code naming them does not compile against this stub.
        /// </summary>
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20,
        Annotation = 0x200, InstanceReference = 0x1000, TextDot = 0x2000, Extrusion = 0x40000000, SubD = 0x40000,
        AnyObject = 0xFFFFFFFF,
    }

    public class ObjectAttributes
    {
        Dictionary<string, string> userStrings = new Dictionary<string, string>();

        public ObjectMode Mode { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public int LayerIndex { get; set; }
        public ObjectMaterialSource MaterialSource { get; set; }
        public int MaterialIndex { get; set; } = -1;
        /// <summary>True when the object has a texture mapping attached.</summary>
        public bool HasMapping => Mappings.Count > 0;
        internal Dictionary<int, TextureMapping> Mappings { get; private set; } = new Dictionary<int, TextureMapping>();
        public ArchivableDictionary UserDictionary { get; private set; } = new ArchivableDictionary();
        public UserDataList UserData { get; private set; } = new UserDataList();

        public bool SetUserString(string key, string value)
        {
            if (value == null) userStrings.Remove(key); else userStrings[key] = value;
            return true;
        }

        public string GetUserString(string key) => userStrings.TryGetValue(key, out var v) ? v : null;
        internal IEnumerable<KeyValuePair<string, string>> UserStrings => userStrings;

        /// <summary>A deep copy: user strings, user dictionary and user data are copied too.</summary>
        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a.userStrings = new Dictionary<string, string>(userStrings);
            a.Mappings = new Dictionary<int, TextureMapping>(Mappings);
            a.UserDictionary = UserDictionary.Clone();
            a.UserData = UserData.Duplicate();
            return a;
        }
    }

    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes, Guid id)
        {
            Document = doc; Geometry = geometry; Attributes = attributes ?? new ObjectAttributes(); Id = id;
        }

        internal static RhinoObject Create(RhinoDoc doc, GeometryBase g, ObjectAttributes a, Guid id)
        {
            switch (g)
            {
                case Geometry.Point _: return new PointObject(doc, g, a, id);
                case Mesh _: return new MeshObject(doc, g, a, id);
                case Geometry.PointCloud _: return new PointCloudObject(doc, g, a, id);
                case TextDot _: return new TextDotObject(doc, g, a, id);
                case TextEntity _: return new TextObject(doc, g, a, id);
                case Curve _: return new CurveObject(doc, g, a, id);
                case Extrusion _: return new ExtrusionObject(doc, g, a, id);
                case Surface _: return new SurfaceObject(doc, g, a, id);
                case Brep _: return new BrepObject(doc, g, a, id);
                case SubD _: return new SubDObject(doc, g, a, id);
                default: return new RhinoObject(doc, g, a, id);
            }
        }

        public Guid Id { get; }
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public bool IsInstanceDefinitionGeometry { get; internal set; }
        internal bool selected;

        public virtual ObjectType ObjectType => ObjectType.None;

        Layer Layer => Document?.Layers.Count > Attributes.LayerIndex && Attributes.LayerIndex >= 0 ? Document.Layers[Attributes.LayerIndex] : null;
        public bool IsHidden => Attributes.Mode == ObjectMode.Hidden;
        public bool IsLocked => Attributes.Mode == ObjectMode.Locked || (Layer?.IsLocked ?? false);
        public bool Visible => !IsHidden && !IsDeleted && (Layer?.IsVisible ?? true);

        /// <summary>The material the attributes point to (object or layer), or null when none is assigned.</summary>
        public Material GetMaterial(bool frontMaterial)
        {
            var idx = Attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer ? Layer?.RenderMaterialIndex ?? -1 : Attributes.MaterialIndex;
            return idx >= 0 && Document != null && idx < Document.Materials.Count ? Document.Materials[idx] : null;
        }

        public int[] GetTextureChannels() => Attributes.Mappings.Keys.OrderBy(k => k).ToArray();

        /// <summary>
        /// objectTransform is always the identity in this stub; in Rhino it carries the object
        /// transform stored with the mapping on that channel.
        /// </summary>
        public TextureMapping GetTextureMapping(int channel, out Transform objectTransform)
        {
            objectTransform = Transform.Identity;
            return Attributes.Mappings.TryGetValue(channel, out var m) ? m : null;
        }

        /// <summary>Attaches a texture mapping to a channel (takes effect like an attribute change).</summary>
        public bool SetTextureMapping(int channel, TextureMapping tm)
        {
            var a = Attributes.Duplicate();
            a.Mappings[channel] = tm;
            return Document?.Objects.ModifyAttributes(this, a, true) ?? false;
        }

        /// <summary>Commits in-place changes to the geometry: raises the replace events for this object.</summary>
        public bool CommitChanges() => Document?.Objects.Replace(Id, Geometry) ?? false;

        internal RhinoObject Snapshot()
        {
            var o = Create(Document, Geometry, Attributes.Duplicate(), Id);
            o.IsDeleted = true;
            return o;
        }
    }

    public class PointObject : RhinoObject
    {
        internal PointObject(RhinoDoc d, GeometryBase g, ObjectAttributes a, Guid id) : base(d, g, a, id) { }
        public override ObjectType ObjectType => ObjectType.Point;
        public Geometry.Point PointGeometry => (Geometry.Point)Geometry;
    }

    public class CurveObject : RhinoObject
    {
        internal CurveObject(RhinoDoc d, GeometryBase g, ObjectAttributes a, Guid id) : base(d, g, a, id) { }
        public override ObjectType ObjectType => ObjectType.Curve;
    }

    public class SurfaceObject : RhinoObject
    {
        internal SurfaceObject(RhinoDoc d, GeometryBase g, ObjectAttributes a, Guid id) : base(d, g, a, id) { }
        public override ObjectType ObjectType => ObjectType.Surface;
    }

    public class ExtrusionObject : RhinoObject
    {
        internal ExtrusionObject(RhinoDoc d, GeometryBase g, ObjectAttributes a, Guid id) : base(d, g, a, id) { }
        public override ObjectType ObjectType => ObjectType.Extrusion;
    }

    public class BrepObject : RhinoObject
    {
        internal BrepObject(RhinoDoc d, GeometryBase g, ObjectAttributes a, Guid id) : base(d, g, a, id) { }
        public override ObjectType ObjectType => ObjectType.Brep;
    }

    public class SubDObject : RhinoObject
    {
        internal SubDObject(RhinoDoc d, GeometryBase g, ObjectAttributes a, Guid id) : base(d, g, a, id) { }
        public override ObjectType ObjectType => ObjectType.SubD;
    }

    public class MeshObject : RhinoObject
    {
        internal MeshObject(RhinoDoc d, GeometryBase g, ObjectAttributes a, Guid id) : base(d, g, a, id) { }
        public override ObjectType ObjectType => ObjectType.Mesh;
    }

    public class PointCloudObject : RhinoObject
    {
        internal PointCloudObject(RhinoDoc d, GeometryBase g, ObjectAttributes a, Guid id) : base(d, g, a, id) { }
        public override ObjectType ObjectType => ObjectType.PointSet;
    }

    public class TextDotObject : RhinoObject
    {
        internal TextDotObject(RhinoDoc d, GeometryBase g, ObjectAttributes a, Guid id) : base(d, g, a, id) { }
        public override ObjectType ObjectType => ObjectType.TextDot;
    }

    public class TextObject : RhinoObject
    {
        internal TextObject(RhinoDoc d, GeometryBase g, ObjectAttributes a, Guid id) : base(d, g, a, id) { }
        public override ObjectType ObjectType => ObjectType.Annotation;
        public TextEntity TextGeometry => Geometry as TextEntity;
    }

    /// <summary>A block instance: a definition placed by a transform.</summary>
    public class InstanceObject : RhinoObject
    {
        /// <summary>
        /// The geometry of an instance here is a Point at the transformed origin, unlike Rhino,
        /// where an InstanceObject holds InstanceReferenceGeometry.
        /// </summary>
        internal InstanceObject(RhinoDoc d, InstanceDefinition def, Transform xform, ObjectAttributes a, Guid id)
            : base(d, new Geometry.Point(xform.Apply(Point3d.Origin)), a, id) { InstanceDefinition = def; InstanceXform = xform; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;
        public InstanceDefinition InstanceDefinition { get; }
        public Transform InstanceXform { get; internal set; }
    }

    public class InstanceDefinition
    {
        internal readonly List<RhinoObject> objects = new List<RhinoObject>();
        internal InstanceDefinition(string name, int index) { Name = name; Index = index; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public int Index { get; }
        public RhinoObject[] GetObjects() => objects.ToArray();
    }

    public class Layer
    {
        bool persistentVisible = true, persistentLocked;

        public string Name { get; set; } = "Default";
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public Color Color { get; set; } = Color.Black;
        public Guid ParentLayerId { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public int SortIndex { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public int RenderMaterialIndex { get; set; } = -1;

        public bool GetPersistentVisibility() => persistentVisible;
        public void SetPersistentVisibility(bool persistentVisibility) => persistentVisible = persistentVisibility;
        public bool GetPersistentLocking() => persistentLocked;
        public void SetPersistentLocking(bool persistentLocking) => persistentLocked = persistentLocking;

        internal Layer Copy() => (Layer)MemberwiseClone();
    }

    public class FileReference
    {
        internal FileReference(string path) { FullPath = path; }
        public string FullPath { get; }
    }

    public class Texture
    {
        public Texture() { }
        internal Texture(string fileName) { FileReference = new FileReference(fileName); }
        public bool Enabled { get; set; } = true;
        public int MappingChannelId { get; set; } = 1;
        public FileReference FileReference { get; internal set; }
        RenderTexture render;
        internal RenderTexture Render => render ??= new RenderTexture(this);
    }

    public class Material
    {
        internal Texture bitmap, transparency;
        RenderMaterial render;

        public string Name { get; set; } = "Material";
        public int Index { get; internal set; } = -1;
        public Color DiffuseColor { get; set; } = Color.White;
        public Color SpecularColor { get; set; } = Color.White;
        /// <summary>0 (dull) .. 1 (shiny).</summary>
        public double Shine { get; set; }
        public double Transparency { get; set; }
        public double Reflectivity { get; set; }

        public bool SetBitmapTexture(string filename) { bitmap = new Texture(filename); return true; }
        public Texture GetBitmapTexture() => bitmap;
        public Texture GetTransparencyTexture() => transparency;
        public Texture GetTexture(TextureType which) => which == TextureType.Bitmap ? bitmap : which == TextureType.Transparency ? transparency : null;

        /// <summary>The render material standing for this material (kept in step with its values).</summary>
        public RenderMaterial RenderMaterial => render ??= new RenderMaterial(this);

        internal Material Copy() { var m = (Material)MemberwiseClone(); m.render = null; return m; }
    }

    /// <summary>Planar texture mapping: u, v are the point's plane coordinates divided by the sizes.</summary>
    public class TextureMapping
    {
        Plane plane; double dx = 1, dy = 1;

        /// <summary>
        /// The dz interval is ignored in this stub and Evaluate yields only u and v, whereas
        /// Rhino's plane mapping also uses dz to map the w coordinate.
        /// </summary>
        public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz)
            => new TextureMapping { plane = new Plane(plane.PointAt(dx.T0, dy.T0), plane.XAxis, plane.YAxis), dx = dx.Length, dy = dy.Length };

        internal Point2f Evaluate(Point3d p)
        {
            var v = p - plane.Origin;
            return new Point2f((float)((v * plane.XAxis) / dx), (float)((v * plane.YAxis) / dy));
        }
    }

    public class ObjectEnumeratorSettings
    {
        /// <summary>
        /// NormalObjects is internal in this stub, while Rhino's ObjectEnumeratorSettings exposes
        /// it publicly.
        /// </summary>
        internal bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool VisibleFilter { get; set; }
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        public Type ClassTypeFilter { get; set; }

        internal bool Accepts(RhinoObject o)
        {
            if (o.IsDeleted && !DeletedObjects) return false;
            if (o.IsHidden && !HiddenObjects) return false;
            if (o.IsLocked && !LockedObjects) return false;
            if (!o.IsHidden && !o.IsLocked && !o.IsDeleted && !NormalObjects) return false;
            if (VisibleFilter && !o.Visible) return false;
            if (ObjectTypeFilter != ObjectType.AnyObject && (o.ObjectType & ObjectTypeFilter) == 0) return false;
            if (ClassTypeFilter != null && !ClassTypeFilter.IsInstanceOfType(o)) return false;
            return true;
        }
    }

    // ---------------------------------------------------------------- event arguments

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject o) { TheObject = o; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject) { OldRhinoObject = oldObject; NewRhinoObject = newObject; }
        public RhinoObject OldRhinoObject { get; }
        /// <summary>
        /// NewRhinoObject is internal in this stub, while Rhino exposes it publicly on this event
        /// argument type.
        /// </summary>
        internal RhinoObject NewRhinoObject { get; }
        public Guid ObjectId => NewRhinoObject.Id;
        public RhinoDoc Document => NewRhinoObject.Document;
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoObject o, ObjectAttributes oldA, ObjectAttributes newA) { RhinoObject = o; OldAttributes = oldA; NewAttributes = newA; }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
        public RhinoDoc Document => RhinoObject.Document;
    }

    public class RhinoTransformObjectsEventArgs : EventArgs
    {
        internal RhinoTransformObjectsEventArgs(RhinoObject[] objects, Transform xform, bool copy) { Objects = objects; Transform = xform; ObjectsWillBeCopied = copy; }
        public RhinoObject[] Objects { get; }
        public int ObjectCount => Objects.Length;
        public Transform Transform { get; }
        public bool ObjectsWillBeCopied { get; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count) { Document = doc; ObjectCount = count; }
        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
    }
}

namespace Rhino.DocObjects.Custom
{
    /// <summary>Plug-in data attached to object attributes; written and read through an archive when the document is saved.</summary>
    public abstract class UserData
    {
        public virtual string Description => GetType().Name;
        public virtual bool ShouldWrite => true;
        protected virtual void OnDuplicate(UserData source) { }
        protected virtual bool Read(BinaryArchiveReader archive) => true;
        protected virtual bool Write(BinaryArchiveWriter archive) => true;

        internal UserData Copy()
        {
            var d = (UserData)Activator.CreateInstance(GetType(), true);
            d.OnDuplicate(this);
            return d;
        }

        internal bool WriteTo(BinaryArchiveWriter a) => Write(a);
        internal bool ReadFrom(BinaryArchiveReader a) => Read(a);
    }

    public class UserDataList : IEnumerable<UserData>
    {
        readonly List<UserData> items = new List<UserData>();
        public int Count => items.Count;

        public bool Add(UserData userdata)
        {
            if (userdata == null || items.Contains(userdata)) return false;
            items.Add(userdata);
            return true;
        }

        internal UserDataList Duplicate()
        {
            var l = new UserDataList();
            foreach (var d in items) l.items.Add(d.Copy());
            return l;
        }

        public IEnumerator<UserData> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
