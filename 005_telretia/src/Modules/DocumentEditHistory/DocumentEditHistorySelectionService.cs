/*
 * Passes Revit's selection to the element history panel. Selection changes and refresh requests
 * are only noted when they happen; the next idle call reads the selection once and raises
 * SelectionChanged with the document and the selected element ids.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace telretia.Modules.DocumentEditHistory
{
    internal static class DocumentEditHistorySelectionService
    {
        private static readonly object Sync = new object();
        private static Document _pendingDocument;
        /// <summary>
        /// The selection reported by the last SelectionChanged event, or null when the selection
        /// is to be read from the active document (a refresh request).
        /// </summary>
        private static ISet<ElementId> _pendingSelection;

        internal static event Action<Document, ISet<ElementId>> SelectionChanged;

        internal static void HandleSelectionChanged(SelectionChangedEventArgs e)
        {
            Document document = e?.GetDocument();
            if (document == null)
                return;
            lock (Sync)
            {
                _pendingDocument = document;
                _pendingSelection = new HashSet<ElementId>(e.GetSelectedElements());
            }
        }

        internal static void RequestRefresh(Document document)
        {
            if (document == null)
                return;
            lock (Sync)
            {
                _pendingDocument = document;
                _pendingSelection = null;
            }
        }

        internal static void ProcessPendingSelection(UIApplication application)
        {
            Document document;
            ISet<ElementId> selection;
            lock (Sync)
            {
                document = _pendingDocument;
                selection = _pendingSelection;
                _pendingDocument = null;
                _pendingSelection = null;
            }
            Action<Document, ISet<ElementId>> handler = SelectionChanged;
            if (document == null || handler == null || !document.IsValidObject)
                return;
            if (selection == null)
            {
                UIDocument active = application?.ActiveUIDocument;
                selection = active != null && active.Document.Equals(document)
                    ? new HashSet<ElementId>(active.Selection.GetElementIds())
                    : new HashSet<ElementId>();
            }
            handler(document, selection);
        }
    }
}
