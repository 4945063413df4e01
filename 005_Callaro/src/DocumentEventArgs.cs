/*
 * Event data for document changes. DocumentEventArgs carries a whole DocumentManager. The generic
 * DocumentObjectEventArgs and its six typed subclasses each carry one entry: the document id, the
 * entry's id, its full current state and the part that changed. DocumentManager raises the typed
 * ones from its Set methods, Clear and RaiseEvents.
 */
using System;

using Callaro.Schema;

namespace Callaro
{
    public class DocumentEventArgs : EventArgs
    {
        public readonly DocumentManager Document;

        public DocumentEventArgs(DocumentManager document)
        {
            Document = document;
        }
    }

    public abstract class DocumentObjectEventArgs<T>: EventArgs
    {
        public string DocumentId { get; private set; }
        public string ObjectId { get; private set; }
        public T Object { get; private set; }
        public T Change { get; private set; }

        public DocumentObjectEventArgs(string documentId, string objectId, T obj, T change = default)
        {
            DocumentId = documentId;
            ObjectId = objectId;
            Object = obj;
            // A null change falls back to the object itself, so a first-time announcement reports
            // the whole object as changed. When both are null, as Clear sends them, Change is null
            // too and marks a removal.
            Change = change != null ? change : obj;
        }
    }

    public class MaterialEventArgs : DocumentObjectEventArgs<IMaterial>
    {
        public MaterialEventArgs(string documentId, string objectId, IMaterial obj, IMaterial change = null) : base(documentId, objectId, obj, change) { }
    }

    public class TextureEventArgs : DocumentObjectEventArgs<ITexture>
    {
        public TextureEventArgs(string documentId, string objectId, ITexture obj, ITexture change = null) : base(documentId, objectId, obj, change) { }
    }

    public class GeometryEventArgs : DocumentObjectEventArgs<IGeometry>
    {
        public GeometryEventArgs(string documentId, string objectId, IGeometry obj, IGeometry change = null) : base(documentId, objectId, obj, change) { }
    }

    public class NodeEventArgs : DocumentObjectEventArgs<INode>
    {
        public NodeEventArgs(string documentId, string objectId, INode obj, INode change = null) : base(documentId, objectId, obj, change) { }
    }

    public class ParameterEventArgs : DocumentObjectEventArgs<IParameter>
    {
        public ParameterEventArgs(string documentId, string objectId, IParameter obj, IParameter change = null) : base(documentId, objectId, obj, change) { }
    }

    /// <summary>
    /// For document properties the object id is the document id, which DocumentManager passes in
    /// both places.
    /// </summary>
    public class DocumentPropertyEventArgs : DocumentObjectEventArgs<DocumentProperties>
    {
        public DocumentPropertyEventArgs(string documentId, string objectId, DocumentProperties obj, DocumentProperties change = null) : base(documentId, objectId, obj, change) { }
    }
}
