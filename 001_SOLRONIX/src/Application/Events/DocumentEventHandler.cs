/*
 * Keeps the add-in's per-document state in step with document events from the host. Opening a
 * document invalidates its cached data and may adopt custom SKEYs stored in it. Every change
 * invalidates the cache, clears cached visuals on undo or redo, and is passed to the panes unless
 * the element editor alone made it. Closing tells the panes and then drops the document's stored
 * state.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using SOLRONIX.Application.Panes;
using SOLRONIX.Configuration;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence;
using SOLRONIX.Revit.WorkingViews.Caching;
using SOLRONIX.Revit.WorkingViews.State;

namespace SOLRONIX.Application.Events
{
    internal sealed class DocumentEventHandler
    {
        private readonly DockPaneCoordinator _panes;

        public DocumentEventHandler(DockPaneCoordinator panes)
        {
            _panes = panes;
        }

        public void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            // Any status other than Succeeded is ignored, so no cache work is done for a document
            // that did not open.
            if (e.Status != RevitAPIEventStatus.Succeeded)
            {
                return;
            }
            DocumentDataStore.Invalidate(e.Document);
            Logger.Write(
                "Document opened; SOLRONIX document cache invalidated.",
                LogLevel.Info);
            AdoptCustomSKeys(e.Document);
        }

        /// <summary>
        /// Runs only for project documents, with adoption enabled in the isometric settings, and
        /// only inside an operation scope; errors are logged and never propagate into the host's
        /// event.
        /// </summary>
        private static void AdoptCustomSKeys(Autodesk.Revit.DB.Document document)
        {
            if (document.IsFamilyDocument ||
                !SettingsManager.Iso.AdoptCustomSKeysFromModels)
            {
                return;
            }
            using (IDisposable operation =
                       SOLRONIXAccess.Enter(userInitiated: false))
            {
                if (operation == null)
                {
                    return; // no active session or feature unavailable
                }
                try
                {
                    SKeyCatalog.Adopt(
                        DocumentDataStore.GetStoredElementMappings(document));
                }
                catch (Exception exception)
                {
                    Logger.WriteException(
                        "Adopt custom SKEYs from opened document", exception);
                }
            }
        }

        public void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            DocumentDataStore.Invalidate(e.GetDocument());
            // Undo/redo rolls parameter values back to states whose fixed
            // visuals may already be cached (also under other hashes; see
            // WorkingViewVisualStateCache.ClearAfterGraphicsReset).
            if (e.Operation != UndoOperation.TransactionCommitted &&
                WorkingViewStateStore.TryGet(e.GetDocument(), out var state))
            {
                WorkingViewVisualStateCache.ClearAfterGraphicsReset(state);
            }

            // Transactions committed by WorkingViewSelectionVisualizer itself
            // are not forwarded to the panes. Every other transaction still
            // flows through this handler.
            var transactionNames = e.GetTransactionNames();
            // Example: the single name "SOLRONIX - Update Selected Elements" skips forwarding; that
            // name plus any other name, an empty list or null all forward; the comparison is exact
            // and case-sensitive.
            bool selectionVisualizerOwnsTransaction = transactionNames?.Count > 0 &&
                transactionNames.All(name =>
                    string.Equals(
                        name,
                        "SOLRONIX - Update Selected Elements",
                        StringComparison.Ordinal));
            if (!selectionVisualizerOwnsTransaction)
            {
                _panes.NotifyDocumentChanged(e.GetDocument());
            }
        }

        public void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            _panes.NotifyDocumentClosing(e.Document);
            Logger.Write(
                "Document closing; removing SOLRONIX document state.",
                LogLevel.Info);
            // Failures here are logged rather than thrown, so the close goes on; the pane
            // notification above runs first and outside this guard.
            try
            {
                DocumentDataStore.Invalidate(e.Document);
                WorkingViewStateStore.Remove(e.Document);
            }
            catch (Exception exception)
            {
                Logger.WriteException("Remove document state on close", exception);
            }
        }
    }
}
