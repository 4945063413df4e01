/*
 * Holds named GH_Structure values per top-level Grasshopper document, and calls back subscribers
 * registered for a document and key pair when that value is set. Every method first maps the given
 * document to its outermost owner with GetTopLevelDocument, so a cluster's inner document shares
 * the values and subscriptions of the document containing it. SetKeyValuePair stores the value and
 * then invokes that pair's subscribers synchronously, and TryGetValue reads it back. Subscribe and
 * Unsubscribe keep delegates in hash sets, so one delegate is registered at most once per pair.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Callaro.GrasshopperUtils
{
    public static class GlobalVariableContainer
    {
        /// <summary>
        /// Outer keys are top-level documents as produced by the methods here; no method here
        /// removes an entry.
        /// </summary>
        public static Dictionary<
            GH_Document,
            Dictionary<string, GH_Structure<IGH_Goo>>
        > DocumentMapping;

        /// <summary>
        /// Tuple compares its components with Equals, so a freshly built pair with the same
        /// document and key finds the existing set.
        /// </summary>
        private static readonly Dictionary<
            Tuple<GH_Document, string>,
            HashSet<OnVariableChanged>
        > EventTriggers;

        static GlobalVariableContainer()
        {
            EventTriggers = new();
            DocumentMapping = new();
        }

        public static void SetKeyValuePair(
            GH_Document document,
            string key,
            GH_Structure<IGH_Goo> value
        )
        {
            GH_Document TopLevelDocument = GetTopLevelDocument(document);
            if (!DocumentMapping.ContainsKey(TopLevelDocument))
            {
                DocumentMapping[TopLevelDocument] = new();
            }

            DocumentMapping[TopLevelDocument][key] = value;

            // Notifications are looked up with the top-level document, which Subscribe keys on
            // too, so a subscription made with a cluster's inner document is notified as well.
            Tuple<GH_Document, string> eventKeyPair = new(
                TopLevelDocument,
                key
            );
            // With no subscribers for the pair, the value is still stored and the method simply
            // returns.
            if (!EventTriggers.TryGetValue(eventKeyPair, out HashSet<OnVariableChanged> ets))
            {
                return;
            }

            foreach (OnVariableChanged onVariableChanged in ets)
            {
                onVariableChanged();
            }
        }

        /// <summary>
        /// Returns false when an equal delegate, meaning the same target and method, is already
        /// registered for the pair.
        /// </summary>
        public static bool Subscribe(
            GH_Document document,
            string key,
            OnVariableChanged onTrigger
        )
        {
            Tuple<GH_Document, string> eventKeyPair = new(
                GetTopLevelDocument(document),
                key
            );

            if (EventTriggers.TryGetValue(eventKeyPair, out HashSet<OnVariableChanged> ets))
            {
                return ets.Add(onTrigger);
            }

            EventTriggers[eventKeyPair] = new();

            return EventTriggers[eventKeyPair].Add(onTrigger);
        }

        public static bool Unsubscribe(
            GH_Document document,
            string key,
            OnVariableChanged onTrigger
        )
        {
            Tuple<GH_Document, string> eventKeyPair = new(
                GetTopLevelDocument(document),
                key
            );
            return EventTriggers.TryGetValue(eventKeyPair, out HashSet<OnVariableChanged> ets) && ets.Remove(onTrigger);
        }

        /// <summary>
        /// Stops at the first pair the delegate is removed from; a delegate registered under
        /// several pairs needs one call per pair.
        /// </summary>
        public static bool Unsubscribe(OnVariableChanged onTrigger)
        {
            foreach (
                KeyValuePair<
                    Tuple<GH_Document, string>,
                    HashSet<OnVariableChanged>
                > keyValuePair in EventTriggers
            )
            {
                if (keyValuePair.Value.Remove(onTrigger))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Follows each document's owner to the document containing it until none remains. For a
        /// cluster nested in a cluster it returns the outermost document, and a null input returns
        /// null.
        /// </summary>
        private static GH_Document GetTopLevelDocument(GH_Document document)
        {
            GH_Document topLevelDocument = document;
            while (topLevelDocument?.Owner?.OwnerDocument() != null)
            {
                topLevelDocument = topLevelDocument.Owner.OwnerDocument();
            }

            return topLevelDocument;
        }

        public static bool TryGetValue(
            GH_Document document,
            string key,
            out GH_Structure<IGH_Goo> value
        )
        {
            if (
                DocumentMapping.TryGetValue(
                    GetTopLevelDocument(document),
                    out Dictionary<string, GH_Structure<IGH_Goo>> d
                ) && d.TryGetValue(key, out GH_Structure<IGH_Goo> value2)
            )
            {
                value = value2;
                return true;
            }

            // On a miss, value is null and the result is false.
            value = null;
            return false;
        }
    }
}
