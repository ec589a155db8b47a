/*
 * Connects assembly parameter syncing to the module host at order 80: queued work runs on idle,
 * and document changes reach the sync service unless LrpsAutomaticParameterService reports them as
 * its automatic transaction.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Modules.LRPS;

namespace telretia.Modules.AssemblyParameterSync
{
    internal sealed class AssemblyParameterSyncModule : TelretiaModule
    {
        internal override int Order => 80;

        internal override void OnIdling(UIApplication application)
        {
            AssemblyParameterSyncService.ProcessPendingChanges(application);
        }

        internal override void OnDocumentChanged(DocumentChangedEventArgs e)
        {
            if (LrpsAutomaticParameterService.IsAutomaticTransaction(e)) return;
            AssemblyParameterSyncService.HandleDocumentChanged(e);
        }

        internal override void Shutdown()
        {
            // Shutdown discards all pending sync state held by the service.
            AssemblyParameterSyncService.ClearAll();
        }
    }
}
