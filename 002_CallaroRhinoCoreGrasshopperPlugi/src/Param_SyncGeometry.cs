/*
 * A Grasshopper parameter for SyncGeometryGoo items that keeps each item synchronized with the XR
 * document manager, draws and bakes them, and reuses synchronized resources from one solution to
 * the next. ClearData queues the items this parameter owns as recyclables. OnVolatileDataCollected
 * then hands each incoming item one recyclable, whose geometry id and node id it may take over.
 * Recyclables still queued when the solution ends are fully desynchronized. The owning component's
 * preview visibility is mirrored into Hidden, which passes each change on to the items of output
 * and floating parameters.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class Param_SyncGeometry : GH_Param<SyncGeometryGoo>, Grasshopper.Kernel.IGH_PreviewObject, Grasshopper.Kernel.IGH_BakeAwareObject
    {
        private static readonly ILogger Log = Callaro.LogFactory.CreateLogger(nameof(Param_SyncGeometry));

        public Param_SyncGeometry() : base(new Grasshopper.Kernel.GH_InstanceDescription("Synchronized Geometry", "G", "Geometry synchronized with Callaro", "Callaro", "Types"))
        {
        }

        public override Guid ComponentGuid => new Guid("D2E4FF7A-C0FB-4A17-B439-09F6C0403C69");

        public override Grasshopper.Kernel.GH_Exposure Exposure => Grasshopper.Kernel.GH_Exposure.primary;

        protected override Bitmap Icon => Resources.Geometry_parameter;

        /// <summary>
        /// Input parameters never report preview capability; output and floating parameters do once
        /// they hold data.
        /// </summary>
        public bool IsPreviewCapable => !m_data.IsEmpty && Kind != GH_ParamKind.input;

        public BoundingBox ClippingBox => Preview_ComputeClippingBox();

        public bool IsBakeCapable => !m_data.IsEmpty;

        /// <summary>
        /// The as-cast yields null if VolatileData is not a structure of SyncGeometryGoo.
        /// </summary>
        private Grasshopper.Kernel.Data.GH_Structure<SyncGeometryGoo> Data => (VolatileData as Grasshopper.Kernel.Data.GH_Structure<SyncGeometryGoo>);

        /// <summary>
        /// Flattens every branch, skipping null entries, and keeps only valid items, so ClearData
        /// and Hidden never touch invalid goo.
        /// </summary>
        private IEnumerable<SyncGeometryGoo> AllData => Data.AllData(true).Select(x => x as SyncGeometryGoo).Where(x => x.IsValid);

        protected override SyncGeometryGoo InstantiateT()
        {
            return new SyncGeometryGoo();
        }

        public void DrawViewportWires(Grasshopper.Kernel.IGH_PreviewArgs args)
        {
            Preview_DrawWires(args);
        }

        public void DrawViewportMeshes(Grasshopper.Kernel.IGH_PreviewArgs args)
        {
            Preview_DrawMeshes(args);
        }

        public void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids)
        {
            BakeGeometry(doc, null, obj_ids);
        }

        /// <summary>
        /// Bakes the raw data with the given attributes (null from the shorter overload) and
        /// appends the new Rhino object ids to obj_ids.
        /// </summary>
        public void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            var util = new Grasshopper.Kernel.GH_BakeUtility(OnPingDocument());
            util.BakeObjects(m_data, att, doc);
            obj_ids.AddRange(util.BakedIds);
        }

        private bool m_hidden = false;
        /// <summary>
        /// Items owned by this parameter from the previous solution, waiting to be reused by
        /// OnVolatileDataCollected or desynchronized by EmptyRecycler.
        /// </summary>
        private Queue<SyncGeometryGoo> recyclables = new Queue<SyncGeometryGoo>();
        /// <summary>
        /// Set once by AssociateWithComponent, and also used in ClearData to find the document when
        /// the parameter itself cannot.
        /// </summary>
        private Grasshopper.Kernel.IGH_DocumentObject ownerObject;

        /// <summary>
        /// The setter acts only on a real change; input parameters store the flag but do not notify
        /// their items, which belong upstream.
        /// </summary>
        public bool Hidden
        {
            get => m_hidden;
            set
            {
                if (m_hidden != value)
                {
                    m_hidden = value;

                    if (Kind != GH_ParamKind.input)
                    {
                        foreach (var goo in AllData) goo.OnOwnerVisibilityChanged(XRDocument);
                    }
                }
            }
        }

        private DocumentManager XRDocument => XRDocumentManager.GetDocument(OnPingDocument());

        public override void CreateAttributes()
        {
            base.CreateAttributes();

            // Only outputs of a previewable component follow its visibility; the immediate call
            // copies the current Hidden state without waiting for the first change.
            if (Kind == GH_ParamKind.output &&
                Attributes.Parent.DocObject is Grasshopper.Kernel.IGH_PreviewObject)
            {
                Attributes.Parent.DocObject.AttributesChanged += OnOwnerAttributesChanged;
                OnOwnerAttributesChanged(Attributes.Parent.DocObject, null);
            }
        }

        private void OnOwnerAttributesChanged(Grasshopper.Kernel.IGH_DocumentObject sender, Grasshopper.Kernel.GH_AttributesChangedEventArgs e)
        {
            Hidden = (sender as Grasshopper.Kernel.IGH_PreviewObject).Hidden;
        }

        public override void MovedBetweenDocuments(Grasshopper.Kernel.GH_Document oldDocument, Grasshopper.Kernel.GH_Document newDocument)
        {
            // A move is handled as a removal from the old document followed by an addition to the
            // new one.
            RemovedFromDocument(oldDocument);
            AddedToDocument(newDocument);
        }

        public void AssociateWithComponent()
        {
            // Runs its body once; a floating parameter has no parent, so ownerObject stays null
            // and the lookup is tried again on the next call.
            if (ownerObject != null) return;

            ownerObject = Attributes.Parent?.DocObject;

            var owner = ownerObject;
            if (owner is not Grasshopper.Kernel.IGH_PreviewObject previewObj) return;

            Hidden = previewObj.Hidden;
            // Every ObjectChanged of the owner copies its Hidden flag again; the setter ignores
            // values that did not change.
            ownerObject.ObjectChanged += (_, __) => Hidden = previewObj.Hidden;
        }

        public override void ClearData()
        {
            AssociateWithComponent();

            // Queueing must happen before base.ClearData empties the data, or the items would be
            // lost. Only items this parameter owns are queued: an input's items from an upstream
            // parameter stay that parameter's to recycle.
            foreach (var goo in AllData.Where(x => x.Source == this)) recyclables.Enqueue(goo);

            // With a document, emptying waits for SolutionEnd, so the collection that follows in
            // this solution can reuse the queued items; with no reachable document they are
            // desynchronized at once.
            if ((OnPingDocument() ?? ownerObject?.OnPingDocument()) is Grasshopper.Kernel.GH_Document document)
            {
                document.SolutionEnd += OnSolutionEnd;
            }
            else
            {
                EmptyRecycler();
            }

            base.ClearData();
        }

        private void OnSolutionEnd(object sender, Grasshopper.Kernel.GH_SolutionEventArgs e)
        {
            // Unsubscribes first, so each subscription made in ClearData empties the recycler
            // once.
            e.Document.SolutionEnd -= OnSolutionEnd;
            EmptyRecycler();
        }

        private void EmptyRecycler()
        {
            // When component is being deleted, ghost meshes are lost and we can't reuse them
            while (recyclables.Count > 0)
            {
                var goo = recyclables.Dequeue();
                goo.DesynchronizeGeometry();
                goo.DesynchronizeNode();
            }
        }

        /// <summary>
        /// Walks each branch by index so that replaced items can be written back into the branch.
        /// </summary>
        protected override void OnVolatileDataCollected()
        {
            var manager = XRDocument;

            foreach (var path in Data.Paths)
            {
                var branch = Data.get_DataList(path);
                for (int i = 0; i < branch.Count; i++)
                {
                    var goo = branch[i];
                    if (goo is null || !goo.IsValid) continue;

                    // Unowned items are claimed. Outputs replace an item owned elsewhere with a
                    // copy, while inputs keep the upstream instance as it is.
                    if (goo.Source is null) goo.Source = this;
                    else if (goo.Source != this && Kind != GH_ParamKind.input)
                    {
                        // New instance per component send it comes from
                        goo = branch[i] = new SyncGeometryGoo().CreateFromNode(goo);
                        goo.Source = this;
                    }

                    string outputId = null;
                    string ghostId = null;
                    // One recyclable per item, in queue order. Items past the end of the queue
                    // keep null ids and synchronize fresh; unused recyclables remain queued until
                    // SolutionEnd.
                    var recyclable = recyclables.Count == 0 ? null : recyclables.Dequeue();
                    if (recyclable != null)
                    {
                        // Geometry ids are reused only when both the old and the new item are
                        // geometry sources; in every other case the old geometry is dropped, while
                        // the node id is always reused.
                        if (recyclable.IsGeometrySource && !goo.IsGeometrySource)
                        {
                            recyclable.DesynchronizeGeometry();
                        }
                        else if (goo.IsGeometrySource && recyclable.IsGeometrySource)
                        {
                            ghostId = recyclable.RecycleGeometry();
                        }
                        else
                        {
                            recyclable.DesynchronizeGeometry();
                        }

                        outputId = recyclable.RecycleNode();
                    }

                    goo.SynchronizeGeometry(manager, ghostId);

                    // Geometry is synchronized for every item, but only output and floating
                    // parameters synchronize a node.
                    if (Kind != GH_ParamKind.input) goo.SynchronizeNode(manager, outputId);
                }
            }
        }
    }
}
