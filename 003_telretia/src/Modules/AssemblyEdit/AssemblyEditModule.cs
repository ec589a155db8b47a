/*
 * Forwards the add-in's application and document events to AssemblyEditService. It refreshes a
 * document on initialisation and after a successful open, passes on change events and idle time,
 * and brackets central updates. It clears one document's state when that document closes, and
 * clears all state when the module is switched off in settings or the add-in shuts down.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Settings;
using Settings = telretia.Core.Settings.Settings;

namespace telretia.Modules.AssemblyEdit
{
    /// <summary>
    /// Synchronizes assembly codes and member parameter values.
    /// </summary>
    internal sealed class AssemblyEditModule : TelretiaModule
    {
        internal override int Order => 40;

        internal override void InitializeDocument(Document document)
        {
            AssemblyEditService.Refresh(document);
        }

        internal override void OnIdling(UIApplication application)
        {
            AssemblyEditService.ProcessPendingChanges(application);
        }

        internal override void OnDocumentOpened(DocumentOpenedEventArgs e)
        {
            // Opens that did not succeed are not refreshed.
            if (e.Status == RevitAPIEventStatus.Succeeded)
            {
                AssemblyEditService.Refresh(e.Document);
            }
        }

        internal override void OnDocumentChanged(DocumentChangedEventArgs e)
        {
            AssemblyEditService.HandleDocumentChanged(e);
        }

        internal override void OnDocumentClosing(Document document)
        {
            AssemblyEditService.Clear(document);
        }

        internal override void OnCentralUpdateStarting(Document document)
        {
            AssemblyEditService.BeginCentralUpdate(document);
        }

        /// <summary>
        /// The synchronized and succeeded flags are ignored, so EndCentralUpdate runs whatever the
        /// outcome.
        /// </summary>
        internal override void OnCentralUpdateFinished(
            Document document,
            bool synchronized,
            bool succeeded)
        {
            AssemblyEditService.EndCentralUpdate(document);
        }

        internal override void OnSettingsChanged()
        {
            // Switching the module off clears all state, while switching it back on triggers
            // nothing here.
            if (!Settings.ModuleAssemblyEditActive.Value)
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
