/*
 * Keeps one DocumentManager per top-level Grasshopper document and adds it to the active XRSession
 * while that document is on the canvas and enabled. The static constructor runs Awake, which
 * subscribes once to canvas document switches and to session creation. A switch removes the old
 * document from the session, adds the new one and moves the EnabledChanged subscription across.
 * Documents with an Owner are skipped throughout. Only documents already returned by GetDocument
 * can be added, since activation looks them up in the dictionary.
 */
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace Callaro.RhinoCore.GrasshopperPlugin {
  public static class XRDocumentManager {
    private static readonly ILogger Log = Callaro.LogFactory.CreateLogger(nameof(XRDocumentManager));
    /// <summary>
    /// Entries are added by GetDocument and never removed in this class, so a document keeps the
    /// same manager and document id once created.
    /// </summary>
    private static readonly Dictionary<GH_Document, Callaro.DocumentManager> docLookup = new Dictionary<GH_Document, Callaro.DocumentManager>();

    private static bool initialized = false;

    static XRDocumentManager() {
      // before plugin loading completes
      Awake();
    }

    /// <summary>
    /// The flag turns repeat calls into no-ops, so handlers are attached only once. A session that
    /// already exists is handled straight away instead of waiting for Created.
    /// </summary>
    internal static void Awake() {
      if (!initialized) {
        initialized = true;

        Instances.ActiveCanvas.DocumentChanged += OnActiveDocumentChanged;
        OnActiveDocumentChanged(null, new GH_CanvasDocumentChangedEventArgs(Instances.ActiveCanvas.Document, null));
        XRSession.Created += OnSyncCreated;
        if (XRSession.Instance != null)
          OnSyncCreated(XRSession.Instance);
      }
    }

    static void OnSyncCreated(XRSession sync) {
      TryActivateDocument(Instances.ActiveCanvas.Document);
    }

    /// <summary>
    /// Returns null for a null or owned document. Otherwise it returns the cached manager, or
    /// creates one keyed by the document's XRId with an empty schema document and no client. A new
    /// manager is cached first and then offered to the session.
    /// </summary>
    public static DocumentManager GetDocument(GH_Document ghDoc) {
      if (ghDoc is null)
        return null;

      // Data overrides can be nested
      if (ghDoc.Owner is not null)
        return null;

      if (docLookup.TryGetValue(ghDoc, out var found))
        return found;

      var doc = new DocumentManager(ghDoc.XRId(), new Callaro.Schema.Document(), (Client)null);
      docLookup.Add(ghDoc, doc);

      TryActivateDocument(ghDoc);
      return doc;
    }

    static bool TryActivateDocument(GH_Document ghDoc) {
      if (ghDoc is null)
        return false;

      // Data overrides can be nested
      if (ghDoc.Owner is not null)
        return false;

      if (docLookup.TryGetValue(ghDoc, out var doc))
        return TryActivateDocument(doc);

      return false;
    }

    /// <summary>
    /// Returns false without adding anything when there is no session, or when the session already
    /// holds a document with this id.
    /// </summary>
    static bool TryActivateDocument(DocumentManager doc) {
      if (XRSession.Instance is not null) {
        if (XRSession.Instance.Session.TryGetDocument(doc.DocumentId, out var existing))
          return false;

        XRSession.Instance.Session.AddDocument(doc);
        return true;
      }

      return false;
    }

    static bool TryDeactivateDocument(GH_Document ghDoc) {
      if (ghDoc is null)
        return false;

      // Data overrides can be nested
      if (ghDoc.Owner is not null)
        return false;

      if (XRSession.Instance is not null && docLookup.TryGetValue(ghDoc, out var doc)) {
        XRSession.Instance.Session.DeleteDocument(doc.DocumentId);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Handles the old document before the new one, so the old document's EnabledChanged handler is
    /// dropped and it leaves the session.
    /// </summary>
    static void OnActiveDocumentChanged(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e) {
      UnsubscribeToDocument(e.OldDocument);
      SubscribeToDocument(e.NewDocument);

      if (TryDeactivateDocument(e.OldDocument))
        Log.LogDebug("Deactivating GH document: " + e.OldDocument?.DisplayName);

      if (TryActivateDocument(e.NewDocument))
        Log.LogDebug("Activating GH document: " + e.NewDocument?.DisplayName);
    }

    static void SubscribeToDocument(GH_Document doc) {
      if (doc is not null)
        doc.EnabledChanged += OnDocEnabledChanged;
    }

    static void UnsubscribeToDocument(GH_Document doc) {
      if (doc is not null)
        doc.EnabledChanged -= OnDocEnabledChanged;
    }

    static void OnDocEnabledChanged(object sender, GH_DocEnabledEventArgs e) {
      if (e.Document.Enabled)
        TryActivateDocument(e.Document);
      else
        TryDeactivateDocument(e.Document);
    }
  }
}
