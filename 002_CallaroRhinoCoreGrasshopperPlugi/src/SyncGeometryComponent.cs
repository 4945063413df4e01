/*
 * Wraps input geometry into a synchronized node and applies the optional material, interactions,
 * display mode, transform and parent before output. After each solve, the output goos are indexed
 * by node id in currentObjectMap. While it is attached to a document, the component listens for
 * NodeSet events from that document's manager. When a transform change arrives for an indexed
 * node, it converts the transform to Rhino model units on the editor thread. It then schedules a
 * solution that writes the transform into the cached goo and expires only downstream objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Callaro.Schema;
using Color = System.Drawing.Color;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;
using Callaro.RhinoCore.GrasshopperPlugin;
using Microsoft.Extensions.Logging;
using System.Windows.Forms;
using System.Security.Cryptography;
using Rhino.Display;
using Rhino.Runtime;
using Rhino.UI;
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class SyncGeometryComponent : GH_Component, IGH_PreviewObject, IGH_BakeAwareObject
    {
        /// <summary>
        /// These indices stay -1 until RegisterInputParams assigns them, and
        /// SetDefaultInteractionType indexes Params.Input with one of them.
        /// </summary>
        public int InputParamIndexGeometry { get; private set; } = -1;
        public int InputParamIndexMaterial { get; private set; } = -1;
        public int InputParamIndexInteraction { get; private set; } = -1;
        public int InputParamIndexDisplayMode { get; private set; } = -1;
        public int InputParamIndexTransform { get; private set; } = -1;
        public int InputParamIndexParent { get; private set; } = -1;

        public int OutputParamIndexGeometry { get; private set; } = -1;

        /// <summary>
        /// Maps each node id to the output goo from the last solve. AfterSolveInstance rebuilds it
        /// and OnNodeSet reads it.
        /// </summary>
        private Dictionary<string, SyncGeometryGoo> currentObjectMap = new Dictionary<string, SyncGeometryGoo>();

        /// <summary>
        /// Holds the manager whose NodeSet event this component is subscribed to, or null after
        /// removal.
        /// </summary>
        private DocumentManager m_documentManager;

        public SyncGeometryComponent()
            : base("Sync Geometry", "Sync", "Synchronizes geometry with Callaro", "Callaro", "Sync")
        {
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Resources.Sync_Geometry;
            }
        }

        public override Guid ComponentGuid => new Guid("3D8DC2F6-A9BF-4C85-95C0-342DC6ECF428");

        /// <summary>
        /// Applies the default only when the interaction input has no wires and no persistent
        /// value, so a value the user already set is kept.
        /// </summary>
        public void SetDefaultInteractionType(InteractionType type)
        {
            if (Params.Input[InputParamIndexInteraction] is Param_InteractionType interactionParam)
            {
                if (interactionParam.SourceCount == 0 && !interactionParam.HasPersistentValue)
                {
                    interactionParam.SetPersistentValue(type, true);
                }
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            InputParamIndexGeometry = pManager.AddParameter(new Param_SyncGeometry(), "Geometry", "G", "Geometry or Synchronized Geometry", GH_ParamAccess.item);
            InputParamIndexMaterial = pManager.AddParameter(new Param_SyncMaterial(), "Material", "M", "The material or swatch", GH_ParamAccess.item);
            InputParamIndexInteraction = pManager.AddParameter(new Param_InteractionType(), "Interactions", "I", "The interactions the object should have", GH_ParamAccess.item);
            InputParamIndexDisplayMode = pManager.AddParameter(new Param_DisplayMode(), "Display Mode", "D", "The display mode for the object", GH_ParamAccess.item);
            InputParamIndexTransform = pManager.AddParameter(new Param_DynamicTransform(), "Transform", "T", "An absolute transformation, plane, point, or vector.", GH_ParamAccess.item);
            InputParamIndexParent = pManager.AddParameter(new Param_SyncGeometry(), "Parent", "P", "A parent object for this synchronized geometry. Manipulations affecting the parent will affect this object.", GH_ParamAccess.item);

            // The loop starts at 1, so only Geometry (index 0) stays required and every later
            // input is optional.
            for (int i = 1; i < pManager.ParamCount; ++i)
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            OutputParamIndexGeometry = pManager.AddParameter(new Param_SyncGeometry(), "Synchronized Geometry", "G", "The synchronized geometry", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            SyncGeometryGoo obj = null;
            // Missing, null or invalid geometry ends the solve with an error and no output.
            if (!DA.GetData(InputParamIndexGeometry, ref obj) || obj == null || !obj.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid geometry.");
                return;
            }

            // Attempt to clone the input object

            obj = new SyncGeometryGoo().CreateFromNode(obj);

            // If a material has been declared, then use it.

            SyncMaterialGoo material = null;
            // A valid material copies its id and definition onto the clone.
            if (DA.GetData(InputParamIndexMaterial, ref material) && material != null && material.IsValid)
            {
                obj.SetMaterial(material.MaterialId, material.Material);
            }

            // Pick up interaction types

            InteractionTypeGoo interactionGoo = null;
            if (DA.GetData(InputParamIndexInteraction, ref interactionGoo) && interactionGoo != null && interactionGoo.IsValid) 
            {
                obj.SetInteractions(interactionGoo.Value);
            }

            DisplayModeGoo displayMode = null;
            if (DA.GetData(InputParamIndexDisplayMode, ref displayMode) && displayMode != null && displayMode.IsValid)
            {
                obj.SetDisplayMode(displayMode.Value);
            }

            // Curves, text and point clouds always take the material's color, or white without a material.
            if (obj.Value is Rhino.Geometry.Curve || obj.Value is TextEntity || obj.Value is TextDot || obj.Value is PointCloud)
            {
                // The colour is the material's diffuse when a material was read, otherwise white.
                obj.SetColor(material?.Material.Diffuse ?? Color.White);
            }
            else
            {
                // Other geometry takes the material colour only in these four modes. Any other
                // mode forces white.
                switch(obj.DisplayMode)
                {
                    case DisplayMode.Wireframe:
                    case DisplayMode.Shaded:
                    case DisplayMode.RenderedWireframe:
                    case DisplayMode.OccludedWireframe:

                        // For these display modes, overwrite the color if a material is supplied
                        obj.SetColor(material?.Material.Diffuse ?? Color.White);
                        break;

                    default:

                        obj.SetColor(Color.White);
                        break;
                }
            }

            DynamicTransformGoo transform = null;
            // The transform is applied to the clone as an absolute transformation.
            if (DA.GetData(InputParamIndexTransform, ref transform) && transform.IsValid)
            {
                obj.SetTransform(transform.Value);
            }

            SyncGeometryGoo parent = null;
            if (DA.GetData(InputParamIndexParent, ref parent) && parent.IsValid)
            {
                // A parent that is still a plain geometry source is rejected with a warning, and
                // the clone's parent is cleared.
                if (parent.IsGeometrySource) // precheck in case input data accessor forgot
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Parent geometry should be synchronized in a separate component first.");
                    obj.SetParent(null);
                }
                else
                {
                    obj.SetParent(parent);

                    // Trace up the node's hierarchy and make sure nothing is hidden.
                    for (var item = parent; item != null; item = item.Parent)
                    {
                        // Walks from the direct parent up to the root. One hidden ancestor is
                        // enough for the warning, so the loop stops at the first one.
                        if (!item.IsVisible)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "A parent node is hidden; this geometry will not be visible.");
                            break;
                        }
                    }
                }
            }

            // Writes to output 0, the only output this component registers.
            DA.SetData(0, obj);
        }

        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();

            // Clears the "Modified" message that OnNodeSet sets after a remote transform change.
            Message = "";
            currentObjectMap.Clear();
            // AllData(true) skips nulls. Dictionary.Add throws if two outputs share a node id.
            foreach (var goo in Params.Output[0].VolatileData.AllData(true).Cast<SyncGeometryGoo>())
            {
                currentObjectMap.Add(goo.NodeId, goo);
            }
        }

        public override void MovedBetweenDocuments(GH_Document oldDocument, GH_Document newDocument)
        {
            // Detaches from the old document's manager before attaching to the new one, so
            // handlers are not left on the old document.
            RemovedFromDocument(oldDocument);
            AddedToDocument(newDocument);
        }

        public override void AddedToDocument(GH_Document document)
        {
            m_documentManager = XRDocumentManager.GetDocument(document);
            // Subscribes to NodeSet so remote transform edits can update cached outputs.
            m_documentManager.NodeSet += OnNodeSet;
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            if (m_documentManager != null)
            {
                m_documentManager.NodeSet -= OnNodeSet;
                m_documentManager = null;
            }
        }

        private void OnNodeSet(object sender, NodeEventArgs e)
        {
            // Only changes that carry a transform are handled. BeginInvoke moves the work onto the
            // Grasshopper editor's UI thread.
            if (e.Change?.Transform != null) 
            {
                ((Control)Instances.DocumentEditor).BeginInvoke(
                    new Action(() =>
                    {
                        XRDocumentManager.GetDocument(this.OnPingDocument());
                        // Only nodes produced by this component's last solve are updated. Other
                        // ids are ignored.
                        if (currentObjectMap.TryGetValue(e.ObjectId, out var geo))
                        {
                            var xfmNode = (e.Object as GeometryNode);                            
                            // Scale from meters to model units. For example, a millimeter model
                            // gives a scaler of 1000.
                            var scaler = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
                            
                            // Parses the node's transform and passes it with the scale factor to
                            // ScalePosition, producing a Rhino transform.
                            var rhinoXfm = Conversion.ScalePosition(Conversion.ParseTransform(xfmNode.Transform), scaler);

                            // Defers the change into a scheduled solution 10 ms later, so the goo
                            // is modified between solves.
                            OnPingDocument().ScheduleSolution(10, doc =>
                            {
                                geo.SetTransform(rhinoXfm);

                                Message = "Modified";
                                // Expires only downstream objects, so this component's cached
                                // output keeps the new transform instead of being rebuilt from its
                                // inputs.
                                Scheduler.ExpireDownstreamObjects(this);
                            });
                        }
                    })
                );
            }
        }
    }
}
