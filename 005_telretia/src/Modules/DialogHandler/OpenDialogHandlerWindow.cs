/*
 * Adds a Revit command that opens the dialog-handler window as a modal dialog, cancels when
 * TelretiaRuntime.EnterOperation returns null, and reports any exception back to Revit as a failure.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Modules.DialogHandler.Windows;

namespace telretia.Modules.DialogHandler;

[Transaction(TransactionMode.Manual)]
public class OpenDialogHandlerWindow : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using var operation = TelretiaRuntime.EnterOperation();
        if (operation == null) return Result.Cancelled;
        try
        {
            var dialogHandlerWindow = new DialogHandlerWindow();
            dialogHandlerWindow.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
            // The message is passed back to Revit through the ref parameter along with
            // Result.Failed.
            message = ex.Message;
            return Result.Failed;
        }
    }
}
