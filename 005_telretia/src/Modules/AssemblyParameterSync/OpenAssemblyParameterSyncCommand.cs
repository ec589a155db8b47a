/*
 * Opens the synchronization dialog for the active project after checking that the current user's
 * stored settings can be read, and reports through the localized message which stage failed.
 */
using System;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using telretia.Core;
using telretia.Modules.AssemblyParameterSync.Windows;

namespace telretia.Modules.AssemblyParameterSync
{
    /// <summary>
    /// Opens the user-facing assembly parameter synchronization dialog.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Unused parameter", Justification = "Required by the Revit API")]
    [Transaction(TransactionMode.Manual)]
    public class OpenAssemblyParameterSyncCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elementSet)
        {
            // A null scope cancels the command without touching the document; the scope is
            // disposed when Execute returns.
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope == null)
                return Result.Cancelled;

            var settingsLoaded = false;
            try
            {
                var uiApplication = commandData.Application;
                var document = uiApplication.ActiveUIDocument?.Document;
                // Family documents are excluded; only project documents open the dialog.
                if (document == null || document.IsFamilyDocument)
                    return Result.Cancelled;

                // Both results are discarded: the calls run for their exceptions, so damaged or
                // duplicated settings stop the command before any window is built.
                AssemblyParameterSyncStorage.LoadSelectedParameterKeys(document);
                AssemblyParameterSyncStorage.LoadEnabled(document);
                var parameters = AssemblyParameterSyncService.CreateParameterViewModels(document);
                var window = new AssemblyParameterSyncWindow(document, parameters);
                // Set only after the window is built, so failures while loading, listing
                // parameters or constructing the window report the settings-load message, and
                // later ones the general failure message.
                settingsLoaded = true;

                var helper = new WindowInteropHelper(window);
                // Owning the dialog by the Revit main window keeps it modal over Revit.
                helper.Owner = uiApplication.MainWindowHandle;
                window.ShowDialog();

                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                message = i18n.GetString(settingsLoaded
                    ? "AssemblyParameterSync_CommandFailed"
                    : "AssemblyParameterSync_SettingsLoadFailed");
                return Result.Failed;
            }
        }
    }
}
