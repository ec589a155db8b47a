/*
 * Connects the edit-history feature to the add-in's module lifecycle and Revit events. Session
 * start and document open prepare the collector, while idle, change and selection events drive
 * selection work only when the collector is not active.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using telretia.Core.Helper.Revit;
using telretia.Modules.DocumentEditHistory;

namespace telretia.Modules.DocumentEditHistory;

internal sealed class DocumentEditHistoryModule : telretia.Core.TelretiaModule {
    internal override int Order => 100;
    /// <summary>
    /// An unattended run is requested whenever the collector reports a pending request.
    /// </summary>
    internal override bool RequestsUnattendedRun => DocumentEditHistoryCollector.IsRequested;
    internal override bool SupportsUnattendedRun => true;

    internal override void StartSession(UIApplication application) => DocumentEditHistoryCollector.Start();
    internal override void InitializeDocument(Document document) => DocumentEditHistoryCollector.PrepareFolder(document);
    internal override void OnDocumentOpened(DocumentOpenedEventArgs e) =>
        DocumentEditHistoryCollector.PrepareFolder(e.Document);

    internal override void OnIdling(UIApplication application) {
        // Pending selection work runs only while the collector is inactive and UpdateLicenseState
        // returns true.
        if (!DocumentEditHistoryCollector.IsActive &&
            DocumentEditHistoryService.UpdateLicenseState())
            DocumentEditHistorySelectionService.ProcessPendingSelection(application);
    }

    internal override void OnDocumentChanged(DocumentChangedEventArgs e) {
        if (!DocumentEditHistoryCollector.IsActive) {
            DocumentEditHistorySelectionService.RequestRefresh(e.GetDocument());
        }
    }

    internal override void OnSelectionChanged(SelectionChangedEventArgs e) {
        if (!DocumentEditHistoryCollector.IsActive)
            DocumentEditHistorySelectionService.HandleSelectionChanged(e);
    }

    internal override void Shutdown() {
        // The collector is shut down before the shared service state is cleared.
        DocumentEditHistoryCollector.Shutdown();
        DocumentEditHistoryService.ClearAll();
    }
}
