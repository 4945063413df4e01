/*
 * Holds one document's tables of nodes, parameters, geometry, materials and textures, plus its
 * properties, and keeps them in step with other parties. A local Set call merges the value into
 * its table and hands only the diff to ActionHandler as an action, raising no event. Actions
 * received through ApplyActions are merged the same way but raise the typed events instead,
 * carrying the merged object and its diff. RaiseEvents replays the whole document, with nodes
 * after their parents, and Clear empties it. Merging and diffing come from
 * Merger.MergeIntoAndDiff.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

using Callaro.Schema;

namespace Callaro
{
    public class DocumentManager
    {
        /// <summary>
        /// Receives the diff actions from local Set calls that have broadcast on; when it is null,
        /// local changes update the document but are sent nowhere.
        /// </summary>
        public Action<IDocumentAction> ActionHandler;

        public readonly Client Source;

        private static readonly ILogger Log = LogFactory.CreateLogger<DocumentManager>();

        public event EventHandler<GeometryEventArgs> GeometrySet;
        public event EventHandler<NodeEventArgs> NodeSet;
        public event EventHandler<MaterialEventArgs> MaterialSet;
        public event EventHandler<TextureEventArgs> TextureSet;
        public event EventHandler<ParameterEventArgs> ParameterSet;
        public event EventHandler<DocumentPropertyEventArgs> DocumentPropertiesSet;

        public Document Document { get; internal set; } 
        public string DocumentId { get; private set; }

        public DocumentManager(string id, Document document, Client source)
        {
            DocumentId = id;
            // A null document starts the manager with a new empty Document.
            Document = document ?? new Document();
            Source = source;
        }

        /// <summary>
        /// Wraps the entire document in a single SetDocumentAction; with isDelete set, that action
        /// carries a null Document instead.
        /// </summary>
        internal IMessage AsDocumentActionsMessage(bool isDelete = false) {
            return new DocumentActionsMessage { 
                Id = DocumentId,
                Actions = new IDocumentAction[] {  new SetDocumentAction {
                    Document = isDelete ? null : this.Document
                }}
            };
        }

        /// <summary>
        /// Each received action is applied with broadcast off, so it updates the tables and raises
        /// the matching event but is not passed back to ActionHandler. A SetDocumentAction is
        /// skipped here, and an unknown or null action is only logged, so the rest of the list is
        /// still applied.
        /// </summary>
        internal void ApplyActions(DocumentActionsMessage received)
        {
            foreach(var action in received.Actions)
            {
                if (action is SetMaterialAction setMat)
                    SetMaterial(setMat.Id, setMat.Material, false);
                else if (action is SetTextureAction setTex)
                    SetTexture(setTex.Id, setTex.Texture, false);
                else if (action is SetGeometryAction setGeo)
                    SetGeometry(setGeo.Id, setGeo.Geometry, false);
                else if (action is SetNodeAction setNode)
                    SetNode(setNode.Id, setNode.Node, false);
                else if (action is SetParameterAction setParam)
                    SetParameter(setParam.Id, setParam.Parameter, false);
                else if (action is SetPropertiesAction setProps)
                    SetProperties(setProps.Properties, false);
                else if (action is SetDocumentAction)
                    continue;
                else
                    Log.LogWarning("Unable to apply IDocumentAction with unknown type case: " + action?.GetType().Name);
            }
        }

        public void Clear(bool raiseEvents, bool resetProperties)
        {
            // Each entry gets an event with a null object before the tables are emptied, so
            // listeners learn which ids are removed. The order is nodes, parameters, geometry,
            // materials, then textures.
            if (raiseEvents) { 
                foreach (var kvp in Document.Nodes) NodeSet?.Invoke(this, new NodeEventArgs(DocumentId, kvp.Key, null));
                foreach (var kvp in Document.Parameters) ParameterSet?.Invoke(this, new ParameterEventArgs(DocumentId, kvp.Key, null));
                foreach (var kvp in Document.Geometry) GeometrySet?.Invoke(this, new GeometryEventArgs(DocumentId, kvp.Key, null));
                foreach (var kvp in Document.Materials) MaterialSet?.Invoke(this, new MaterialEventArgs(DocumentId, kvp.Key, null));
                foreach (var kvp in Document.Textures) TextureSet?.Invoke(this, new TextureEventArgs(DocumentId, kvp.Key, null));
            }

            Document.Nodes.Clear();
            Document.Parameters.Clear();
            Document.Geometry.Clear();
            Document.Materials.Clear();
            Document.Textures.Clear();

            // Properties are replaced only when asked. The event carries a fresh empty
            // DocumentProperties as both object and change, and it is a different instance from
            // the one then stored.
            if (resetProperties)
            {
                if (raiseEvents)
                    DocumentPropertiesSet?.Invoke(this, new DocumentPropertyEventArgs(DocumentId, DocumentId, new DocumentProperties(), new DocumentProperties()));
                Document.Properties = new DocumentProperties();
            }
        }

        /// <summary>
        /// Announces every current entry as if newly set, with a null change so that each event's
        /// Change is the full object. ToArray copies each table first, so handlers can change the
        /// tables. Properties go first, then textures, materials, geometry and parameters, with
        /// nodes last.
        /// </summary>
        public void RaiseEvents()
        {
            Log.LogDebug("Raising document creation events");

            if (Document.Properties != null)
            {
                DocumentPropertiesSet?.Invoke(this, new DocumentPropertyEventArgs(DocumentId, DocumentId, Document.Properties, null));
            }
            
            foreach (var kvp in Document.Textures.ToArray())
            {
                TextureSet?.Invoke(this, new TextureEventArgs(DocumentId, kvp.Key, kvp.Value, null));
            }

            foreach (var kvp in Document.Materials.ToArray())
            {
                MaterialSet?.Invoke(this, new MaterialEventArgs(DocumentId, kvp.Key, kvp.Value, null));
            }

            foreach (var kvp in Document.Geometry.ToArray())
            {
                GeometrySet?.Invoke(this, new GeometryEventArgs(DocumentId, kvp.Key, kvp.Value, null));
            }

            foreach (var kvp in Document.Parameters.ToArray())
            {
                ParameterSet?.Invoke(this, new ParameterEventArgs(DocumentId, kvp.Key, kvp.Value, null));
            }

            // A working copy of the node table: entries are removed from it as they are announced,
            // and Document.Nodes is left as it is.
            Dictionary<string, INode> sortedNodes = Document.Nodes.Select(kvp => kvp.Key).ToDictionary(kvp => kvp, kvp => Document.Nodes[kvp]);

            var validIds = new HashSet<string>();

            // Keep cycling through until all nodes are created (parents created before children)
            while (sortedNodes.Count > 0)
            {
                // Root nodes, those with a null or empty ParentId, qualify only on the first pass,
                // while nothing has been announced yet. Later passes take nodes whose parent has
                // already been announced. Because validIds grows inside the loop, a child seen
                // after its parent goes out in the same pass.
                var firstPass = validIds.Count == 0;

                var count = 0;
                foreach (var kvp in sortedNodes.ToArray())
                    if ((firstPass && string.IsNullOrEmpty(kvp.Value.ParentId)) || validIds.Contains(kvp.Value.ParentId))
                    {
                        sortedNodes.Remove(kvp.Key);
                        validIds.Add(kvp.Key);
                        count++;

                        NodeSet?.Invoke(this, new NodeEventArgs(DocumentId, kvp.Key, kvp.Value, null));
                    }

                // A pass that announces nothing means the remaining nodes have missing or cyclic
                // parents, so they are logged and announced anyway and the loop ends. Example:
                // take A (root), B (parent A), C (parent B) and D (parent X, absent), enumerated
                // as C, B, A, D. The passes announce A, then B, then C, then find nothing and
                // announce D here.
                if (count == 0 && sortedNodes.Count > 0)
                {
                    Log.LogError($"{sortedNodes.Count} nodes have invalid parents.");
                    foreach (var kvp in sortedNodes)
                        NodeSet?.Invoke(this, new NodeEventArgs(DocumentId, kvp.Key, kvp.Value, null));
                    sortedNodes.Clear();
                }
            }
        }

        /// <summary>
        /// Merges obj into the material table. With broadcast on, only the diff is sent as a
        /// SetMaterialAction; otherwise MaterialSet is raised with the merged material and the
        /// diff. A null obj removes the entry and yields a null payload. An unchanged merge returns
        /// without either, and any exception is logged and not rethrown.
        /// </summary>
        public void SetMaterial(string id, IMaterial obj, bool broadcast = true)
        {
            try
            {
                if (!MergeIntoTable<IMaterial>(id, ref obj, Document.Materials, out var change))
                    return;

                if (broadcast)
                {
                    ActionHandler?.Invoke(new SetMaterialAction { Id = id, Material = change });
                }
                else
                {
                    MaterialSet?.Invoke(this, new MaterialEventArgs(DocumentId, id, obj, change));
                }
            }
            catch(Exception ex)
            {
                Log.LogError("An exception occurred while running SetMaterial: \n" + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Same flow as SetMaterial, applied to the texture table and TextureSet.
        /// </summary>
        public void SetTexture(string id, ITexture obj, bool broadcast = true)
        {
            try
            {
                if (!MergeIntoTable<ITexture>(id, ref obj, Document.Textures, out var change))
                    return;

                if (broadcast)
                {
                    ActionHandler?.Invoke(new SetTextureAction { Id = id, Texture = change });
                }
                else
                {
                    TextureSet?.Invoke(this, new TextureEventArgs(DocumentId, id, obj, change));
                }
            }
            catch (Exception ex)
            {
                Log.LogError("An exception occurred while running SetTexture: \n" + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Same flow as SetMaterial, applied to the node table and NodeSet.
        /// </summary>
        public void SetNode(string id, INode obj, bool broadcast = true)
        {
            try
            {
                if(!MergeIntoTable<INode>(id, ref obj, Document.Nodes, out var change))
                    return;

                if (broadcast)
                {
                    ActionHandler?.Invoke(new SetNodeAction { Id = id, Node = change });
                }
                else
                {
                    NodeSet?.Invoke(this, new NodeEventArgs(DocumentId, id, obj, change));
                }
            }
            catch (Exception ex)
            {
                Log.LogError("An exception occurred while running SetNode: \n" + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Same flow as SetMaterial, applied to the geometry table and GeometrySet.
        /// </summary>
        public void SetGeometry(string id, IGeometry obj, bool broadcast = true)
        {
            try
            {
                if (!MergeIntoTable<IGeometry>(id, ref obj, Document.Geometry, out var change))
                    return;

                if (broadcast)
                {
                    ActionHandler?.Invoke(new SetGeometryAction { Id = id, Geometry = change });
                }
                else
                {
                    GeometrySet?.Invoke(this, new GeometryEventArgs(DocumentId, id, obj, change));
                }
            }
            catch (Exception ex)
            {
                Log.LogError("An exception occurred while running SetGeometry: \n" + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Same flow as SetMaterial, applied to the parameter table and ParameterSet.
        /// </summary>
        public void SetParameter(string id, IParameter obj, bool broadcast = true)
        {
            try
            {
                if (!MergeIntoTable<IParameter>(id, ref obj, Document.Parameters, out var change))
                    return;

                if (broadcast)
                {
                    ActionHandler?.Invoke(new SetParameterAction { Id = id, Parameter = change });
                }
                else
                {
                    ParameterSet?.Invoke(this, new ParameterEventArgs(DocumentId, id, obj, change));
                }
            }
            catch (Exception ex)
            {
                Log.LogError("An exception occurred while running SetParameter: \n" + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Works like the table Set methods, but on the single Document.Properties object. A null
        /// obj sets Properties to null and sends or reports a null change. A non-null obj is merged
        /// into the current properties and returns early when nothing differs.
        /// </summary>
        public void SetProperties(DocumentProperties obj, bool broadcast = true)
        {
            try { 
                DocumentProperties change = null;
                if (obj != null)
                {
                    DocumentProperties docProps = Document.Properties;
                    change = ((obj as DocumentProperties).MergeIntoAndDiff(ref docProps));
                    Document.Properties = docProps;

                    if (change == null)
                        return;

                    obj = Document.Properties;
                }
                else
                    Document.Properties = obj;

                if (broadcast) { 
                    ActionHandler?.Invoke(new SetPropertiesAction { 
                        Properties = change
                    });
                }
                else
                {
                    DocumentPropertiesSet?.Invoke(this, new DocumentPropertyEventArgs(DocumentId, DocumentId, obj, change));
                }
            }
            catch (Exception ex)
            {
                Log.LogError("An exception occurred while running SetProperties: \n" + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns false only when an existing entry is merged and nothing differs, which tells the
        /// caller to do nothing. Otherwise change is the whole object for a new id, the diff for an
        /// existing one, or null after a removal. newObj is replaced by the merged entry so that
        /// events report its full state.
        /// </summary>
        private bool MergeIntoTable<T>(string id, ref T newObj, Dictionary<string, T> dict, out T change) where T : class
        {
            change = default;
            if (newObj != null)
            {
                if (dict.TryGetValue(id, out var obj))
                {
                    change = (newObj as T).MergeIntoAndDiff(ref obj);
                    // The merge can swap the stored instance when the runtime types differ, so the
                    // table is written back before the no-change check.
                    dict[id] = obj;
                    if (change == null)
                        return false;

                    newObj = obj;
                }
                else
                {
                    dict[id] = newObj;
                    change = newObj;
                }
            }
            else
            {
                dict.Remove(id);
            }

            return true;
        }
    }
}
