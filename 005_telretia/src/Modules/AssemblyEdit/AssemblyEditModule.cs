/*
 * Passes host lifecycle events on to AssemblyEditService. Document opening and initialization
 * refresh its state, changes are recorded as they happen and processed during idling, and closing
 * clears the document's state. Central updates are wrapped in Begin and End calls, and both
 * deactivating the module setting and shutdown clear all state.
 */
using telretia.Core;

namespace telretia.Modules.AssemblyEdit
{
    internal sealed class AssemblyEditModule : TelretiaModule
    {
        internal override int Order => 40;

        internal override void InitializeDocument(Autodesk.Revit.DB.Document document)
        {
            AssemblyEditService.Refresh(document);
        }

        internal override void OnIdling(Autodesk.Revit.UI.UIApplication application)
        {
            AssemblyEditService.ProcessPendingChanges(application);
        }

        internal override void OnDocumentOpened(Autodesk.Revit.DB.Events.DocumentOpenedEventArgs e)
        {
            // Only successful opens trigger a refresh.
            if (e.Status == Autodesk.Revit.DB.Events.RevitAPIEventStatus.Succeeded)
            {
                AssemblyEditService.Refresh(e.Document);
            }
        }

        internal override void OnDocumentChanged(Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            AssemblyEditService.HandleDocumentChanged(e);
        }

        internal override void OnDocumentClosing(Autodesk.Revit.DB.Document document)
        {
            AssemblyEditService.Clear(document);
        }

        internal override void OnCentralUpdateStarting(Autodesk.Revit.DB.Document document)
        {
            AssemblyEditService.BeginCentralUpdate(document);
        }

        internal override void OnCentralUpdateFinished(Autodesk.Revit.DB.Document document, bool synchronized, bool succeeded)
        {
            // End is called whatever the synchronized and succeeded flags are, so every Begin gets
            // a matching End.
            AssemblyEditService.EndCentralUpdate(document);
        }

        internal override void OnSettingsChanged()
        {
            // Only deactivation clears state here; reactivating does not trigger a refresh.
            if (!telretia.Core.Settings.Settings.ModuleAssemblyEditActive.Value)
            {
                AssemblyEditService.ClearAll();
            }
        }

        internal override void Shutdown()
        {
            AssemblyEditService.ClearAll();
        }
    }
}
