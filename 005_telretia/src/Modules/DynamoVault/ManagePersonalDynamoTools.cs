/*
 * Revit external command that opens the personal tools window as a modeless window for the current
 * user, offered only while TelretiaRuntime reports itself active.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Modules.DynamoVault.Windows;
using System;

namespace telretia.Modules.DynamoVault;

[Transaction(TransactionMode.Manual)]
public sealed class ManagePersonalDynamoTools : IExternalCommand, IExternalCommandAvailability
{
    public bool IsCommandAvailable(
        UIApplication application,
        CategorySet categories)
    {
        return TelretiaRuntime.IsActive;
    }

    public Result Execute(
        ExternalCommandData data,
        ref string message,
        ElementSet elements)
    {
        // A null operation ends the command as cancelled without opening anything; the using
        // disposes the operation when Execute returns.
        using var command = TelretiaRuntime.EnterOperation();

        if (command is null)
        {
            return Result.Cancelled;
        }

        try
        {
            ModelessWindowManager.Show(
                () => new PersonalToolsWindow(
                    data.Application.Application.Username),
                ModelessWindowCloseTrigger.AddinShutdown);

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Failures are shown through PersonalDynamoCommand.ShowFailure and reported to Revit
            // as Failed instead of being thrown.
            PersonalDynamoCommand.ShowFailure(ex);

            return Result.Failed;
        }
    }
}
