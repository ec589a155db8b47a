/*
 * Ties the edit-history collector to the add-in lifecycle. The collector starts when the session
 * starts, and the licence state is refreshed whenever the application is idle. On shutdown the
 * collector stops first, and then all service state is cleared.
 */
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.DocumentEditHistory
{
    internal sealed class DocumentEditHistoryModule : TelretiaModule
    {
        internal override int Order => 100;
        internal override bool RequestsUnattendedRun => DocumentEditHistoryCollector.IsRequested;
        internal override bool SupportsUnattendedRun => true;
        internal override void StartSession(UIApplication application)
        {
            DocumentEditHistoryCollector.Start();
        }
        internal override void OnIdling(UIApplication application) => DocumentEditHistoryService.UpdateLicenseState();
        internal override void Shutdown()
        {
            DocumentEditHistoryCollector.Shutdown();
            DocumentEditHistoryService.ClearAll();
        }
    }
}
