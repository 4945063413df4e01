// Stand-in for Rhino's RhinoCommon (Rhino.RhinoDoc and Rhino.DocObjects.Tables): a document holding
// objects, layers, materials, block definitions, text styles, the sun and views, raising the document
// events whenever it is changed through its tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge) : base(doc) { FileName = fileName; Merge = merge; }
        public string FileName { get; }
        public bool Merge { get; }
    }

    public class RhinoDoc
    {
        static uint serials;
        static RhinoDoc() => RhinoApp.EnsureStarted();

        internal RhinoDoc()
        {
            RuntimeSerialNumber = ++serials;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Materials = new MaterialTable(this);
            RenderMaterials = new RenderMaterialTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            DimStyles = new DimStyleTable();
            Lights = new LightTable(this);
            Views = new ViewTable(this);
            Layers.AddQuiet(new Layer { Name = "Default" });
        }

        public static RhinoDoc ActiveDoc { get; internal set; }

        public uint RuntimeSerialNumber { get; }
        /// <summary>File name of the document ("model.3dm"), null until saved or opened.</summary>
        public string Name { get; internal set; }
        public string Path { get; internal set; }
        public Dictionary<object, object> RuntimeData { get; } = new Dictionary<object, object>();

        UnitSystem units = UnitSystem.Millimeters;
        public UnitSystem ModelUnitSystem
        {
            get => units;
            set { if (units == value) return; units = value; Raise(DocumentPropertiesChanged, new DocumentEventArgs(this)); }
        }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; }
        public RenderMaterialTable RenderMaterials { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public DimStyleTable DimStyles { get; }
        public LightTable Lights { get; }
        public ViewTable Views { get; }

        // ---- undo records: counted, nothing is undone
        internal readonly List<string> undoRecords = new List<string>();
        uint openUndo;
        public uint BeginUndoRecord(string description) { undoRecords.Add(description); return openUndo = (uint)undoRecords.Count; }
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (undoRecordSerialNumber == 0 || undoRecordSerialNumber != openUndo) return false;
            openUndo = 0;
            return true;
        }

        // ---- events
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
        public static event EventHandler<DocumentEventArgs> DocumentPropertiesChanged;
        public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<MaterialTableEventArgs> MaterialTableEvent;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;
        public static event EventHandler<RenderContentTableEventArgs> RenderMaterialsTableEvent;

        /// <summary>Set while a document is being read: no object/table events are raised then.</summary>
        internal bool loading;

        internal void Raise<T>(EventHandler<T> handler, T args) { if (!loading) RhinoApp.Fire(handler, this, args); }
        internal void OnAdd(RhinoObject o) => Raise(AddRhinoObject, new RhinoObjectEventArgs(o));
        internal void OnDelete(RhinoObject o) => Raise(DeleteRhinoObject, new RhinoObjectEventArgs(o));
        internal void OnUndelete(RhinoObject o) => Raise(UndeleteRhinoObject, new RhinoObjectEventArgs(o));
        internal void OnReplace(RhinoObject oldO, RhinoObject newO) => Raise(ReplaceRhinoObject, new RhinoReplaceObjectEventArgs(oldO, newO));
        internal void OnModify(RhinoObject o, ObjectAttributes oldA, ObjectAttributes newA) => Raise(ModifyObjectAttributes, new RhinoModifyObjectAttributesEventArgs(o, oldA, newA));
        internal void OnBeforeTransform(RhinoObject[] o, Transform x, bool copy) => Raise(BeforeTransformObjects, new RhinoTransformObjectsEventArgs(o, x, copy));
        internal void OnSelect(RhinoObject[] o, bool select) => Raise(select ? SelectObjects : DeselectObjects, new RhinoObjectSelectionEventArgs(this));
        internal void OnDeselectAll(int count) => Raise(DeselectAllObjects, new RhinoDeselectAllObjectsEventArgs(this, count));
        internal void OnMaterial(MaterialTableEventType t, int index) => Raise(MaterialTableEvent, new MaterialTableEventArgs(this, t, index));
        internal void OnLayer(LayerTableEventType t, int index, Layer oldState) => Raise(LayerTableEvent, new LayerTableEventArgs(this, t, index, oldState));
        internal void OnInstanceDefinition(InstanceDefinitionTableEventType t, InstanceDefinition d) => Raise(InstanceDefinitionTableEvent, new InstanceDefinitionTableEventArgs(this, t, d));
        internal void OnRenderContent(RenderContentTableEventArgs e) => Raise(RenderMaterialsTableEvent, e);
        internal static void OnDocument(EventHandler<DocumentEventArgs> which, RhinoDoc doc) => RhinoApp.Fire(which, doc, new DocumentEventArgs(doc));
        internal static void RaiseClose(RhinoDoc d) => OnDocument(CloseDocument, d);
        internal static void RaiseNew(RhinoDoc d) => OnDocument(NewDocument, d);
        internal static void RaiseActiveChanged(RhinoDoc d) => OnDocument(ActiveDocumentChanged, d);
        /// <summary>
        /// Merge is always false in this stub, whereas RhinoCommon sets it to true when a file is
        /// being imported into a document that is already open.
        /// </summary>
        internal static void RaiseOpen(bool begin, RhinoDoc d, string file) => RhinoApp.Fire(begin ? BeginOpenDocument : EndOpenDocument, d, new DocumentOpenEventArgs(d, file, false));

        public enum RenderContentTableEventType { Loaded, Clear, Cleared, Added, Deleted, MaterialAssignmentChanged }

        public class RenderContentTableEventArgs : EventArgs
        {
            internal RenderContentTableEventArgs(RhinoDoc doc, RenderContentTableEventType type) { Document = doc; EventType = type; }
            public RhinoDoc Document { get; }
            public RenderContentTableEventType EventType { get; }
        }

        public class RenderMaterialAssignmentChangedEventArgs : RenderContentTableEventArgs
        {
            internal RenderMaterialAssignmentChangedEventArgs(RhinoDoc doc, Guid objectId, Guid layerId, Guid oldMaterial, Guid newMaterial)
                : base(doc, RenderContentTableEventType.MaterialAssignmentChanged)
            { ObjectId = objectId; LayerId = layerId; OldRenderMaterial = oldMaterial; NewRenderMaterial = newMaterial; }
            public bool IsObject => ObjectId != Guid.Empty;
            public bool IsLayer => LayerId != Guid.Empty;
            public Guid ObjectId { get; }
            public Guid LayerId { get; }
            public Guid NewRenderMaterial { get; }
            internal Guid OldRenderMaterial { get; }
        }

        internal Guid RenderMaterialId(int materialIndex)
            => materialIndex >= 0 && materialIndex < Materials.Count ? Materials[materialIndex].RenderMaterial.Id : Guid.Empty;
    }
}

