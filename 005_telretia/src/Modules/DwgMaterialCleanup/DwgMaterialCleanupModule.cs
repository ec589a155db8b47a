/*
 * Forwards host events to DwgMaterialCleanupService: document changes queue new DWG imports with
 * their placeholder materials, idle time runs the deletion, and closing a document or shutting
 * down discards queued work so no closed document stays referenced.
 */
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Settings;

namespace telretia.Modules.DwgMaterialCleanup
{
    internal sealed class DwgMaterialCleanupModule : TelretiaModule
    {
        internal override int Order => 50;

        internal override void OnIdling(UIApplication application)
            => DwgMaterialCleanupService.ProcessPendingChanges(application);

        internal override void OnDocumentChanged(Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
            => DwgMaterialCleanupService.HandleDocumentChanged(e);

        internal override void OnDocumentClosing(Autodesk.Revit.DB.Document document)
            => DwgMaterialCleanupService.Clear(document);

        internal override void Shutdown()
            => DwgMaterialCleanupService.ClearAll();
    }
}
