/*
 * Builds and shows a Revit TaskDialog for a model-check outcome. Title, instruction, icon and
 * buttons are chosen by ParsingErrorType, and localized defaults fill only the texts the caller
 * left null. An optional footer becomes a hyperlink. The dialog's response is logged and returned,
 * except that the proceed command link is reported as Retry. Any exception is logged and yields
 * None.
 */
namespace SOLRONIX.UI.Dialogs;

using System;
using Autodesk.Revit.UI;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using static SOLRONIX.Export.Pcf.PcfBuilder;

internal static class ModelCheckDialog
{
    public static TaskDialogResult Show(
        ParsingErrorType errorType,
        string? title = null,
        string? mainInstruction = null,
        bool activateFooter = false,
        string? footerText = null,
        string footerUrl = "https://vendor.example/kontakt/")
    {
        try
        {
            var proceedLabel = LocalizationService.GetString("WeiterButton");
            // When no title is given, the constructor uses the Okay default. Each case below
            // overwrites the title only while title is null, so an errorType outside the three
            // cases keeps this title and gets no icon or buttons here.
            var dlg = new TaskDialog(title ?? LocalizationService.GetString("Default_Title_Okay"));
            if (mainInstruction is not null)
                dlg.MainInstruction = mainInstruction;

            switch (errorType)
            {
                case ParsingErrorType.Error:
                    if (title == null)
                        dlg.Title = LocalizationService.GetString("Default_Title_Error");
                    if (mainInstruction == null)
                        dlg.MainInstruction = LocalizationService.GetString("Default_Instruction_Error");
                    dlg.MainIcon = TaskDialogIcon.TaskDialogIconError;
                    // Error offers no proceed link, only Cancel.
                    dlg.CommonButtons = TaskDialogCommonButtons.Cancel;
                    break;

                case ParsingErrorType.Warning:
                    if (title == null)
                        dlg.Title = LocalizationService.GetString("Default_Title_Warning");
                    if (mainInstruction == null)
                        dlg.MainInstruction = LocalizationService.GetString("Default_Instruction_Warning");
                    dlg.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
                    dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, proceedLabel);
                    dlg.CommonButtons = TaskDialogCommonButtons.Cancel;
                    break;

                // Okay adds the proceed link but no Cancel button.
                case ParsingErrorType.Okay:
                    if (title == null)
                        dlg.Title = LocalizationService.GetString("Default_Title_Okay");
                    if (mainInstruction == null)
                        dlg.MainInstruction = LocalizationService.GetString("Default_Instruction_Okay");
                    dlg.MainIcon = TaskDialogIcon.TaskDialogIconInformation;
                    dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, proceedLabel);
                    break;
            }

            // The footer needs both the flag and a non-empty URL. footerText becomes the link
            // label, falling back to a localized default.
            if (activateFooter && !string.IsNullOrEmpty(footerUrl))
            {
                var label = footerText ?? LocalizationService.GetString("DefaultFooterText");
                dlg.FooterText = $"<a href=\"{footerUrl}\">{label}</a>";
            }

            var result = dlg.Show();

            // Clicking the proceed link returns Retry, not CommandLink1. Every other response,
            // such as Cancel or closing the dialog, is returned unchanged.
            if (result == TaskDialogResult.CommandLink1)
            {
                Logger.Write(
                    "User clicked 'Continue'.",
                    LogLevel.Info);

                return TaskDialogResult.Retry;
            }

            Logger.Write(
                    $"Check dialog closed. Response={result}.",
                    LogLevel.Info);

            return result;
        }
        catch (Exception ex)
        {
            Logger.Write(
                ex,
                LogLevel.Error);
            // None is returned whenever building or showing the dialog threw.
            return TaskDialogResult.None;
        }
    }
}
