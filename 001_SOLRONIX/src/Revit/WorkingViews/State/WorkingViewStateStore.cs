/*
 * Keeps one WorkingViewDocumentState per open model in a static dictionary keyed by text built
 * from the document's path and title. GetOrCreate makes a state on first use, TryGet only finds
 * existing ones, and Remove and Clear drop them. The visualizers therefore see state only after
 * GetOrCreate has run for that document. The dictionary lives for the whole session and is shared
 * by all documents.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Revit.WorkingViews.State
{
    /// <summary>
    /// Stores runtime state for all working-view sessions.
    /// </summary>
    internal static class WorkingViewStateStore
    {
        // session variable holding the states of the open Revit model documents
        private static readonly Dictionary<string, WorkingViewDocumentState> States = new Dictionary<string, WorkingViewDocumentState>();

        /// <summary>
        /// Gets the document key which the current session uses for its state parameter
        /// </summary>
        public static string GetDocumentKey(Document doc)
        {
            if (doc == null)
            {
                Logger.Write("GetDocumentKey: Document is null", LogLevel.Warning);
                return "NULLDOC";
            }

            // An empty path or title is replaced by a placeholder. Example: an unsaved model
            // titled Project1 gives the key UNSAVED - Project1.
            string path = !string.IsNullOrEmpty(doc.PathName) ? doc.PathName : "UNSAVED";
            string title = !string.IsNullOrEmpty(doc.Title) ? doc.Title : "UNTITLED";

            // The key is rebuilt from PathName and Title on every call, so a state is found only
            // while both keep the values they had when it was stored.
            return $"{path} - {title}";
        }

        /// <summary>
        /// Tries to get the state of the current document
        /// </summary>
        public static bool TryGet(Document doc, out WorkingViewDocumentState state)
        {
            state = null;
            if (doc == null)
            {
                return false;
            }

            return TryGet(GetDocumentKey(doc), out state);
        }

        /// <summary>
        /// tries to get the state of doument via documentkay
        /// </summary>
        public static bool TryGet(string documentKey, out WorkingViewDocumentState state)
        {
            state = null;
            // A null or empty key, a missing entry and a stored null all return false.
            return !string.IsNullOrEmpty(documentKey) && States.TryGetValue(documentKey, out state) && state != null;
        }

        /// <summary>
        /// Gets existing state or creates a new one.
        /// </summary>
        public static WorkingViewDocumentState GetOrCreate(Document doc)
        {
            return doc == null ? null : GetOrCreate(doc, GetDocumentKey(doc));
        }

        /// <summary>
        /// Gets existing state or creates a new one.
        /// </summary>
        public static WorkingViewDocumentState GetOrCreate(Document doc, string documentKey, bool logCreation = false)
        {
            if (string.IsNullOrEmpty(documentKey))
            {
                return null;
            }

            // An existing state is returned as is. The doc argument is used only for a new state
            // and may then be null, which gives a state without document or pattern.
            if (!TryGet(documentKey, out WorkingViewDocumentState state))
            {
                if (logCreation)
                {
                    Logger.Write("Session state for working view created.", LogLevel.Debug);
                }
                state = new WorkingViewDocumentState(doc);
                States[documentKey] = state;
            }

            return state;
        }

        /// <summary>
        /// Removes the session state object
        /// </summary>
        public static void Remove(Document doc)
        {
            string documentKey = GetDocumentKey(doc);
            // A null doc maps to the NULLDOC key, so only a state stored under that key is
            // removed; a key that is not present is ignored.
            States.Remove(documentKey);
        }

        /// <summary>
        /// Drops the states of all documents at once.
        /// </summary>
        internal static void Clear()
        {
            States.Clear();
        }
    }
}
