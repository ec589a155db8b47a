/*
 * Opens the settings dialog modally as a Revit command, holding the runtime operation scope for
 * the whole time the dialog is open and turning any exception into a logged, failed result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core.Settings.Windows;

namespace telretia.Core.Settings
{
    [Transaction(TransactionMode.Manual)]
    public class OpenSettings : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using IDisposable _ = TelretiaRuntime.EnterOperation();
            // A null scope cancels the command before any window is created.
            if (_ == null)
                return Result.Cancelled;

            try
            {
                var settingsWindow = new SettingsWindow();
                settingsWindow.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Logger.Write("Opening the settings window failed.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
                // Revit shows this message to the user when Failed is returned.
                message = "Settings_OpenFailed".Translate();
                return Result.Failed;
            }
        }
    }
}
