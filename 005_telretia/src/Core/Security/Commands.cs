/*
 * Four Revit external commands: open the licence manager, open the bug report window, check for
 * installer updates and open the add-in folder. Each one first asks TelretiaRuntime.EnterOperation for
 * an operation and returns Cancelled when it gets null. A failure is logged and returned as Failed
 * with a translated message for Revit to show. The update check runs later on the dispatcher and
 * is handed to TelretiaRuntime.Track.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Security;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace telretia.Core.Security
{
    [Transaction(TransactionMode.Manual)]
    public class OpenLicenseManager : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The using block disposes the operation on every return path, including after a
            // caught exception.
            using (var operation = TelretiaRuntime.EnterOperation())
            {
                if (operation == null)
                {
                    return Result.Cancelled;
                }

                try
                {
                    // The licence update is started here but not awaited; the pending task is
                    // handed to the window instead.
                    var licenseSnapshotTask = LicenseService.UpdateAsync();
                    var window = new telretia.Core.Security.Windows.LicenseManagerWindow(licenseSnapshotTask);
                    window.ShowDialog();
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    Logger.Write("Opening the license manager window failed.", LogLevel.Error);
                    Logger.Write(ex, LogLevel.Error);
                    message = "LicenseManager_DisplayFailed".Translate();
                    return Result.Failed;
                }
            }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenBugReport : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (var operation = TelretiaRuntime.EnterOperation())
            {
                if (operation == null)
                {
                    return Result.Cancelled;
                }

                try
                {
                    var window = new telretia.Core.Security.Windows.BugReportWindow();
                    window.ShowDialog();
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    Logger.Write("Opening the bug report window failed.", LogLevel.Error);
                    Logger.Write(ex, LogLevel.Error);
                    message = "BugReport_OpenFailed".Translate();
                    return Result.Failed;
                }
            }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class CheckForUpdates : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (var operation = TelretiaRuntime.EnterOperation())
            {
                if (operation == null)
                {
                    return Result.Cancelled;
                }

                // CheckAsync is queued on the current dispatcher so Execute returns at once;
                // Unwrap yields the async method's own task, so Track follows the whole check
                // rather than only its scheduling.
                TelretiaRuntime.Track(Dispatcher.CurrentDispatcher.InvokeAsync(CheckAsync).Task.Unwrap());
                return Result.Succeeded;
            }
        }

        private static async Task CheckAsync()
        {
            // CheckAsync enters its own operation, since the command's operation is disposed as
            // soon as Execute returns, before the queued check runs.
            using (var operation = TelretiaRuntime.EnterOperation())
            {
                if (operation == null)
                {
                    return;
                }

                await LicenseService.CheckInstallerUpdatesManuallyAsync();
            }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenAddinFolder : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (var operation = TelretiaRuntime.EnterOperation())
            {
                if (operation == null)
                {
                    return Result.Cancelled;
                }

                try
                {
                    // With UseShellExecute the directory path is opened by the shell rather than
                    // started as a program.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Globals.AddinBaseDirectory,
                        UseShellExecute = true
                    });
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                    message = "AddinFolder_OpenFailed".Translate();
                    return Result.Failed;
                }
            }
        }
    }
}
