/*
 * Forwards host events to the work-view preview and to pending view-fit handling, and clears both
 * when a document closes or the add-in shuts down.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using telretia.Core;

namespace telretia.Modules.WorkViews
{
    internal sealed class WorkViewsModule : TelretiaModule
    {
        internal override int Order => 70;

        /// <summary>
        /// On each idle pass, pending view fits run before preview changes.
        /// </summary>
        internal override void OnIdling(UIApplication application)
        {
            WorkViewCommands.ProcessPendingViewFit(application);
            WorkViewPreview.ProcessPendingChanges(application);
        }

        /// <summary>
        /// Any model change, and below any view switch, invalidates that document's preview.
        /// </summary>
        internal override void OnDocumentChanged(DocumentChangedEventArgs e)
        {
            WorkViewPreview.Invalidate(e.GetDocument());
        }

        internal override void OnViewActivated(ViewActivatedEventArgs e)
        {
            WorkViewPreview.Invalidate(e.CurrentActiveView.Document);
        }

        internal override void OnOutputSuppressed(Document document, bool suppressed)
        {
            WorkViewPreview.SetOutputSuppressed(document, suppressed);
        }

        internal override void OnDocumentClosing(Document document)
        {
            WorkViewPreview.Clear(document);
            WorkViewCommands.ClearPendingViewFit(document);
        }

        /// <summary>
        /// Shutdown clears preview state and passes null to ClearPendingViewFit in place of a
        /// document.
        /// </summary>
        internal override void Shutdown()
        {
            WorkViewPreview.Shutdown();
            WorkViewCommands.ClearPendingViewFit(null);
        }
    }
}
