/*
 * Wraps a Rhino GeometryBase so it can be sent to a Callaro DocumentManager as two separate
 * records: a geometry record and a node record. The node record holds the transform, color,
 * material, visibility, interactions and parent link, and points at a geometry record by id.
 * CreateFromGeometry makes an instance that owns and uploads its geometry. CreateFromNode makes a
 * further node that reuses another instance's geometry id. The Synchronize methods send each
 * record once, guarded by flags. The Desynchronize methods send null to remove a record, and the
 * Recycle methods clear a flag and hand back the id for reuse. For Grasshopper previews, the
 * geometry is drawn with the transforms of the instance and all of its parents applied, and the
 * results are cached until SetTransform or SetParent clears them.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class SyncGeometryGoo : GH_GeometricGoo<GeometryBase>, IGH_PreviewData, IGH_BakeAwareData
    {
        /// <summary>
        /// Id of the node record. It is passed to DocumentManager.SetNode and is also used as
        /// ParentId by child instances.
        /// </summary>
        private string m_nodeId;

        /// <summary>
        /// Id of the geometry record. Several node instances can share it through CreateFromNode.
        /// </summary>
        private string m_geometryId;

        private string m_materialId;

        /// <summary>
        /// Parent in the node hierarchy. Its transforms are composed into the preview, and its
        /// NodeId is sent as ParentId.
        /// </summary>
        private SyncGeometryGoo m_parent;

        private DisplayMode m_displayMode;

        private InteractionType m_interactions;

        private IGH_Param m_source;

        /// <summary>
        /// Local transform of this node relative to its parent.
        /// </summary>
        private Transform m_xfm = Rhino.Geometry.Transform.Identity;

        private Color m_color = Color.White;

        private bool m_visible = true;

        /// <summary>
        /// Set when the node record has been sent and cleared when it is removed or recycled, so
        /// the same node is not sent twice.
        /// </summary>
        private bool m_nodeSynchronized;

        /// <summary>
        /// The geometry counterpart of the node flag. It is only ever set on instances where
        /// IsGeometrySource is true.
        /// </summary>
        private bool m_geometrySynchronized;

        private DisplayMaterial m_displayMaterial = SyncGeometryGoo.defaultMaterial;

        /// <summary>
        /// The document given to the last Synchronize call. The Desynchronize methods use it to
        /// send their removals.
        /// </summary>
        private DocumentManager m_xrDocument;

        /// <summary>
        /// Cached curves for wire previews. ClearPreviews resets this cache along with the mesh and
        /// preview geometry caches.
        /// </summary>
        private Curve[] preview_wires;

        private Mesh preview_mesh;

        /// <summary>
        /// Cached copy of the value with the compound transform applied. It is built lazily by
        /// PreviewGeometry.
        /// </summary>
        private GeometryBase m_previewGeometry;
        public override bool IsValid
        {
            get
            {
                bool result;
                // Valid only when the geometry exists, passes Rhino validation and is a type that
                // Conversion accepts. Invalid values make every Synchronize and Desynchronize
                // method return without doing anything.
                if (((GH_Goo<GeometryBase>)this).m_value?.IsValid ?? false)
                {
                    result = Conversion.IsXRCompatible(((GH_Goo<GeometryBase>)this).m_value);
                }
                else
                {
                    result = false;
                }

                return result;
            }
        }

        public override string IsValidWhyNot
        {
            get
            {
                if (((GH_Goo<GeometryBase>)this).m_value == null)
                {
                    return "Geometry is null";
                }

                // Reports the checks in the same order as IsValid, so the first failing reason is
                // the one returned. An empty string means the value is valid.
                if (!((CommonObject)((GH_Goo<GeometryBase>)this).m_value).IsValidWithLog(out var log))
                {
                    return "Geometry is not valid: " + log;
                }

                if (!Conversion.IsXRCompatible(((GH_Goo<GeometryBase>)this).m_value))
                {
                    return "Incompatible geometry type";
                }

                return "";
            }
        }

        public override string TypeName => "Synchronized Geometry";

        public override string TypeDescription => "Geometry synchronized with Callaro";

        public override string ToString()
        {
            string text = ((GH_Goo<GeometryBase>)this).m_value?.GetType().Name.ToString() ?? "null";
            return "Synchronized " + text + " (" + m_nodeId + ")";
        }

        public DisplayMode DisplayMode => m_displayMode;

        public InteractionType Interactions => m_interactions;

        public string NodeId => m_nodeId;

        public override Guid ReferenceID { get; set; }

        public bool IsGeometrySource { get; private set; }

        public bool IsVisible => m_visible;

        public SyncGeometryGoo Parent => m_parent;

        /// <summary>
        /// The comparison is with the exact identity matrix, so a transform whose entries are
        /// nearly but not exactly identity still counts as transformed.
        /// </summary>
        public bool IsTransformed => m_xfm != Rhino.Geometry.Transform.Identity;

        public IGH_Param Source
        {
            get { return m_source; }
            set
            {
                m_source = value;
                // Visibility is taken from the source component's preview toggle at the moment the
                // source is assigned.
                if (m_source is IGH_PreviewObject iGH_PreviewObject)
                {
                    m_visible = !iGH_PreviewObject.Hidden;
                }
            }
        }

        private static readonly DisplayMaterial defaultMaterial = new DisplayMaterial(Color.White);
        private static readonly ILogger Log = LogFactory.CreateLogger<SyncGeometryGoo>();
        public SyncGeometryGoo()
        {
        }

        public SyncGeometryGoo CreateFromNode(SyncGeometryGoo other)
        {
            // The new node gets its own id but keeps the other instance's geometry id.
            // IsGeometrySource stays false, so SynchronizeGeometry on this instance never uploads
            // geometry; only the node record points at the shared geometry.
            m_nodeId = ObjectIdShortener.XRId();
            m_geometryId = other.m_geometryId;
            m_materialId = other.m_materialId;
            m_displayMaterial = other.m_displayMaterial;
            m_interactions = other.m_interactions;
            m_displayMode = other.m_displayMode;
            m_parent = other.m_parent;
            m_xfm = other.m_xfm;
            m_color = other.m_color;
            m_visible = other.m_visible;
            ((GH_Goo<GeometryBase>)this).m_value = other.DuplicateGeometryBase();
            return this;
        }

        private GeometryBase DuplicateGeometryBase()
        {
            // TextEntity is copied through the Grasshopper text-entity helper, while every other
            // type takes a shallow duplicate.
            if (((GH_Goo<GeometryBase>)this).m_value is TextEntity entity)
            {
                return GH_TextEntity.DuplicateEntity(entity);
            }
            return ((GH_Goo<GeometryBase>)this).m_value.DuplicateShallow();
        }

        public SyncGeometryGoo CreateFromGeometry(GeometryBase geometry, Guid referenceId = default(Guid))
        {
            ((GH_Goo<GeometryBase>)this).m_value = geometry;
            IsGeometrySource = true;
            // A new geometry source uses one id for both its geometry record and its node record.
            m_geometryId = ObjectIdShortener.XRId();
            m_nodeId = m_geometryId;
            ReferenceID = referenceId;
            return this;
        }

        public void SetMaterial(string id, DisplayMaterial material)
        {
            m_displayMaterial = material;
            m_materialId = id;
        }

        public void SetColor(Color color)
        {
            m_color = color;
        }

        public void SetInteractions(InteractionType interactions)
        {
            m_interactions = interactions;
        }

        public void SetDisplayMode(DisplayMode displayMode)
        {
            m_displayMode = displayMode;
        }

        public void SetTransform(Transform xform)
        {
            m_xfm = xform;
            // The cached previews include the transform, so they must be rebuilt after it changes.
            ClearPreviews();
        }

        public void SetParent(SyncGeometryGoo parent)
        {
            m_parent = parent;
            // Changing the parent changes the compound transform that the cached previews were
            // built with.
            ClearPreviews();
        }

        public void OnOwnerVisibilityChanged(DocumentManager owner)
        {
            // Continues only when the source's Hidden flag equals m_visible, which means the
            // stored visibility is out of date. For example, if m_visible is true and the source
            // is now hidden, the code sets m_visible to false and resends the node.
            if (Source == null
                || Source is not IGH_PreviewObject iGH_PreviewObject
                || iGH_PreviewObject.Hidden != m_visible)
            {
                return;
            }
            m_visible = !iGH_PreviewObject.Hidden;
            // The flag is cleared first because SynchronizeNode skips nodes that are already
            // marked as sent.
            m_nodeSynchronized = false;
            SynchronizeNode(owner);
        }

        ~SyncGeometryGoo()
        {
            // If the flags are still set, no Desynchronize or Recycle call ran before this object
            // became unreachable, so its records may still exist in the document.
            if (m_nodeSynchronized || m_geometrySynchronized)
            {
                Log.LogWarning("GC Cleaned up a SyncGeometryGoo that was no longer referenced.");
            }
        }

        public void SynchronizeGeometry(DocumentManager owner, string geometryId = null)
        {
            if (!((GH_Goo<GeometryBase>)this).IsValid)
            {
                return;
            }
            m_xrDocument = owner;
            // Once the geometry has been sent, its id is fixed. Supplying a different id only logs
            // a warning and the old id is kept. Before that, a supplied id replaces the generated
            // one, which lets an id returned by RecycleGeometry be reused.
            if (geometryId != null && m_geometrySynchronized && geometryId != m_geometryId)
            {
                Log.LogWarning("Can not change node Id for a geometry that is already synchronized.");
            }
            else if (geometryId != null)
            {
                m_geometryId = geometryId;
            }
            // Only the instance that created the geometry uploads it. Instances made by
            // CreateFromNode just reference it by id.
            if (!m_geometrySynchronized && IsGeometrySource)
            {
                m_geometrySynchronized = true;
                // The Rhino object found by ReferenceID is passed along only when texture
                // coordinates are enabled and the geometry is referenced; otherwise it is null.
                RhinoObject referencedGeometry = XRSettings.IncludeTextureCoordinates ?
                    (IsReferencedGeometry ? RhinoDoc.ActiveDoc.Objects.FindId(ReferenceID) : null) : null;
                Schema.IGeometry iGeometry = Conversion.ExtractGeometry(((GH_Goo<GeometryBase>)this).m_value, Conversion.TransformToCallaro(RhinoDoc.ActiveDoc), referencedGeometry);
                if (iGeometry != null)
                {
                    owner.SetGeometry(m_geometryId, iGeometry, broadcast: true);
                }
                else
                {
                    // When the geometry cannot be converted, null is still sent under the id, and
                    // the flag stays set.
                    owner.SetGeometry(m_geometryId, null, broadcast: true);
                }
            }
        }

        public void SynchronizeNode(DocumentManager owner, string nodeId = null)
        {
            if (!((GH_Goo<GeometryBase>)this).IsValid)
            {
                return;
            }
            m_xrDocument = owner;
            // Follows the same id rule as SynchronizeGeometry: an id can be replaced only before
            // the node has been sent.
            if (nodeId != null && m_nodeSynchronized && nodeId != m_nodeId)
            {
                Log.LogWarning("Can not change node Id for a node that is already synchronized.");
            }
            else if (nodeId != null)
            {
                m_nodeId = nodeId;
            }
            if (!m_nodeSynchronized)
            {
                m_nodeSynchronized = true;
                Transform xform = m_xfm;
                if (((GH_Goo<GeometryBase>)this).m_value is TextDot textDot)
                {
                    // Text dots and text entities get an extra placement transform on the right
                    // side of the product, so it is applied before m_xfm. A dot at (3,4,0) is
                    // translated by (3,4,0), and a text entity is mapped from WorldXY onto its own
                    // plane.
                    xform = xform * Rhino.Geometry.Transform.Translation((Vector3d)textDot.Point);
                }
                else if (((GH_Goo<GeometryBase>)this).m_value is TextEntity textEntity)
                {
                    xform = xform * Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, textEntity.Plane);
                }
                Schema.INode iNode = new Schema.GeometryNode
                {
                    Color = m_color.ToCallaro(),
                    MaterialId = m_materialId,
                    Transform = Conversion.ExtractTransform(xform, Conversion.ScaleToCallaro),
                    GeometryId = m_geometryId,
                    Interactions = (Schema.InteractionType)m_interactions,
                    DisplayMode = (Schema.DisplayMode)m_displayMode,
                    Visible = m_visible,
                    ParentId = m_parent?.NodeId ?? ""
                };
                owner.SetNode(m_nodeId, iNode, broadcast: true);
            }
        }

        internal void DesynchronizeNode()
        {
            if (!((GH_Goo<GeometryBase>)this).IsValid)
            {
                return;
            }
            if (m_nodeSynchronized)
            {
                m_nodeSynchronized = false;
                // Sending a null node removes it under the same id. m_xrDocument is always set
                // here, because the flag is only ever set inside SynchronizeNode.
                m_xrDocument.SetNode(m_nodeId, null, broadcast: true);
            }
        }

        internal void DesynchronizeGeometry()
        {
            if (!((GH_Goo<GeometryBase>)this).IsValid)
            {
                return;
            }
            if (m_geometrySynchronized)
            {
                m_geometrySynchronized = false;
                // Sends a null geometry to remove it. Only a geometry source can reach this line,
                // because only a source sets the flag.
                m_xrDocument.SetGeometry(m_geometryId, null, broadcast: true);
            }
        }

        /// <summary>
        /// Marks the node as not sent, without removing it, and returns its id. Passing that id to
        /// SynchronizeNode on another instance overwrites the same record.
        /// </summary>
        internal string RecycleNode()
        {
            m_nodeSynchronized = false;
            return m_nodeId;
        }

        /// <summary>
        /// Works the same way as RecycleNode, but for the geometry id and flag.
        /// </summary>
        internal string RecycleGeometry()
        {
            m_geometrySynchronized = false;
            return m_geometryId;
        }

        private Transform GetCompoundTransform()
        {
            Transform transform = m_xfm;
            // Each parent's transform is multiplied on the left, so the own transform is applied
            // first, then the parent's, then the grandparent's. For example, a child translated by
            // (1,0,0) under a parent translated by (0,2,0) ends up translated by (1,2,0). The walk
            // stops at the first null parent.
            for (SyncGeometryGoo syncGeometryGoo = m_parent; syncGeometryGoo != null; syncGeometryGoo = syncGeometryGoo.m_parent)
            {
                transform = syncGeometryGoo.m_xfm * transform;
            }
            return transform;
        }

        private DisplayMaterial PreviewMaterial => m_displayMaterial;

        public GeometryBase PreviewGeometry
        {
            get
            {
                if (m_previewGeometry == null)
                {
                    Transform compoundTransform = GetCompoundTransform();
                    // With no transform to apply, a shallow duplicate is enough. Otherwise a full
                    // duplicate is transformed, so m_value itself is never changed.
                    if (compoundTransform == Rhino.Geometry.Transform.Identity)
                    {
                        m_previewGeometry = ((GH_Goo<GeometryBase>)this).m_value?.DuplicateShallow();
                    }
                    else if (((GH_Goo<GeometryBase>)this).m_value != null)
                    {
                        m_previewGeometry = ((GH_Goo<GeometryBase>)this).m_value.Duplicate();
                        m_previewGeometry.Transform(compoundTransform);
                    }
                }
                // Falls back to the raw value when no cached copy could be made. That is only the
                // case when m_value is null, so the result is null.
                return m_previewGeometry ?? ((GH_Goo<GeometryBase>)this).m_value;
            }
        }

        private void ClearPreviews()
        {
            m_previewGeometry = null;
            preview_mesh = null;
            preview_wires = null;
        }

        public override IGH_GeometricGoo DuplicateGeometry()
        {
            if (PreviewGeometry != null)
            {
                // Returns a plain Grasshopper geometry wrapper around the transformed preview
                // geometry, not a SyncGeometryGoo, so the sync state and ids are not carried over.
                return GH_Convert.ToGeometricGoo(PreviewGeometry.Duplicate());
            }
            return null;
        }

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            // The transform is applied to that plain duplicate, which leaves this instance
            // unchanged.
            return DuplicateGeometry()?.Transform(xform);
        }

        public BoundingBox ClippingBox => Boundingbox;

        public override BoundingBox Boundingbox
        {
            get
            {
                // With no geometry, an empty default bounding box is returned.
                return PreviewGeometry?.GetBoundingBox(false) ?? default(BoundingBox);
            }
        }

        public override BoundingBox GetBoundingBox(Transform xform)
        {
            return PreviewGeometry.GetBoundingBox(xform);
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            return null;
        }

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            // The wire list is built once per preview state. Brep is matched before Surface, and
            // any type not listed here, such as a mesh, gets an empty array.
            if (preview_wires == null)
            {
                List<Curve> list = new List<Curve>();
                switch (PreviewGeometry)
                {
                    case Curve curve:
                        list.Add(curve);
                        break;
                    case Brep brep:
                        list.AddRange(brep.Edges);
                        break;
                    case Surface surface:
                        list.AddRange(surface.ToBrep().DuplicateEdgeCurves());
                        break;
                    case SubD subD:
                        {
                            foreach (SubDEdge edge in subD.Edges)
                            {
                                // SubD edges that cannot be converted to curves are skipped.
                                Curve curve2 = edge.ToNurbsCurve(true);
                                if (curve2 != null)
                                {
                                    list.Add(curve2);
                                }
                            }
                            break;
                        }
                }
                preview_wires = list.ToArray();
            }
            // Selected sources are drawn in Grasshopper's selection color, and everything else in
            // the node color.
            Color color = ((Source as IGH_DocumentObject)?.Attributes?.Selected).GetValueOrDefault() ? args.Color : m_color;

            // Mesh edges come from the mesh itself rather than from the wire cache, and are drawn
            // only when the global mesh-edge preview setting is on.
            if (PreviewGeometry is Mesh mesh && CentralSettings.PreviewMeshEdges)
            {
                args.Pipeline.DrawMeshWires(mesh, color);
            }
            if (preview_wires != null)
            {
                Curve[] array = preview_wires;
                foreach (Curve curve3 in array)
                {
                    if (curve3 != null)
                    {
                        args.Pipeline.DrawCurve(curve3, color, args.Thickness);
                    }
                }
            }
            if (PreviewGeometry is PointCloud pointCloud)
            {
                // A cloud that has its own colors is drawn in those colors; otherwise the whole
                // cloud is drawn in the single preview color.
                if (pointCloud.ContainsColors)
                {
                    args.Pipeline.DrawPointCloud(pointCloud, args.Thickness);
                }
                else
                {
                    args.Pipeline.DrawPointCloud(pointCloud, args.Thickness, color);
                }
            }
            if (PreviewGeometry is TextDot textDot)
            {
                args.Pipeline.DrawDot(textDot, color, GH_TextDot.GetTextRenderColor(color), color);
            }
            if (PreviewGeometry is TextEntity textEntity)
            {
                args.Pipeline.DrawText(textEntity, color);
            }
        }

        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            // Non-shading pipelines, such as wireframe views, skip shaded drawing completely.
            if (args.Pipeline.SupportsShading)
            {
                // The mesh is built once per preview state. If the Grasshopper arguments supply no
                // meshing parameters, the defaults are used.
                if (preview_mesh == null)
                {
                    switch (PreviewGeometry)
                    {
                        case Mesh mesh:
                            preview_mesh = mesh;
                            break;
                        case Surface surface:
                            preview_mesh = Mesh.CreateFromSurface(surface, args.MeshingParameters ?? MeshingParameters.Default);
                            break;
                        case Brep brep:
                            {
                                // A failed meshing returns null, which is treated as zero meshes
                                // and ends in an empty appended mesh. A single mesh is used
                                // directly; several meshes are merged into one.
                                Mesh[] array = Mesh.CreateFromBrep(brep, args.MeshingParameters ?? MeshingParameters.Default) ?? new Mesh[0];
                                if (array.Length == 1)
                                {
                                    preview_mesh = array[0];
                                    break;
                                }
                                preview_mesh = new Mesh();
                                Mesh[] array2 = array;
                                foreach (Mesh mesh2 in array2)
                                {
                                    preview_mesh.Append(mesh2);
                                }
                                break;
                            }
                        case SubD subD:
                            // Uses the SubD's limit-surface mesh at density 2.
                            preview_mesh = Mesh.CreateFromSubD(subD, 2);
                            break;
                    }
                }
                if (preview_mesh != null)
                {
                    args.Pipeline.DrawMeshShaded(preview_mesh, PreviewMaterial);
                }
            }
        }

        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            // Bakes the preview geometry, so parent and own transforms are already applied. The
            // method returns true whatever Guid the add produced.
            obj_guid = doc.Objects.Add(PreviewGeometry, att);
            return true;
        }

        public override bool CastTo<Q>(ref Q target)
        {
            target = default(Q);
            if (typeof(IGH_GeometricGoo).IsAssignableFrom(typeof(Q)))
            {
                // Geometric goo targets are created fresh and filled from the transformed preview
                // geometry.
                target = (Q)Activator.CreateInstance(typeof(Q));
                if (target is IGH_GeometricGoo { } iGH_GeometricGoo && ((IGH_Goo)iGH_GeometricGoo).CastFrom(PreviewGeometry))
                {
                    return true;
                }
            }
            // Reached when the target is not a geometric goo or its CastFrom failed. Either way,
            // the outcome depends on the local transform only.
            return UserUtils.CastTransform<Q>(m_xfm, out target);
        }

        public override bool CastFrom(object source)
        {
            // Only geometry that Conversion accepts is taken. It becomes a new geometry source and
            // keeps the incoming reference id.
            if (source is IGH_GeometricGoo gooer && (CastToGeometryBase(gooer, out var geom)) && Conversion.IsXRCompatible(geom))
            {
                CreateFromGeometry(geom, gooer.ReferenceID);
                return true;
            }
            return base.CastFrom(source);
        }
        public static bool CastToGeometryBase(IGH_GeometricGoo goo, out GeometryBase geom)
        {

            try
            {
                // Grasshopper's general conversion is tried first. Point clouds, text entities and
                // text dots are then unwrapped directly. Any exception is treated as a failed
                // cast.
                if (GH_Convert.ToGeometryBase(goo) is GeometryBase geometry)
                {
                    geom = geometry;
                    return true;
                }
                if (goo is GH_PointCloud gh_PointCloud)
                {
                    geom = gh_PointCloud.Value;
                    return true;
                }
                if (goo is GH_TextEntity gH_TextEntity)
                {
                    geom = gH_TextEntity.Value;
                    return true;
                }
                if (goo is GH_TextDot gH_TextDot)
                {
                    geom = gH_TextDot.Value;
                    return true;
                }
                geom = null;
                return false;
            }
            catch
            {
                geom = null;
                return false;
            }
        }
    }
}
