/*
 * Opens the graph window for the active document as a modeless window. The window is built through
 * a factory and is tied to close triggers for document change, document closing and add-in
 * shutdown.
 */
using System;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

using telretia.Core;

namespace telretia.Modules.DynamoVault
{
    [Transaction(TransactionMode.Manual)]
    public class ImportDynamoGraph : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elementSet)
        {
            using IDisposable activity = TelretiaRuntime.EnterOperation();
            if (activity == null)
                return Result.Cancelled;

            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            if (uiDocument == null)
            {
                // Without an active document, the command fails with a localized message that is
                // also logged.
                message = i18n.GetString("DynamoVault.NoActiveDocument");
                Logger.Write(message, LogLevel.Warning, nameof(Execute));
                return Result.Failed;
            }

            try
            {
                bool isNewWindow = ModelessWindowManager.Show(
                    () => new Windows.DynamoVaultWindow(uiDocument.Document),
                    ModelessWindowCloseTrigger.DocumentChanged | ModelessWindowCloseTrigger.DocumentClosing | ModelessWindowCloseTrigger.AddinShutdown,
                    uiDocument.Document);
                // Logging happens only when Show reports true; any exception becomes Failed with
                // its own message.
                if (isNewWindow)
                    Logger.Write("DynamoVault modeless window opened.", LogLevel.Info, nameof(Execute));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error, nameof(Execute));
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
