/*
 * Hands out short base-62 string ids for Rhino and Grasshopper objects and maps them back. A
 * counter supplies each new id, and GetOrCreateId records every pairing in a forward map from key
 * to id and a backward map from id to key, so a key keeps its id until Reset clears both maps and
 * restarts the counter.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Text;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;


namespace Callaro.RhinoCore
{
  /// <summary>
  /// Two-way map of strings and objects to generate and search id's.
  /// The whole purpose of having this is to avoid having large string id's.
  /// </summary>
  static class ObjectIdShortener
  {
    private static readonly ILogger Log = LogFactory.CreateLogger(nameof(ObjectIdShortener));
    static readonly Dictionary<object, string> forwardMap = new Dictionary<object, string>();
    static readonly Dictionary<string, object> backwardsMap = new Dictionary<string, object>();

    const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
    static ulong currentId = 0;
    static ulong CharBase = (ulong)Chars.Length;

    internal static void Reset()
    {
      forwardMap.Clear();
      backwardsMap.Clear();
      currentId = 0;
    }

    // Function to convert ulong to string in base 62
    private static string LongToString(ulong value)
    {
      // Digits are appended least significant first, so the text is reversed relative to ordinary
      // notation: 62 yields "01" and 63 yields "11".
      StringBuilder sb = new StringBuilder();
      while (value > 0)
      {
        sb.Append(Chars[(int)(value % CharBase)]);
        value /= CharBase;
      }
      return sb.ToString();
    }

    private static string NextId
    {
      get
      {
        // Pre-incrementing makes the first id "1"; zero is never converted, which would give an
        // empty string.
        var id = LongToString(++currentId);
        if (currentId == ulong.MaxValue)
        {
          Log.LogError("Id count exceeded maximum.");
        }
        return id;
      }
    }
    private static string GetOrCreateId(object obj)
    {
      if (forwardMap.TryGetValue(obj, out var id))
      {
        return id;
      }

      var newId = NextId;

      forwardMap[obj] = newId;
      backwardsMap[newId] = obj;

      return newId;
    }

    /// <summary>
    /// Uses up a counter value without recording it in either map, so TryParseXRId cannot resolve
    /// the result.
    /// </summary>
    public static string XRId()
    {
      return NextId;
    }
    public static string XRId(this Guid generic)
    {
      return GetOrCreateId(generic);
    }
    public static string XRId(this RhinoDoc doc)
    {
      // The document is keyed by a string built from its serial number, so TryParseXRId finds the
      // entry but, as it is not a Guid, falls back to Guid.TryParse.
      return GetOrCreateId("RhinoDoc_" + doc.RuntimeSerialNumber);
    }
    public static string XRId(this Grasshopper.Kernel.IGH_DocumentObject docObj)
    {
      return GetOrCreateId(docObj.InstanceGuid);
    }
    public static string XRId(this Grasshopper.Kernel.GH_Document document)
    {
      return GetOrCreateId(document.DocumentID);
    }
    public static string XRId(this RhinoObject obj)
    {
      return GetOrCreateId(obj.Id);
    }
    public static string XRId(this Rhino.Render.RenderMaterial material)
    {
      return GetOrCreateId(material.Id);
    }

    public static string XRId(this Rhino.Render.RenderTexture texture)
    {
      return GetOrCreateId(texture.Id);
    }
    public static string XRId(this Layer layer)
    {
      return GetOrCreateId(layer.Id);
    }
    public static bool TryParseXRId(string xrId, out Guid rhinoId)
    {
      if (backwardsMap.TryGetValue(xrId, out var id) && id is Guid guid)
      {
        rhinoId = guid;
        return true;
      }
      // Ids missing from the backward map, or mapped to a non-Guid key, are tried as a literal
      // Guid string instead.
      return Guid.TryParse(xrId, out rhinoId);
    }

    public static bool TryGetXRId(Guid id, out string xrId)
    {
      return forwardMap.TryGetValue(id, out xrId);
    }
  }
}
