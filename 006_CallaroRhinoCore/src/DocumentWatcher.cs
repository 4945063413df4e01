/*
 * Keeps a DocumentManager registered with the session in step with the active Rhino document, and
 * writes node and property changes made through that manager back into Rhino. SetInitialState
 * builds a fresh manager from the document's layers, objects and sun, and the Rhino event handlers
 * then send incremental node, geometry, material and texture updates. OnNodeSet and
 * OnPropertiesSet apply incoming changes on the UI thread. They use DocumentWatcherEventPause to
 * unsubscribe while they edit Rhino, so those edits are not sent back out. The handlers share the
 * active document, the unit scale factors, TransformToCallaro, the pending-transform set, the
 * replaced object and the per-document caches, all of which SetInitialState resets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Callaro.Schema;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

using Color = System.Drawing.Color;
using RenderMaterial = Rhino.Render.RenderMaterial;
using RenderTexture = Rhino.Render.RenderTexture;
using Sun = Rhino.Render.Sun;
using Transform = Rhino.Geometry.Transform;

namespace Callaro.RhinoCore;

/// <summary>
/// Listens for changes to the Rhino document and mirrors them into a <see cref="DocumentManager"/>.
/// </summary>
class DocumentWatcher : IDisposable
{
    private static readonly ILogger log = LogFactory.CreateLogger<DocumentWatcher>();

    /// <summary>
    /// Static, so every watcher shares it; UpdateMatrix reassigns it with the unit scale included,
    /// and until then it only swaps the axes.
    /// </summary>
    static Transform TransformToCallaro = Conversion.FlipYZ;

    /// <summary>
    /// Used to identify the Rhino sun in the Callaro document.
    /// </summary>
    const string SUN_ID = "##SUN##";

    /// <summary>
    /// Reference to the visual scripting session
    /// </summary>
    private readonly Session session;

    /// <summary>
    /// Set by SetInitialState; its XR id names the DocumentManager and is the id removed from the
    /// session when the document closes.
    /// </summary>
    private RhinoDoc activeDoc;
    /// <summary>
    /// Null when no document has been assigned, so callers get a null id rather than an exception.
    /// </summary>
    private string ActiveDocId => activeDoc == null ? null : activeDoc.XRId();

    /// <summary>
    /// The <see cref="DocumentManager"/> that mirrors the Rhino document.
    /// </summary>
    internal DocumentManager DocManager;

    // we need to keep track of one InstanceDefinition per Document
    private HashSet<InstanceDefinition> synchronizedInstanceDefinitions = [];
    /// <summary>
    /// scaleToRhino converts meters into model units and scaleToCallaro converts model units into
    /// meters; both stay 1.0 until UpdateMatrix reads the document's unit system.
    /// </summary>
    private double scaleToRhino = 1.0, scaleToCallaro = 1.0;
    /// <summary>
    /// Ids of objects whose new transform OnBeforeTransformObjects has already sent as a node
    /// change; the add event that follows removes the id and skips re-extracting the geometry.
    /// </summary>
    private readonly HashSet<Guid> pendingObjectTransforms = [];
    /// <summary>
    /// Groups bursts of material table changes per material XR id, so OnMaterialTableEvent extracts
    /// each material once per burst instead of once per event.
    /// </summary>
    private readonly Throttler materialChangeDebouncer = new(100);
    /// <summary>
    /// Maps texture XR ids to the hash recorded when the texture was last sent;
    /// OnMaterialTableEvent resends a texture only when its current hash is missing here or
    /// differs.
    /// </summary>
    private readonly Dictionary<string, string> textureHashes = [];
    /// <summary>
    /// Snapshot of the XR properties that OnXRPropertiesChanged compares incoming values against;
    /// it also supplies the default display mode and interactivity for new geometry nodes.
    /// </summary>
    private XRProperties xrProperties;
    /// <summary>
    /// Set by OnReplaceRhinoObject and cleared by OnAddRhinoObject; while it is non-null
    /// OnDeleteRhinoObject ignores deletes, so the delete half of a replace does not remove the
    /// node that the add half re-sends.
    /// </summary>
    private RhinoObject replacingObject = null;
    private Throttler sunThrottler = new Throttler(100);

    /// <summary>
    /// When true and PublishHiddenObjects is off, SetInitialState does not create nodes for every
    /// layer up front; layers are then created only as objects need them through
    /// EnsureLayerHierarchy.
    /// </summary>
    public static bool IsInPublishWorkflow { get; internal set; } = false;

    /// <summary>
    /// Construct a <see cref="DocumentWatcher"/> for the active Rhino document and add it to the session.
    /// </summary>
    /// <param name="session">The visual scripting session.</param>
    public DocumentWatcher(Session session)
    {
        this.session = session;
        // Must run before Subscribe, because Subscribe attaches handlers to DocManager, which
        // SetInitialState creates.
        SetInitialState(RhinoDoc.ActiveDoc);

        Subscribe();
        log.LogTrace("DocumentWatcher created");
    }

    /// <summary>
    /// Subscribe to Rhino document events. Must be called from the main Rhino thread.
    /// </summary>
    public void Subscribe()
    {
        // Undeleted objects reuse OnAddRhinoObject, so an undo of a delete sends the object as if
        // it were new.
        RhinoDoc.AddRhinoObject += OnAddRhinoObject;
        RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;

        RhinoDoc.UndeleteRhinoObject += OnAddRhinoObject;
        RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
        RhinoDoc.CloseDocument += OnCloseDocument;
        RhinoDoc.NewDocument += OnNewDocument;
        RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
        RhinoDoc.DocumentPropertiesChanged += OnDocumentPropertiesChanged;

        RhinoDoc.MaterialTableEvent += OnMaterialTableEvent;
        RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
        RhinoDoc.RenderMaterialsTableEvent += OnRenderMaterialTableEvent;
        RhinoDoc.LayerTableEvent += OnLayerTableEvent;
        RhinoDoc.InstanceDefinitionTableEvent += OnInstanceDefinitionTableEvent;

        Rhino.Render.Sun.Changed += OnSunChanged;
        RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;

        // These handlers are tied to the current DocManager instance; every path that replaces the
        // manager through SetInitialState unsubscribes first and subscribes again afterwards, so
        // the handlers always point at the live manager.
        DocManager.NodeSet += OnNodeSet;
        DocManager.DocumentPropertiesSet += OnPropertiesSet;
        XRProperties.Changed += OnXRPropertiesChanged;
    }

    private void OnInstanceDefinitionTableEvent(object sender, InstanceDefinitionTableEventArgs e)
    {
        // With replace set, a modified definition drops every node tagged with it and then
        // re-sends its objects; a deleted one only drops them, and all other event types are
        // ignored.
        switch (e.EventType)
        {
            case InstanceDefinitionTableEventType.Modified:
                SetInstanceDefinition(e.NewState, replace: true);
                break;

            case InstanceDefinitionTableEventType.Deleted:
                DeleteInstanceDefinition(e.NewState);
                break;
        }
    }

    /// <summary>
    /// The document properties are rebuilt from the active document. If the default display mode or
    /// interactivity differs from the snapshot, each geometry node whose id parses to a Guid is
    /// sent again, but only when that Guid still matches an object in the document. Per-object
    /// properties take precedence over the new defaults. Changes to MaxTextureDimension are only
    /// reported. The snapshot is replaced last, because every comparison above needs the old
    /// values.
    /// </summary>
    private void OnXRPropertiesChanged(XRProperties obj)
    {
        // The properties are broadcast, as in OnDocumentPropertiesChanged.
        DocManager.SetProperties(XRProperties.GetDocumentProperties(activeDoc), broadcast: true);

        if (obj.ObjectDisplay != xrProperties.ObjectDisplay || obj.Interactivity != xrProperties.Interactivity)
        {
            // The keys are copied to an array so that SetNode can be called in the loop without
            // enumerating the live Nodes collection.
            var keys = DocManager.Document.Nodes.Where(n => n.Value is GeometryNode).Select(n => n.Key).ToArray();
            foreach (var key in keys)
            {
                if (ObjectIdShortener.TryParseXRId(key, out Guid id))
                {
                    var rhinoObject = activeDoc?.Objects.FindId(id);
                    if (rhinoObject != null)
                    {
                        // resend default node - will respect XRProperties
                        DocManager.SetNode(key, new GeometryNode
                        {
                            DisplayMode = (Schema.DisplayMode)(rhinoObject.XRGetProperties()?.DisplayMode ?? obj.ObjectDisplay),
                            Interactions = (Schema.InteractionType)(rhinoObject.XRGetProperties()?.Interactivity ?? obj.Interactivity),
                        });
                    }
                }
            }
        }

        if (obj.MaxTextureDimension != xrProperties.MaxTextureDimension)
        {
            RhinoApp.WriteLine("Changes to MaxTextureDimension will only be applied prospectively. Restart the session to apply to all objects.");
        }
        // The duplicate becomes the baseline for the next comparison.
        xrProperties = obj.Duplicate();
    }

    /// <summary>
    /// Unsubscribe from all Rhino and <see cref="DocumentManager"/> document events. Must be called from the main Rhino thread.
    /// </summary>
    public void Unsubscribe()
    {
        // Must detach exactly the handlers Subscribe attaches, because DocumentWatcherEventPause
        // pairs one call of each to suspend and then restore event handling.
        RhinoDoc.AddRhinoObject -= OnAddRhinoObject;
        RhinoDoc.DeleteRhinoObject -= OnDeleteRhinoObject;

        RhinoDoc.UndeleteRhinoObject -= OnAddRhinoObject;
        RhinoDoc.ReplaceRhinoObject -= OnReplaceRhinoObject;
        RhinoDoc.CloseDocument -= OnCloseDocument;
        RhinoDoc.NewDocument -= OnNewDocument;
        RhinoDoc.BeginOpenDocument -= OnBeginOpenDocument;
        RhinoDoc.DocumentPropertiesChanged -= OnDocumentPropertiesChanged;

        RhinoDoc.MaterialTableEvent -= OnMaterialTableEvent;
        RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
        RhinoDoc.RenderMaterialsTableEvent -= OnRenderMaterialTableEvent;
        RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
        RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionTableEvent;

        Sun.Changed -= OnSunChanged;
        RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;

        if (DocManager != null)
        {
            DocManager.NodeSet -= OnNodeSet;
            DocManager.DocumentPropertiesSet -= OnPropertiesSet;
        }

        XRProperties.Changed -= OnXRPropertiesChanged;
    }

    private void OnSunChanged(object sender, RenderPropertyChangedEvent e)
    {
        // SetSun throttles its work, so a run of sun edits collapses into few node updates.
        SetSun(e.Document);
    }

    private void OnDocumentPropertiesChanged(object sender, Rhino.DocumentEventArgs e)
    {
        // The scale factors and TransformToCallaro are refreshed before the properties are sent,
        // so a unit change only affects geometry extracted after this point; nodes already
        // mirrored are not re-extracted here.
        UpdateMatrix(e.Document);
        DocManager.SetProperties(XRProperties.GetDocumentProperties(e.Document), broadcast: true);
    }

    #region Destruction
    public void Dispose()
    {
        Unsubscribe();
        log.LogTrace("DocumentWatcher disposed");
    }
    #endregion

    #region Rhino Synchronization
    private void SetInitialState(RhinoDoc doc)
    {
        // The matrix is updated first so that every object extracted below uses this document's
        // units. The caches are cleared because their keys belong to the previous document.
        UpdateMatrix(doc);
        activeDoc = doc;
        textureHashes.Clear();
        synchronizedInstanceDefinitions.Clear();
        xrProperties = XRProperties.Instance.Duplicate();

        // A new manager is created for each document rather than reusing the old one, and it
        // starts with only the document properties; its client argument is null.
        DocManager = new DocumentManager(ActiveDocId, new Document
        {
            Properties = XRProperties.GetDocumentProperties(doc),
        }, (Client) null);

        session.AddDocument(DocManager);

        if (!IsInPublishWorkflow || XRSettings.PublishHiddenObjects)
        {
            // Creates a node for every non-deleted layer, including empty ones, before any object
            // is processed.
            foreach (var layer in doc.Layers.Where(l => !l.IsDeleted))
            {
                EnsureLayerHierarchy(layer, doc);
            }
        }

        // Locked objects are always included, while hidden objects are enumerated only when
        // PublishHiddenObjects is set.
        foreach (var obj in doc.Objects.GetObjectList(new ObjectEnumeratorSettings
        {
            DeletedObjects = false,
            HiddenObjects = XRSettings.PublishHiddenObjects, // by default, we don't send these, users can alt click enter
            LockedObjects = true
        }))
        {
            if (!XRSettings.PublishHiddenObjects || !obj.IsHidden)
            {
                SetRhinoObjectAndDependencies(obj);
            }
        }
        // The sun is added after the objects, through the same throttle that later sun changes
        // use.
        SetSun(doc);
    }

    private void UpdateMatrix(RhinoDoc doc)
    {
        // For a model in millimeters, scaleToRhino is 1000 and scaleToCallaro is 0.001.
        scaleToRhino = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        // Rhino transform products apply the right operand first, so points are scaled into meters
        // and then have Y and Z swapped; in a millimeter model, (1000, 0, 0) becomes (1, 0, 0)
        // before the flip.
        scaleToCallaro = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        TransformToCallaro = Conversion.FlipYZ * Transform.Scale(Point3d.Origin, scaleToCallaro);
        log.LogTrace("UnitSystem: " + doc.ModelUnitSystem.ToString());
    }

    private void OnBeginOpenDocument(object s1, DocumentOpenEventArgs e)
    {
        log.LogTrace("RhinoDoc.BeginOpenDocument");

        // A merge imports into the current document, so the existing mirror is kept and events
        // keep flowing. Otherwise handling stops until the open finishes, so the objects being
        // loaded are not sent one by one through the add handler.
        if (!e.Merge)
        {
            Unsubscribe();
            RhinoDoc.EndOpenDocument += OnDocumentOpenComplete;
        }

        // Local handler that removes itself after the first call, so each open rebuilds the state
        // once: the new document is mirrored in full and then live events resume.
        void OnDocumentOpenComplete(object s2, DocumentOpenEventArgs args)
        {
            log.LogTrace("RhinoDoc.EndOpenDocument");
            SetInitialState(args.Document);
            Subscribe();
            RhinoDoc.EndOpenDocument -= OnDocumentOpenComplete;
        }
    }

    private void OnNewDocument(object sender, Rhino.DocumentEventArgs e)
    {
        log.LogTrace("RhinoDoc.NewDocument");
        // Same rebuild as after an open, but run immediately because the new document is already
        // available.
        Unsubscribe();
        SetInitialState(e.Document);
        Subscribe();
    }

    private void OnCloseDocument(object sender, Rhino.DocumentEventArgs e)
    {
        log.LogTrace("RhinoDoc.CloseDocument");
        // Only the session entry for the current id is removed; the handlers stay attached until a
        // new or opened document rebuilds the state.
        session.DeleteDocument(ActiveDocId);
    }

    private void OnReplaceRhinoObject(object sender, RhinoReplaceObjectEventArgs e)
    {
        // keeping track of the old rhino object will help us handle the add event better
        replacingObject = e.OldRhinoObject;
    }

    private void OnAddRhinoObject(object sender, RhinoObjectEventArgs e)
    {
        // Remove returns true only for ids queued by OnBeforeTransformObjects. Their node already
        // carries the new transform, so the add is consumed without re-extracting the geometry.
        if (!pendingObjectTransforms.Remove(e.ObjectId))
        {
            // Geometry inside block definitions is sent through SetInstanceDefinition, which tags
            // it with its definition, rather than as a top-level object.
            if (!e.TheObject.IsInstanceDefinitionGeometry)
            {
                SetRhinoObjectAndDependencies(e.TheObject);
            }
        }

        // Ends the replace window, so later deletes are handled normally again.
        replacingObject = null;
    }

    private void OnDeleteRhinoObject(object sender, RhinoObjectEventArgs e)
    {
        // NOTE: this is required for the limitation of replace event above
        if (replacingObject != null) return;

        // Both checks skip objects that were never mirrored, such as hidden ones, so no deletion
        // is sent for ids the manager does not hold.
        if (DocManager.Document.Nodes.ContainsKey(e.TheObject.XRId()))
        {
            DocManager.SetNode(e.TheObject.XRId(), null);
        }
        if (DocManager.Document.Geometry.ContainsKey(e.TheObject.XRId()))
        {
            DocManager.SetGeometry(e.TheObject.XRId(), null);
        }
    }

    public void SetInstanceDefinition(InstanceDefinition def, bool replace = false)
    {
        // Removing the definition first lets the Add below succeed, so its objects are sent again
        // with their current state.
        if (replace)
        {
            DeleteInstanceDefinition(def);
        }
        // Add returns false for a definition that is already tracked, so its objects are sent once
        // however many instance references point at it.
        if (synchronizedInstanceDefinitions.Add(def))
        {
            foreach (var obj in def.GetObjects())
            {
                SetRhinoObjectAndDependencies(obj, def);
            }
        }
    }

    private void DeleteInstanceDefinition(InstanceDefinition def)
    {
        // Only tracked definitions are cleared. Keys are collected first because SetNode and
        // SetGeometry are called after the enumeration of Nodes has finished. Nodes are matched on
        // InstanceDefinitionId, which covers geometry and nested references inside the definition
        // but not top-level references to it.
        if (synchronizedInstanceDefinitions.Remove(def))
        {
            var toDelete = new HashSet<string>();
            string definitionXrId = def.Id.XRId();
            foreach (var obj in DocManager.Document.Nodes)
            {
                if (
                    (obj.Value is GeometryNode gn && gn.InstanceDefinitionId == definitionXrId)
                    || (obj.Value is InstanceReferenceNode irn && irn.InstanceDefinitionId == definitionXrId)
                )
                {
                    toDelete.Add(obj.Key);
                }
            }
            foreach (var key in toDelete)
            {
                DocManager.SetNode(key, null);
                DocManager.SetGeometry(key, null);
            }
        }
    }

    public void SetRhinoObjectAndDependencies(RhinoObject obj, InstanceDefinition ownerDefinition = null)
    {
        // Short-circuits, so the replaced object's ClearXRTransform runs only when the new
        // object's returns false. When either returns true the node gets an identity transform;
        // otherwise Transform stays null unless a text case below sets it.
        var transform = (obj.ClearXRTransform() || (replacingObject?.ClearXRTransform() ?? false))
            ? Conversion.IdentityTransform()
            : null;

        // Instance references send a reference node and return. Text and text dots compute a
        // transform and fall through. Markers become anchors, and everything else is extracted as
        // geometry.
        DocumentManager dm = DocManager;

        switch (obj)
        {
            case InstanceObject rhinoObj:
                // The definition's contents are synced first, at most once per definition, before
                // this reference node points to them through InstanceReferenceId.
                SetInstanceDefinition(rhinoObj.InstanceDefinition);
                // The instance transform, in model units, becomes the baseline that
                // OnBeforeTransformObjects and OnNodeSet compute deltas from.
                obj.SetXRTransform(rhinoObj.InstanceXform);
                dm.SetNode(obj.XRId(), new InstanceReferenceNode
                {
                    ParentId = EnsureLayerHierarchy(obj.GetObjectLayer(), obj.Document),
                    Transform = rhinoObj.InstanceXform.ExtractTransform(scaleToCallaro),
                    Locked = obj.GetIsLocked(),
                    Visible = obj.GetIsVisible(),
                    // color can still come through the attributes even at the root level
                    Color = obj.GetObjectColor().GetBlackAsWhite().ToCallaro(),
                    InstanceReferenceId = rhinoObj.InstanceDefinition.Id.XRId(),
                    InstanceDefinitionId = ownerDefinition?.Id.XRId(), // detect if instance is in instance object definition
                });

                // An instance reference has no geometry of its own, so the anchor and geometry
                // steps are skipped.
                return;

            case TextDotObject textRhinoObj:
                if (textRhinoObj.Geometry is TextDot textDot)
                {
                    // Only the translation is scaled to meters; in a millimeter model a dot at x =
                    // 500 yields 0.5. The unscaled translation is kept as the object's XR
                    // transform in model units.
                    transform = new Callaro.Schema.Transform
                    {
                        Translation = (textDot.Point * scaleToCallaro).ExtractVector3()
                    };
                    obj.SetXRTransform(Rhino.Geometry.Transform.Translation((Vector3d)textDot.Point));
                }
                break;

            case TextObject textRhinoObj:
                var fono = textRhinoObj.TextGeometry;
                if (fono != null)
                {
                    // Maps the world XY plane onto the text plane, so the node carries the text's
                    // position and orientation; the same transform is stored unscaled as the XR
                    // transform.
                    Rhino.Geometry.Transform textXform = Rhino.Geometry.Transform.PlaneToPlane(Rhino.Geometry.Plane.WorldXY, fono.Plane);
                    transform = textXform.ExtractTransform(scaleToCallaro);
                    obj.SetXRTransform(Rhino.Geometry.Transform.PlaneToPlane(Rhino.Geometry.Plane.WorldXY, fono.Plane));
                }
                break;
        }

        // A marker becomes an AnchorNode that carries its tag as the label and has no geometry
        // entry.
        if (XRMarker.TryParseMarker(obj, out Point3d _, out string tag))
        {
            dm.SetNode(obj.XRId(), new AnchorNode
            {
                ParentId = EnsureLayerHierarchy(obj.GetObjectLayer(), obj.Document),
                Transform = transform,
                Locked = obj.GetIsLocked(),
                Visible = obj.GetIsVisible(),
                Color = obj.GetObjectColor().GetBlackAsWhite().ToCallaro(),
                Label = tag,
            });
            return;
        }

        // Geometry is flipped from Z-up to Y-up and scaled to meters in one step by
        // TransformToCallaro.
        IGeometry geometry = obj.ExtractGeometry(TransformToCallaro);
        // A null result means the object has no extractable geometry, and then neither geometry
        // nor node is sent.
        if (geometry != null)
        {
            string? materialId = null;
            // Only meshes carry materials. A material is extracted only when the manager does not
            // hold its XR id yet, and its texture is sent before the material itself. The
            // texture's hash is recorded so later material edits can tell whether the texture
            // changed.
            if (geometry is Schema.Mesh)
            {
                RenderMaterial material = obj.GetObjectMaterial();
                if (material != null)
                {
                    if (!dm.Document.Materials.ContainsKey(material.XRId()))
                    {
                        RenderTexture texture = material.GetMaterialTexture();
                        if (texture != null && !dm.Document.Textures.ContainsKey(texture.XRId()))
                        {
                            ITexture textureSchema = texture.ExtractTexture();
                            if (textureSchema != null)
                            {
                                textureHashes.Add(texture.XRId(), texture.GetTextureHash());
                                dm.SetTexture(texture.XRId(), textureSchema);
                            }
                        }
                        IMaterial programSchema = material.ExtractMaterial();
                        dm.SetMaterial(material.XRId(), programSchema);
                    }
                    materialId = material.XRId();
                }
            }

            // Per-object XR properties override the watcher's snapshot defaults. MaterialId is the
            // empty string when the mesh has no material.
            GeometryNode node = new GeometryNode
            {
                ParentId = EnsureLayerHierarchy(obj.GetObjectLayer(), obj.Document),
                Transform = transform,
                Locked = obj.GetIsLocked(),
                Visible = obj.GetIsVisible(),
                Color = obj.GetObjectColor().GetBlackAsWhite().ToCallaro(),
                MaterialId = materialId ?? "",
                Interactions = (Schema.InteractionType)(obj.XRGetProperties()?.Interactivity ?? xrProperties.Interactivity),
                DisplayMode = (Schema.DisplayMode)(obj.XRGetProperties()?.DisplayMode ?? xrProperties.ObjectDisplay),
                InstanceDefinitionId = ownerDefinition?.Id.XRId(), // detect if instance is in instance object def
            };

            // Geometry is set before the node that refers to it by the same key.
            dm.SetGeometry(obj.XRId(), geometry);
            dm.SetNode(obj.XRId(), node);
        }
    }

    private void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs args)
    {
        log.LogTrace("OnBeforeTransformRhinoObject");
        // Copies are skipped because the originals keep their transform, and the copies arrive
        // through OnAddRhinoObject.
        if (!args.ObjectsWillBeCopied && args.ObjectCount > 0)
        {
            // do not process mirror operations as they behave inconsistently
            if (args.Transform.IsTransformMirrored()) return;

            // Mirrored transforms return before this loop, so those objects are not queued in
            // pendingObjectTransforms and their add event re-sends them through
            // SetRhinoObjectAndDependencies.
            for (int count = 0; count < args.ObjectCount; count++)
            {
                RhinoObject obj = args.Objects[count];
                if (DocManager.Document.Nodes.TryGetValue(obj.XRId(), out var _))
                {
                    // The new absolute transform is the move applied after the recorded one; for
                    // example, a stored translation of (10, 0, 0) followed by a move of (5, 0, 0)
                    // gives (15, 0, 0).
                    Rhino.Geometry.Transform delta = args.Transform * args.Objects[count].GetXRTransform();

                    //disallow nonsensical transforms (such as non-uniform scale)
                    if (!delta.IsOrthogonal()) continue;

                    // Queued only after the orthogonality check, so objects given a non-uniform
                    // scale are not queued and are re-extracted by their add event.
                    pendingObjectTransforms.Add(obj.Id);

                    obj.SetXRTransform(delta);
                    // A fresh instance of the node's own type with only Transform filled is sent,
                    // so the change carries just the new transform, scaled to meters.
                    var clone = Activator.CreateInstance(DocManager.Document.Nodes[obj.XRId()].GetType()) as INode;
                    clone.Transform = delta.ExtractTransform(scaleToCallaro);
                    DocManager.SetNode(obj.XRId(), clone);
                }
            }
        }
    }

    private void OnMaterialTableEvent(object sender, MaterialTableEventArgs e)
    {
        // Only modifications are mirrored; new materials are sent when an object first uses them.
        if (e.EventType != MaterialTableEventType.Modified) return;

        // NOTE: Copy to new variable here or else causing index out of bounds 
        RenderMaterial mat = e.Document.Materials[e.Index].RenderMaterial;

        // Debounced per material id and then marshalled to the UI thread, where Rhino document
        // data is read.
        materialChangeDebouncer.Throttle(mat.XRId(), () =>
        {
            RhinoApp.InvokeOnUiThread(() =>
            {
                // Materials that no mirrored object uses are not sent.
                if (!DocManager.Document.Materials.TryGetValue(mat.XRId(), out var _))
                {
                    // no corresponding material to update
                    return;
                }

                var program = mat.ExtractMaterial();

                // detect if the texture is being modified
                RenderTexture renderTexture = mat.GetMaterialTexture();
                if (renderTexture != null)
                {
                    var textureHash = renderTexture.GetTextureHash();
                    // The texture is resent when its hash has changed or was never recorded. This
                    // happens before the material comparison, so a texture edit is sent even when
                    // the extracted material is unchanged.
                    if (!textureHashes.TryGetValue(renderTexture.XRId(), out string storedHash) || storedHash != textureHash)
                    {
                        textureHashes[renderTexture.XRId()] = textureHash;
                        DocManager.SetTexture(renderTexture.XRId(), renderTexture.ExtractTexture());
                    }
                }

                // Skips sending when the extracted material equals the one the manager already
                // holds.
                if (program.Equals(DocManager.Document.Materials[mat.XRId()])) return;

                DocManager.SetMaterial(mat.XRId(), program);

                log.LogTrace($"RhinoDoc.MaterialTableEvent {e.EventType} ({mat.Name} - {mat.XRId()})");
            });
        });
    }

    private void OnLayerTableEvent(object sender, LayerTableEventArgs e)
    {
        log.LogTrace($"RhinoDoc.LayerTableEvent {e.EventType} ({e.NewState.Name})");
        // Deleted layers drop their node, and added or undeleted ones are created with their
        // parents. Modified layers resend their node, with extra steps for visibility, color and
        // parent changes. Sorting resends the sort index of mirrored layers, and a current-layer
        // change updates ActiveLayerId.
        switch (e.EventType)
        {
            case LayerTableEventType.Deleted:
                // delete the layer
                if (DocManager.Document.Nodes.ContainsKey(e.NewState.XRId()))
                {
                    DocManager.SetNode(e.NewState.XRId(), null);
                }
                break;

            case LayerTableEventType.Added:
            case LayerTableEventType.Undeleted:
                EnsureLayerHierarchy(e.Document.Layers[e.LayerIndex], e.Document);
                break;

            case LayerTableEventType.Modified:
                // Returns only for a layer that is not mirrored and has not just become visible. A
                // hidden layer turning visible passes even when it was never mirrored, and a
                // mirrored layer passes for any change.
                if (!(e.NewState.IsVisible && !e.OldState.IsVisible)
                    && !DocManager.Document.Nodes.ContainsKey(e.NewState.XRId()))
                {
                    return;
                }

                if (e.NewState.IsVisible && !e.OldState.IsVisible)
                {
                    // Objects on a newly visible layer are sent only if they are not deleted, are
                    // visible, are XR compatible and are not mirrored yet.
                    foreach (var obj in e.Document.Objects.FindByLayer(e.NewState))
                    {
                        if (!obj.IsDeleted && obj.Visible && obj.IsXRCompatible() && !DocManager.Document.Nodes.ContainsKey(obj.XRId()))
                        {
                            SetRhinoObjectAndDependencies(obj);
                        }
                    }
                }

                // NOTE: check if layer color changed, if so update all objects where colorsource == fromlayer
                if (e.OldState.Color != e.NewState.Color)
                {
                    // Only objects that take their color from the layer follow the layer's new
                    // color.
                    var objs = e.Document.Objects.FindByLayer(e.NewState);
                    foreach (var obj in objs)
                    {
                        if (obj.Attributes.ColorSource == ObjectColorSource.ColorFromLayer)
                        {
                            UpdateObjectColor(obj, e.NewState.Color);
                        }
                    }
                }

                // When the parent changes, the new parent chain is created first so the layer node
                // can point at it; a move to the root needs no parent.
                if (e.OldState.ParentLayerId != e.NewState.ParentLayerId)
                {
                    // reconfigure the layer hierarchy by parenting this layer to its parent
                    if (e.NewState.ParentLayerId != Guid.Empty)
                        EnsureLayerHierarchy(e.Document.Layers.FindId(e.NewState.ParentLayerId), e.Document);
                }

                // The full layer node is rebuilt and sent after any object or parent updates
                // above.
                DocManager.SetNode(e.NewState.XRId(), e.NewState.ExtractNode(e.Document));
                break;

            case LayerTableEventType.Sorted:
                foreach (var layer in e.Document.Layers)
                {
                    if (DocManager.Document.Nodes.ContainsKey(layer.XRId()))
                    {
                        // Only Sort is set, so the other layer values are left out of this update.
                        DocManager.SetNode(layer.XRId(), new LayerNode { Sort = layer.SortIndex, });
                    }
                }
                break;

            case LayerTableEventType.Current:
                // Updates only ActiveLayerId, which OnPropertiesSet reads when the change comes
                // back from the manager.
                DocManager.SetProperties(new DocumentProperties
                {
                    ActiveLayerId = e.NewState.XRId(),
                });
                break;
        }
    }

    private void OnModifyObjectAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
    {
        log.LogTrace($"RhinoDoc.ModifyObjectAttributes ({e.RhinoObject.ObjectType} {e.RhinoObject.Id})");

        // Objects that are not mirrored are sent only when they become visible, which covers
        // objects that were hidden during the initial sync. Any other attribute change on them is
        // ignored.
        if (!e.RhinoObject.IsXRCompatible())
        {
            return;
        }

        if (!DocManager.Document.Nodes.ContainsKey(e.RhinoObject.XRId()))
        {
            if (e.OldAttributes.GetIsVisible() == false && e.NewAttributes.GetIsVisible() == true)
            {
                SetRhinoObjectAndDependencies(e.RhinoObject);
            }

            return;
        }

        // The color is recomputed when the source or the object color changes, or when a layer
        // move changes the color taken from the layer; GetObjectColor resolves whichever source
        // applies.
        if (e.OldAttributes.ColorSource != e.NewAttributes.ColorSource
            || e.OldAttributes.ObjectColor != e.NewAttributes.ObjectColor
            || (e.OldAttributes.LayerIndex != e.NewAttributes.LayerIndex && e.NewAttributes.ColorSource == ObjectColorSource.ColorFromLayer))
        {
            UpdateObjectColor(e.RhinoObject, e.RhinoObject.GetObjectColor());
        }

        // Visibility and locking are both read from the object after any mode change.
        if (e.OldAttributes.Mode != e.NewAttributes.Mode)
        {
            UpdateObjectState(e.RhinoObject);
        }

        // The material assignment is re-evaluated on a source change, or on a layer move when the
        // material comes from the layer.
        if (e.OldAttributes.MaterialSource != e.NewAttributes.MaterialSource
            || (e.OldAttributes.LayerIndex != e.NewAttributes.LayerIndex && e.NewAttributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer))
        {
            UpdateObjectMaterialAssignment(e.RhinoObject);
        }

        // A mesh has always supported mapping but has never received an update when it enables or disables mapping.
        if (!e.OldAttributes.HasMapping
            && e.NewAttributes.HasMapping
            && DocManager.Document.Nodes.ContainsKey(e.RhinoObject.XRId()))
        {
            // as rare as this is, we only really need to set the geometry 
            var geometry = e.RhinoObject.ExtractGeometry(TransformToCallaro);
            // Only the geometry is replaced; the node keeps its transform, color and material.
            if (geometry != null)
            {
                DocManager.SetGeometry(e.RhinoObject.XRId(), geometry);
            }
        }

        // move the node under its new layer
        if (e.OldAttributes.LayerIndex != e.NewAttributes.LayerIndex
            && DocManager.Document.Nodes.TryGetValue(e.RhinoObject.XRId(), out INode existingNode))
        {
            // Creates the new layer's chain if needed, then sends a fresh node of the same type
            // with only ParentId set.
            var layer = e.Document.Layers[e.NewAttributes.LayerIndex];
            string parentId = EnsureLayerHierarchy(layer, e.Document);

            INode partial = Activator.CreateInstance(existingNode.GetType()) as INode;
            partial.ParentId = parentId;
            DocManager.SetNode(e.RhinoObject.XRId(), partial);
        }

        // Text objects are rebuilt in full, which also recomputes the transform taken from their
        // point or plane.
        if (e.RhinoObject is TextDotObject || e.RhinoObject is TextObject)
        {
            SetRhinoObjectAndDependencies(e.RhinoObject);
            return;
        }
    }
    #endregion

    #region Rhino Utils
    private void UpdateObjectState(RhinoObject obj)
    {
        // Sends only Visible and Locked, on a fresh instance of the node's own type.
        if (DocManager.Document.Nodes.TryGetValue(obj.XRId(), out var node))
        {
            INode partial = Activator.CreateInstance(node.GetType()) as INode;
            partial.Visible = obj.GetIsVisible();
            partial.Locked = obj.GetIsLocked();
            DocManager.SetNode(obj.XRId(), partial);
        }
    }

    private void OnRenderMaterialTableEvent(object sender, RhinoDoc.RenderContentTableEventArgs e)
    {
        // Only material assignment changes are handled here; object assignments update one object,
        // and layer assignments update the objects that take their material from that layer.
        if (e is RhinoDoc.RenderMaterialAssignmentChangedEventArgs matChanged)
        {
            log.LogTrace($"RhinoDoc.RenderMaterialTableEvent {e.EventType}");

            if (matChanged.IsObject)
            {
                RhinoObject obj = e.Document.Objects.FindId(matChanged.ObjectId);
                UpdateObjectMaterialAssignment(obj);
            }
            else if (matChanged.IsLayer)
            {
                // otherwise we have to search through the document layer by layer to manage this task
                var layerMat = FindRenderMaterialById(e.Document, matChanged.NewRenderMaterial);

                // Objects on the layer switch to the layer's new material only if they take their
                // material from the layer.
                var objects = e.Document.Objects.FindByLayer(e.Document.Layers.FindId(matChanged.LayerId));
                foreach (var obj in objects)
                {
                    if (obj.IsXRMeshCompatible() && obj.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer)
                    {
                        UpdateObjectMaterialAssignment(obj, layerMat);
                    }
                }

                // Objects inside synchronized definitions are not returned by FindByLayer, so they
                // are checked separately; definitions never mirrored are skipped.
                foreach (var definition in e.Document.InstanceDefinitions)
                {
                    if (!synchronizedInstanceDefinitions.Contains(definition)) continue;

                    var definitionObjs = definition.GetObjects();
                    foreach (var obj in definitionObjs)
                    {
                        if (obj.IsXRMeshCompatible() && obj.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer)
                        {
                            UpdateObjectMaterialAssignment(obj, layerMat);
                        }
                    }
                }
            }
        }
    }

    private void UpdateObjectMaterialAssignment(RhinoObject rhinoObject, RenderMaterial mat = null)
    {
        if (rhinoObject.IsXRMeshCompatible())
        {
            // Without an explicit material, the object's own resolved material is used. Only
            // geometry nodes that are already mirrored are updated.
            mat ??= rhinoObject.GetObjectMaterial();
            if (DocManager.Document.Nodes.TryGetValue(rhinoObject.XRId(), out var existingNode) && existingNode is GeometryNode geometryNode)
            {
                // An empty string stands for no material, which matches the MaterialId written
                // when a node is first created. Nothing is sent when the id is unchanged.
                string proposedMaterialId = mat?.XRId() ?? "";
                if (geometryNode.MaterialId != proposedMaterialId)
                {
                    // The material is registered before the node refers to it; when no material
                    // exists, only the empty id is sent.
                    if (!DocManager.Document.Materials.ContainsKey(proposedMaterialId) && mat is not null)
                        DocManager.SetMaterial(proposedMaterialId, mat.ExtractMaterial());
                    DocManager.SetNode(rhinoObject.XRId(), new GeometryNode
                    {
                        MaterialId = proposedMaterialId,
                    });
                }
            }
        }
    }

    private string EnsureLayerHierarchy(Layer layer, RhinoDoc doc)
    {
        // The starting layer's id is returned whatever happens, so callers can use it as a
        // ParentId.
        var id = layer.XRId();

        var stack = new List<(string, INode)>();

        // Walks up the parent chain and stops at the first layer that is already mirrored or at a
        // root layer, collecting a node for each unmirrored layer on the way.
        while (true)
        {
            if (DocManager.Document.Nodes.ContainsKey(layer.XRId())) break;

            stack.Add((layer.XRId(), layer.ExtractNode(doc)));

            if (layer.ParentLayerId == Guid.Empty) break;

            layer = doc.Layers.FindId(layer.ParentLayerId);
        }

        // push nodes in reverse order (parent to child)
        for (int i = stack.Count - 1; i >= 0; i--)
        {
            // Sent from the top-most collected layer downwards, so each parent is set before its
            // child; for A > B > C with only A mirrored, the stack holds C and B and B is sent
            // first.
            DocManager.SetNode(stack[i].Item1, stack[i].Item2);
        }

        return id;
    }

    private void UpdateObjectColor(RhinoObject rhinoObject, Color color)
    {
        if (rhinoObject.IsXRCompatible()
            && DocManager.Document.Nodes.TryGetValue(rhinoObject.XRId(), out INode existingNode))
        {
            // do a partial diff
            INode partial = Activator.CreateInstance(existingNode.GetType()) as INode;
            // Uses the same color conversion as node creation, on a fresh node of the existing
            // type that carries only Color.
            partial.Color = color.GetBlackAsWhite().ToCallaro();
            DocManager.SetNode(rhinoObject.XRId(), partial);
        }
    }

    private static RenderMaterial FindRenderMaterialById(RhinoDoc doc, Guid id)
    {
        // Linear scan of the render materials; returns null when no material has the given id.
        foreach (var mat in doc.RenderMaterials)
        {
            if (mat.Id == id)
            {
                return mat;
            }
        }

        return null;
    }

    public void SetSun(RhinoDoc doc)
    {
        // The single key "sun" collapses every sun update into one throttled stream. The closure
        // reads the sun from doc when it runs, not when it is queued.
        sunThrottler.Throttle("sun", () =>
        {
            if (doc.Lights.Sun?.Enabled ?? false)
            {
                // A rotation taking the Y axis onto the sun vector about the origin has no
                // translation, so a scale of 1.0 leaves it unchanged in any unit system.
                DocManager.SetNode(SUN_ID, new GeometryNode
                {
                    Transform = Rhino.Geometry.Transform.Rotation(Vector3d.YAxis, doc.Lights.Sun.Vector, Point3d.Origin) // rotate sun vector onto geometry
                        .ExtractTransform(1.0), // sun doesn't scale to new Callaro units
                });
                DocManager.SetGeometry(SUN_ID, new Callaro.Schema.Light
                {
                    CastShadows = true,
                    Color = Color.White.ToCallaro(), // sun is always white
                    Intensity = (float) doc.Lights.Sun.Intensity,
                });
            }
            else
            {
                // When the sun is absent or disabled, both the node and the light are removed
                // under the fixed SUN_ID key.
                DocManager.SetNode(SUN_ID, null);
                DocManager.SetGeometry(SUN_ID, null);
            }
        });
    }
    #endregion

    #region DocumentManager handlers
    private void OnNodeSet(object sender, NodeEventArgs e)
    {
        // Changes coming from the manager are applied on the UI thread, because they edit the
        // Rhino document.
        RhinoApp.InvokeOnUiThread(() =>
        {
            if (!ObjectIdShortener.TryParseXRId(e.ObjectId, out var id))
            {
                log.LogError("Unable to parse node Id as Guid");
                return;
            }

            // A null object means a deletion; it is logged and not applied to Rhino.
            if (e.Object == null)
            {
                log.LogError("Deleting nodes remotely is not supported.");
                return;
            }

            switch (e.Change)
            {
                case LayerNode node:
                    {
                        var layer = activeDoc.Layers.FindId(id);
                        if (layer == null)
                        {
                            log.LogError($"Unable to find layer for node {id}");
                            return;
                        }

                        // Sets both the current and the persistent state, so the change also holds
                        // where Rhino uses the persistent values.
                        if (node.Visible != null)
                        {
                            layer.IsVisible = node.Visible.Value;
                            layer.SetPersistentVisibility(node.Visible.Value);
                        }
                        if (node.Locked != null)
                        {
                            layer.IsLocked = node.Locked.Value;
                            layer.SetPersistentLocking(node.Locked.Value);
                        }
                    }
                    break;

                case GeometryNode node:
                    {
                        var newObject = activeDoc.Objects.FindId(id);
                        if (newObject == null)
                        {
                            log.LogError($"Unable to find rhino object for node {id}");
                            return;
                        }

                        // The pause unsubscribes every handler until the block ends, so the lock,
                        // show, hide and transform edits below are not mirrored back as new node
                        // changes.
                        using (var dep = new DocumentWatcherEventPause(this))
                        {
                            // doc.Objects.Lock/Hide cause the node to re-upload, so event handling is paused
                            // while the properties are set

                            if (node.Locked != null)
                            {
                                // A null Locked or Visible leaves that state alone; only values
                                // present in the change are applied.
                                if (!node.Locked.Value)
                                    activeDoc.Objects.Unlock(newObject, true);
                                else
                                    activeDoc.Objects.Lock(newObject, true);
                            }

                            if (node.Visible != null)
                            {
                                if (node.Visible.Value)
                                    activeDoc.Objects.Show(newObject, true);
                                else
                                {
                                    // Hiding unlocks the object first, so a hidden object always
                                    // ends up unlocked.
                                    activeDoc.Objects.Unlock(newObject, true);
                                    activeDoc.Objects.Hide(newObject, true);
                                }
                            }

                            if (node.Transform != null)
                            {
                                // The recorded XR transform is in model units and is the state the
                                // incoming absolute transform is compared with.
                                var existingTransform = newObject.GetXRTransform();
                                // The transform applied is read from e.Object, not from the
                                // change, and its position is scaled into model units.
                                var change = ((e.Object as GeometryNode).Transform)
                                    .ParseTransform()
                                    .ScalePosition(scaleToRhino);
                                existingTransform.TryGetInverse(out var existingTransformInverse);
                                // Applying the new transform after undoing the recorded one gives
                                // the delta: recorded (10, 0, 0) and incoming (15, 0, 0) give a
                                // move of (5, 0, 0).
                                Transform delta = (change * existingTransformInverse).ToTRS();
                                // Wraps the geometry change in one undo record, so a remote move
                                // is undone in a single step.
                                var parentSerial = newObject.Document.BeginUndoRecord($"Apply remote transform");
                                newObject.Geometry.Transform(delta);
                                newObject.CommitChanges();
                                // Records the new absolute transform as the baseline for the next
                                // delta.
                                newObject.SetXRTransform(change);
                                newObject.Document.EndUndoRecord(parentSerial);
                                newObject.Document.Views.Redraw();
                            }
                        }
                    }
                    break;
            }

            activeDoc.Views.Redraw();
        });
    }

    private void OnPropertiesSet(object sender, DocumentPropertyEventArgs e)
    {
        if (e.Change is DocumentProperties props)
        {
            // Only ActiveLayerId is applied, and only when it parses to a Guid that matches an
            // existing layer.
            if (!string.IsNullOrEmpty(props.ActiveLayerId) && ObjectIdShortener.TryParseXRId(props.ActiveLayerId, out var id))
            {
                var layer = activeDoc.Layers.FindId(id);
                if (layer != null)
                {
                    // The pause keeps the resulting layer table event from sending ActiveLayerId
                    // back out.
                    using (var dep = new DocumentWatcherEventPause(this))
                    {
                        // setting the current layer raises document events, so event handling is paused
                        activeDoc.Layers.SetCurrentLayerIndex(layer.Index, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ignore event handling for the lifetime of the object.
    /// </summary>
    public struct DocumentWatcherEventPause : IDisposable
    {
        private readonly DocumentWatcher context;

        /// <summary>
        /// Unsubscribes immediately, so handling stops as soon as the pause is created, for example
        /// in a using statement.
        /// </summary>
        public DocumentWatcherEventPause(DocumentWatcher dm)
        {
            context = dm;
            context.Unsubscribe();
        }

        /// <summary>
        /// Restores all handlers when the pause is disposed.
        /// </summary>
        public void Dispose() => context.Subscribe();
    }
    #endregion
}
