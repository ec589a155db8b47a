/*
 * Tracks which model document the pane is bound to and drops all per-element state whenever that
 * document changes, is edited outside the pane, closes or the runtime stops. EnsureDocument
 * compares the active document with the cached one. On a change it cancels pending requests,
 * rebuilds the ElementSelector and clears the model. The static Notify methods and Shutdown do the
 * same cleanup for outside events through Instance. RequestParameterCatalog delivers an
 * asynchronous catalog only to the view model that asked for it.
 */
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Features.ElementEditor.Views;
using SOLRONIX.Infrastructure.Logging;
using System.Windows;

namespace SOLRONIX.Features.ElementEditor.Views
{
    public partial class ElementEditorPane
    {
        private void EnsureDocument(UIApplication app)
        {
            // The application is refreshed on every call, even when the document is unchanged, so
            // later handlers use the latest UIApplication.
            _uiapp = app;

            Autodesk.Revit.DB.Document currentDocument = app.ActiveUIDocument?.Document;
            if (ElementEditorContext.IsSameDocument(currentDocument, _document))
            {
                // Same document: the loaded model and selection are kept as they are.
                return;
            }

            _document = currentDocument;
            // Requests queued for the previous document are cancelled before the new one is
            // adopted, so they do not run against it.
            _revitRequests.CancelPending();
            IsEnabled = SOLRONIXAccess.IsAvailable;
            // Without an active UI document no selector exists; PrepareRevitExecution creates one
            // lazily before the next dispatched action.
            ElementSelector = currentDocument == null
                ? null
                : new ElementSelector(app.ActiveUIDocument, notMapping: true);
            ClearModel("active document changed");
        }

        private void ClearModel(string reason)
        {
            bool hadModel = _viewModel != null;
            Logger.Write(
                $"Element editor model cleared: reason={reason}, hadModel={hadModel}.",
                LogLevel.Debug);
            ClearSelectedElementModel();
            // Resetting the signature makes the next RefreshCurrentSelectionInfo treat the
            // selection as changed, so it reloads even when the same ids stay selected.
            _currentSelectionSignature = null;
            ClearCurrentSelectionCheckInfo();
        }

        public static void NotifyDocumentChanged(Autodesk.Revit.DB.Document document)
        {
            ElementEditorPane instance = Instance;
            // Changes raised while one of the pane's own requests is running are ignored, so the
            // pane's own writes do not clear the model it is editing.
            if (instance == null ||
                instance.IsExecutingRevitRequest ||
                !ElementEditorContext.IsSameDocument(instance._document, document))
            {
                return;
            }

            instance._revitRequests.CancelPending();
            instance.ClearModel("non-visual DocumentChanged");
            // The selector is dropped here and recreated lazily by PrepareRevitExecution or
            // RefreshCurrentSelectionInfo.
            instance.ElementSelector = null;
        }

        public static void NotifyDocumentClosing(Autodesk.Revit.DB.Document document)
        {
            if (Instance == null || !ElementEditorContext.IsSameDocument(Instance._document, document))
            {
                return;
            }

            Instance._revitRequests.CancelPending();
            Instance.ClearModel("document closing");
            Instance.ElementSelector = null;
            Instance._document = null;
        }

        private void PrepareRevitExecution(UIApplication app)
        {
            _uiapp = app;
            if (ElementSelector == null)
            {
                ElementSelector = new ElementSelector(app.ActiveUIDocument, notMapping: true);
            }
        }

        public static void Shutdown()
        {
            if (Instance == null)
            {
                return;
            }

            // The pane is hidden only when the application is known and the pane is registered.
            if (Instance._uiapp != null && DockablePane.PaneExists(PaneId))
            {
                Instance._uiapp.GetDockablePane(PaneId).Hide();
            }

            Instance._revitRequests?.CancelPending();
            // The handler is unhooked before the request handlers are disposed, so late write
            // results are not delivered to a pane being torn down.
            Instance._mappingService.WriteCompleted -= Instance.MappingService_WriteCompleted;
            Instance._parameterCatalogRequest?.Dispose();
            Instance._revitRequests?.Dispose();
            Instance.ClearModel("runtime stopped");
            Instance.ElementSelector = null;
            Instance._document = null;
            Instance._uiapp = null;
            Instance.DataContext = null;
            // With Instance null, every static entry point of the pane returns early.
            Instance = null;
        }

        public void RequestParameterCatalog(ElementEditorViewModel model,
            Autodesk.Revit.DB.Element element)
        {
            _parameterCatalogRequest.Request(element, catalog =>
            {
                // If the user moved to another element before the catalog arrived, _viewModel has
                // been replaced, and the stale catalog is dropped.
                if (ReferenceEquals(_viewModel, model))
                {
                    model.SetParameterCatalog(catalog);
                }
            });
        }
    }
}
