/*
 * Connects the assembly parameter sync service to the module lifecycle: document changes go to the
 * service, queued work runs on idling, and all its state is cleared at shutdown.
 */
using System.Threading.Tasks;using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Modules.LRPS;
using telretia.UI;
using telretia.UI.RevitExtensions;

namespace telretia.Modules.AssemblyParameterSync;internal sealed class AssemblyParameterSyncModule : TelretiaModule
{
    internal override int Order => 80;

    internal override void OnIdling(UIApplication application)
    {
        AssemblyParameterSyncService.ProcessPendingChanges(application);
    }

    internal override void OnDocumentChanged(DocumentChangedEventArgs e)
    {
        // Changes made by LRPS automatic transactions are not passed to the sync service.
        if (!LrpsAutomaticParameterService.IsAutomaticTransaction(e))
            AssemblyParameterSyncService.HandleDocumentChanged(e);
    }

    internal override void Shutdown()
    {
        AssemblyParameterSyncService.ClearAll();
    }
}
