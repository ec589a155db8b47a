/*
 * Keeps the pane tied to the active Revit document and clears its state when that document
 * changes, is edited elsewhere, closes or the runtime stops. Each of these paths cancels pending
 * requests on _revitRequests before it clears the model, so nothing queued for an old document
 * runs against a new one. ElementSelector is dropped on these paths and later rebuilt by
 * EnsureDocument or PrepareRevitExecution.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using SOLRONIX.Features.ElementEditor.Models;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Features.ElementEditor.Views
{
    public partial class ElementEditorPane
    {

        /// <summary>
        /// Called from the static show, toggle, enforce and refresh entry points. _uiapp is
        /// refreshed on every call, but the selector and the model are rebuilt only when the active
        /// document differs from _document.
        /// </summary>
        private void EnsureDocument(UIApplication app)
        {
            _uiapp = app;

            var activeDocument = app.ActiveUIDocument?.Document;

            if (ElementEditorContext.IsSameDocument(activeDocument, _document))
                return;

            _document = activeDocument;
            _revitRequests.CancelPending();
            // The pane is enabled only while SOLRONIXAccess reports it is available. With no active
            // document the selector becomes null.
            IsEnabled = SOLRONIXAccess.IsAvailable;
            ElementSelector = activeDocument != null
                ? new ElementSelector(app.ActiveUIDocument, true)
                : null;

            ClearModel("active document changed");
        }

        private void ClearModel(string reason)
        {
            Logger.Write($"Element editor model cleared: reason={reason}, hadModel={_viewModel != null}.", LogLevel.Debug);
            ClearSelectedElementModel();
            // Nulling the signature makes the next RefreshCurrentSelectionInfo treat the selection
            // as changed and reload it, even when the same ids are still selected.
            _currentSelectionSignature = null;
            ClearCurrentSelectionCheckInfo();
        }

        public static void NotifyDocumentChanged(Document document)
        {
            var pane = Instance;
            // Changes that arrive while a pane request is executing are ignored, so the pane's own
            // writes do not clear the model it is editing.
            if (pane == null || pane.IsExecutingRevitRequest)
                return;

            if (!ElementEditorContext.IsSameDocument(pane._document, document))
                return;

            pane._revitRequests.CancelPending();
            pane.ClearModel("non-visual DocumentChanged");
            pane.ElementSelector = null;
        }

        public static void NotifyDocumentClosing(Document document)
        {
            if (Instance == null || !ElementEditorContext.IsSameDocument(Instance._document, document))
                return;

            Instance._revitRequests.CancelPending();
            Instance.ClearModel("document closing");
            Instance.ElementSelector = null;
            // Forgetting the document makes the next EnsureDocument treat whichever document is
            // active as new.
            Instance._document = null;
        }

        /// <summary>
        /// Passed to the request handler in the constructor. It restores _uiapp and recreates the
        /// selector that document notifications may have nulled.
        /// </summary>
        private void PrepareRevitExecution(UIApplication app)
        {
            _uiapp = app;

            if (ElementSelector == null)
                ElementSelector = new ElementSelector(app.ActiveUIDocument, true);
        }

        public static void Shutdown()
        {
            if (Instance == null)
                return;

            if (Instance._uiapp != null && DockablePane.PaneExists(PaneId))
                Instance._uiapp.GetDockablePane(PaneId).Hide();

            // Requests are cancelled before the handlers are disposed. Instance is nulled last, so
            // every static entry point returns early afterwards.
            Instance._revitRequests?.CancelPending();
            Instance._mappingService.WriteCompleted -= Instance.MappingService_WriteCompleted;
            Instance._parameterCatalogRequest?.Dispose();
            Instance._revitRequests?.Dispose();
            Instance.ClearModel("runtime stopped");
            Instance.ElementSelector = null;
            Instance._document = null;
            Instance._uiapp = null;
            Instance.DataContext = null;
            Instance = null;
        }

        public void RequestParameterCatalog(ElementEditorViewModel model, Element element)
        {
            _parameterCatalogRequest.Request(element, catalog =>
            {
                // The catalog arrives later through a callback. If another element was loaded in
                // the meantime, _viewModel is a different object and the result is dropped.
                if (ReferenceEquals(_viewModel, model))
                    model.SetParameterCatalog(catalog);
            });
        }

    }
}