namespace Rhino.DocObjects.Tables
{
    public enum MaterialTableEventType { Added, Deleted, Undeleted, Modified, Sorted, Current }
    public enum LayerTableEventType { Added, Deleted, Undeleted, Modified, Sorted, Current }
    public enum InstanceDefinitionTableEventType { Added, Deleted, Undeleted, Modified, Sorted }

    public class MaterialTableEventArgs : EventArgs
    {
        internal MaterialTableEventArgs(RhinoDoc doc, MaterialTableEventType type, int index) { Document = doc; EventType = type; Index = index; }
        public RhinoDoc Document { get; }
        public MaterialTableEventType EventType { get; }
        public int Index { get; }
    }

    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index, Layer oldState)
        { Document = doc; EventType = type; LayerIndex = index; OldState = oldState; NewState = index >= 0 ? doc.Layers[index] : null; }
        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
        public Layer NewState { get; }
        public Layer OldState { get; }
    }

    public class InstanceDefinitionTableEventArgs : EventArgs
    {
        internal InstanceDefinitionTableEventArgs(RhinoDoc doc, InstanceDefinitionTableEventType type, InstanceDefinition def) { Document = doc; EventType = type; NewState = def; }
        public RhinoDoc Document { get; }
        public InstanceDefinitionTableEventType EventType { get; }
        public InstanceDefinition NewState { get; }
    }

    public class ObjectTable
    {
        readonly RhinoDoc doc;
        internal readonly List<RhinoObject> list = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        RhinoObject Live(Guid id) => list.FirstOrDefault(o => o.Id == id && !o.IsDeleted);

        internal RhinoObject AddObject(RhinoObject o)
        {
            list.Add(o);
            doc.OnAdd(o);
            return o;
        }

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            var a = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex };
            if (a.LayerIndex < 0 || a.LayerIndex >= doc.Layers.Count) a.LayerIndex = doc.Layers.CurrentLayerIndex;
            return AddObject(RhinoObject.Create(doc, geometry, a, Guid.NewGuid())).Id;
        }

        public Guid AddTextDot(string text, Point3d location, ObjectAttributes attributes) => Add(new TextDot(text, location), attributes);

        /// <summary>Places block definition idefIndex with the given transform.</summary>
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes = null)
        {
            if (instanceDefinitionIndex < 0 || instanceDefinitionIndex >= doc.InstanceDefinitions.Count) return Guid.Empty;
            var a = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex };
            return AddObject(new InstanceObject(doc, doc.InstanceDefinitions[instanceDefinitionIndex], instanceXform, a, Guid.NewGuid())).Id;
        }

        public RhinoObject FindId(Guid id) => Live(id) ?? list.LastOrDefault(o => o.Id == id);
        public RhinoObject Find(Guid objectId) => Live(objectId);

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => list.Where(settings.Accepts).ToList();
        public RhinoObject[] FindByFilter(ObjectEnumeratorSettings filter) => list.Where(filter.Accepts).ToArray();
        public RhinoObject[] FindByLayer(Layer layer) => layer == null ? new RhinoObject[0] : list.Where(o => !o.IsDeleted && o.Attributes.LayerIndex == layer.Index).ToArray();
        /// <summary>
        /// Both flags are ignored in this stub, so selected lights and grips come back like any
        /// other selected object; in RhinoCommon the flags decide whether those objects are
        /// included.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => list.Where(o => o.selected && !o.IsDeleted).ToList();

        public bool Select(Guid objectId) => Select(new[] { objectId }) == 1;

        /// <summary>Selects the visible, unlocked objects with these ids; returns how many.</summary>
        public int Select(IEnumerable<Guid> objectIds)
        {
            var picked = objectIds.Select(Live).Where(o => o != null && o.Visible && !o.IsLocked && !o.selected).Distinct().ToArray();
            foreach (var o in picked) o.selected = true;
            if (picked.Length > 0) doc.OnSelect(picked, true);
            return picked.Length;
        }

        public bool Unselect(Guid objectId)
        {
            var o = Live(objectId);
            if (o == null || !o.selected) return false;
            o.selected = false;
            doc.OnSelect(new[] { o }, false);
            return true;
        }

        public int UnselectAll()
        {
            var sel = list.Where(o => o.selected).ToArray();
            foreach (var o in sel) o.selected = false;
            doc.OnDeselectAll(sel.Length);
            return sel.Length;
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || obj.IsDeleted || newAttributes == null) return false;
            var old = obj.Attributes.Duplicate();
            obj.Attributes = newAttributes.Duplicate();
            if (!obj.Visible || obj.IsLocked) obj.selected = false;
            doc.OnModify(obj, old, obj.Attributes);
            if (old.MaterialIndex != obj.Attributes.MaterialIndex || old.MaterialSource != obj.Attributes.MaterialSource)
                doc.OnRenderContent(new RhinoDoc.RenderMaterialAssignmentChangedEventArgs(doc, obj.Id, Guid.Empty,
                    doc.RenderMaterialId(old.MaterialIndex), doc.RenderMaterialId(obj.Attributes.MaterialIndex)));
            return true;
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(Live(objectId), newAttributes, quiet);

        bool SetMode(RhinoObject obj, ObjectMode mode)
        {
            if (obj == null || obj.IsDeleted) return false;
            if (obj.Attributes.Mode == mode) return true;
            var a = obj.Attributes.Duplicate();
            a.Mode = mode;
            return ModifyAttributes(obj, a, true);
        }

        public bool Lock(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, ObjectMode.Locked);
        public bool Unlock(RhinoObject obj, bool ignoreLayerMode) => obj?.Attributes.Mode != ObjectMode.Locked || SetMode(obj, ObjectMode.Normal);
        public bool Hide(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, ObjectMode.Hidden);
        public bool Show(RhinoObject obj, bool ignoreLayerMode) => obj?.Attributes.Mode != ObjectMode.Hidden || SetMode(obj, ObjectMode.Normal);

        /// <summary>Swaps the object's geometry: raises replace, then delete (of the old state), then add.</summary>
        public bool Replace(Guid objectId, GeometryBase newGeometry)
        {
            var o = Live(objectId);
            if (o == null || newGeometry == null) return false;
            var old = o.Snapshot();
            doc.OnReplace(old, o);
            o.Geometry = newGeometry;
            doc.OnDelete(old);
            doc.OnAdd(o);
            return true;
        }

        /// <summary>Moves an object (raising BeforeTransformObjects first); with deleteOriginal false a moved copy is added.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var o = Live(objectId);
            if (o == null) return Guid.Empty;
            doc.OnBeforeTransform(new[] { o }, xform, !deleteOriginal);
            if (o is InstanceObject io)
            {
                var moved = xform * io.InstanceXform;
                if (!deleteOriginal) return AddInstanceObject(io.InstanceDefinition.Index, moved, io.Attributes);
                var old = o.Snapshot();
                doc.OnReplace(old, o);
                io.InstanceXform = moved;
                o.Geometry = new Geometry.Point(moved.Apply(Point3d.Origin));
                doc.OnDelete(old);
                doc.OnAdd(o);
                return o.Id;
            }
            var g = o.Geometry.Duplicate();
            g.Transform(xform);
            if (!deleteOriginal) return Add(g, o.Attributes);
            Replace(objectId, g);
            return o.Id;
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            var o = Live(objectId);
            if (o == null) return false;
            o.IsDeleted = true;
            o.selected = false;
            doc.OnDelete(o);
            return true;
        }

        public bool Undelete(RhinoObject rhinoObject)
        {
            if (rhinoObject == null || !rhinoObject.IsDeleted || !list.Contains(rhinoObject) || Live(rhinoObject.Id) != null) return false;
            rhinoObject.IsDeleted = false;
            doc.OnUndelete(rhinoObject);
            return true;
        }
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc doc;
        readonly List<Layer> layers = new List<Layer>();
        internal LayerTable(RhinoDoc doc) { this.doc = doc; }

        public int Count => layers.Count;
        public Layer this[int index] => layers[index];
        public int CurrentLayerIndex { get; private set; }
        public Layer FindId(Guid layerId) => layers.FirstOrDefault(l => l.Id == layerId);
        public Layer FindName(string layerName) => layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));

        internal void Clear() { layers.Clear(); CurrentLayerIndex = 0; }

        internal int AddQuiet(Layer layer)
        {
            var l = layer.Copy();
            l.Index = layers.Count;
            l.SortIndex = layers.Count;
            if (FindId(l.Id) != null) l.Id = Guid.NewGuid();
            layers.Add(l);
            return l.Index;
        }

        public int Add(Layer layer)
        {
            // In this stub a name is checked against every layer that is not deleted, whatever its
            // parent, whereas RhinoCommon only needs a name to be unique among layers that share
            // the same parent.
            if (layer == null || FindName(layer.Name) != null) return -1;
            var i = AddQuiet(layer);
            doc.OnLayer(LayerTableEventType.Added, i, null);
            return i;
        }

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= layers.Count || layers[layerIndex].IsDeleted) return false;
            var old = layers[CurrentLayerIndex].Copy();
            CurrentLayerIndex = layerIndex;
            doc.OnLayer(LayerTableEventType.Current, layerIndex, old);
            return true;
        }

        /// <summary>Copies the settings of newSettings onto layer layerIndex and raises Modified.</summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            if (newSettings == null || layerIndex < 0 || layerIndex >= layers.Count) return false;
            var target = layers[layerIndex];
            var old = target.Copy();
            // Only the fields listed here are copied in this stub, whereas RhinoCommon applies all
            // of the settings of newSettings to the layer.
            target.Name = newSettings.Name; target.Color = newSettings.Color; target.ParentLayerId = newSettings.ParentLayerId;
            target.IsVisible = newSettings.IsVisible; target.IsLocked = newSettings.IsLocked; target.RenderMaterialIndex = newSettings.RenderMaterialIndex;
            target.SetPersistentVisibility(newSettings.GetPersistentVisibility()); target.SetPersistentLocking(newSettings.GetPersistentLocking());
            doc.OnLayer(LayerTableEventType.Modified, layerIndex, old);
            if (old.RenderMaterialIndex != target.RenderMaterialIndex)
                doc.OnRenderContent(new RhinoDoc.RenderMaterialAssignmentChangedEventArgs(doc, Guid.Empty, target.Id,
                    doc.RenderMaterialId(old.RenderMaterialIndex), doc.RenderMaterialId(target.RenderMaterialIndex)));
            return true;
        }

        /// <summary>Deletes a layer that is not current and holds no objects.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= layers.Count || layerIndex == CurrentLayerIndex || layers[layerIndex].IsDeleted) return false;
            if (doc.Objects.FindByLayer(layers[layerIndex]).Length > 0) return false;
            var old = layers[layerIndex].Copy();
            layers[layerIndex].IsDeleted = true;
            doc.OnLayer(LayerTableEventType.Deleted, layerIndex, old);
            return true;
        }

        public IEnumerator<Layer> GetEnumerator() => layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => layers.GetEnumerator();
    }

    public class MaterialTable : IEnumerable<Material>
    {
        readonly RhinoDoc doc;
        internal readonly List<Material> items = new List<Material>();
        internal MaterialTable(RhinoDoc doc) { this.doc = doc; }

        public int Count => items.Count;
        public Material this[int index] => items[index];

        public int Add(Material material)
        {
            var m = (material ?? new Material()).Copy();
            m.Index = items.Count;
            items.Add(m);
            doc.OnMaterial(MaterialTableEventType.Added, m.Index);
            doc.OnRenderContent(new RhinoDoc.RenderContentTableEventArgs(doc, RhinoDoc.RenderContentTableEventType.Added));
            return m.Index;
        }

        /// <summary>Copies the values of newMaterial onto material materialIndex and raises Modified.</summary>
        public bool Modify(Material newMaterial, int materialIndex, bool quiet)
        {
            if (newMaterial == null || materialIndex < 0 || materialIndex >= items.Count) return false;
            var m = items[materialIndex];
            // Only the fields listed here are copied in this stub, whereas RhinoCommon applies all
            // of the settings of newMaterial to the material.
            m.Name = newMaterial.Name; m.DiffuseColor = newMaterial.DiffuseColor; m.SpecularColor = newMaterial.SpecularColor;
            m.Shine = newMaterial.Shine; m.Transparency = newMaterial.Transparency; m.Reflectivity = newMaterial.Reflectivity;
            m.bitmap = newMaterial.bitmap; m.transparency = newMaterial.transparency;
            doc.OnMaterial(MaterialTableEventType.Modified, materialIndex);
            return true;
        }

        public IEnumerator<Material> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly RhinoDoc doc;
        readonly List<InstanceDefinition> items = new List<InstanceDefinition>();
        internal InstanceDefinitionTable(RhinoDoc doc) { this.doc = doc; }

        public int Count => items.Count;
        public InstanceDefinition this[int index] => items[index];

        void Fill(InstanceDefinition d, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            d.objects.Clear();
            var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
            int i = 0;
            foreach (var g in geometry)
            {
                var copy = g.Duplicate();
                copy.Transform(Transform.Translation(-(Vector3d)basePoint));
                var a = i < attrs.Count ? attrs[i].Duplicate() : new ObjectAttributes();
                d.objects.Add(RhinoObject.Create(doc, copy, a, Guid.NewGuid()));
                d.objects[d.objects.Count - 1].IsInstanceDefinitionGeometry = true;
                i++;
            }
        }

        /// <summary>A block definition from geometry given relative to basePoint.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var d = new InstanceDefinition(name, items.Count);
            Fill(d, basePoint, geometry, attributes);
            items.Add(d);
            doc.OnInstanceDefinition(InstanceDefinitionTableEventType.Added, d);
            return d.Index;
        }

        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
        {
            if (idefIndex < 0 || idefIndex >= items.Count) return false;
            Fill(items[idefIndex], Point3d.Origin, newGeometry, newAttributes);
            doc.OnInstanceDefinition(InstanceDefinitionTableEventType.Modified, items[idefIndex]);
            return true;
        }

        public IEnumerator<InstanceDefinition> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class DimStyleTable
    {
        /// <summary>
        /// In this stub Current is a single fixed style made when the table is created, and no
        /// table of styles is kept; in RhinoCommon it is the document's current dimension style and
        /// can be changed.
        /// </summary>
        public DimensionStyle Current { get; } = new DimensionStyle();
    }

    public class LightTable
    {
        internal LightTable(RhinoDoc doc) { Sun = new Sun(doc); }
        public Sun Sun { get; }
    }

    public class ViewTable
    {
        readonly RhinoDoc doc;
        internal ViewTable(RhinoDoc doc) { this.doc = doc; ActiveView = new RhinoView(doc); }
        public RhinoView ActiveView { get; }
        public bool RedrawEnabled { get; set; } = true;

        /// <summary>Runs every enabled display conduit once over the active view (nothing is rasterised).</summary>
        public void Redraw()
        {
            if (RedrawEnabled) DisplayConduit.DrawFrame(doc, ActiveView);
        }
    }
}
