/*
 * Revit command that moves the open schedule to or from an Excel workbook. Execute checks that the
 * active view qualifies, then asks the user to pick an editable export, a formatted export or an
 * import, and runs the matching path. Export builds the whole workbook in memory under a progress
 * dialog and only then writes the file. Import reads the workbook, finds the sheet for this
 * schedule, applies it and reports the outcome as a toast or a dialog. Expected failures each end
 * in their own message and Result.Cancelled; anything else reaches the catch in Execute.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Notifications;

namespace telretia.Modules.ScheduleExcel {
    [Transaction(TransactionMode.Manual)]
    public class ScheduleExcelCommand : IExternalCommand {
        /// <summary>
        /// Caps how many problem lines the import result dialog lists; the rest are summed up in
        /// one extra line.
        /// </summary>
        private const int MaxListedProblems = 15;

        /// <summary>
        /// Only real schedules qualify: templates, titleblock revision schedules and internal
        /// keynote schedules are rejected.
        /// </summary>
        internal static bool IsAvailable(Autodesk.Revit.DB.View view) {
            return view is Autodesk.Revit.DB.ViewSchedule schedule &&
                   !schedule.IsTemplate &&
                   !schedule.IsTitleblockRevisionSchedule &&
                   !schedule.IsInternalKeynoteSchedule;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements) {
            // When no operation handle is returned the command does nothing; otherwise the handle
            // is held until Execute returns.
            using var operation = TelretiaRuntime.EnterOperation();
            if (operation is null) {
                return Result.Cancelled;
            }

            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            // The active view is checked again here because the command can be started without
            // IsAvailable having been applied first.
            if (uiDocument?.ActiveView is not Autodesk.Revit.DB.ViewSchedule schedule || !IsAvailable(schedule)) {
                return Result.Cancelled;
            }

            Autodesk.Revit.DB.Document document = uiDocument.Document;
            // Revit's main window handle becomes the owner of the file dialogs.
            IntPtr owner = commandData.Application.MainWindowHandle;
            try {
                // CommandLink1 is the editable export and CommandLink2 the formatted one; the
                // Cancel button or closing the dialog falls to the default arm.
                return AskAction(document, schedule) switch {
                    TaskDialogResult.CommandLink1 => Export(document, schedule, true, owner),
                    TaskDialogResult.CommandLink2 => Export(document, schedule, false, owner),
                    TaskDialogResult.CommandLink3 => Import(document, schedule, owner),
                    _ => Result.Cancelled
                };
            } catch (Exception exception) {
                // Any exception not handled on the chosen path is logged with its message and full
                // details, then shown as a generic failure.
                Logger.Write($"Excel transfer of schedule '{schedule.Name}' failed.", LogLevel.Error);
                Logger.Write(exception, LogLevel.Error);
                ShowDialog("ScheduleExcel_Failed".Translate(schedule.Name), "ScheduleExcel_FailedContent".Translate(),
                           TaskDialogIcon.TaskDialogIconError);
                return Result.Cancelled;
            }
        }

        private static TaskDialogResult AskAction(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.ViewSchedule schedule) {
            var dialog = new telretiaDialog("ScheduleExcel_Title".Translate(), "Telretia.ScheduleExcel.Action",
                                       TaskDialogIcon.TaskDialogIconNone) {
                MainInstruction = "ScheduleExcel_ActionInstruction".Translate(schedule.Name),
                CommonButtons = TaskDialogCommonButtons.Cancel
            };
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                                  "ScheduleExcel_ExportEditable".Translate(),
                                  "ScheduleExcel_ExportEditableHint".Translate());
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                                  "ScheduleExcel_ExportFormatted".Translate(),
                                  "ScheduleExcel_ExportFormattedHint".Translate());
            // For a read-only document the import link is never added, so CommandLink3 cannot come
            // back from the dialog.
            if (!document.IsReadOnly) {
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3,
                                      "ScheduleExcel_Import".Translate(),
                                      "ScheduleExcel_ImportHint".Translate());
            }

            return dialog.ShowDialog();
        }

        private static Result Export(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.ViewSchedule schedule,
                                     bool editable, IntPtr owner) {
            // Characters that are not allowed in file names become underscores, so "Doors/Level 1"
            // suggests "Doors_Level 1.xlsx".
            string suggested = new string(schedule.Name
                .Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray()) + ".xlsx";
            string? path = FileDialogHelper.GetSaveFilePath("ScheduleExcel.Export", FileDialogType.ExcelFile,
                                                            string.Empty, suggested, owner);
            if (path is null) {
                return Result.Cancelled;
            }

            // The extension check ignores case, so "report.XLSX" is kept as it is, while
            // "report.xls" becomes "report.xls.xlsx".
            if (!string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase)) {
                path += ".xlsx";
            }

            var stopwatch = Stopwatch.StartNew();
            int rows;
            // The workbook is written into memory first, so a cancelled or failed build never
            // touches the file at path.
            using var bytes = new MemoryStream();
            XlsxSheet sheet;
            try {
                // The progress dialog is disposed when this try block ends, before the bytes go to
                // disk.
                using var progress = ProgressDialog.Start("ScheduleExcel_Title".Translate());
                sheet = editable
                    ? ScheduleExcelExport.CreateEditable(document, schedule, progress, out rows)
                    : ScheduleExcelExport.CreateFormatted(schedule, progress, out rows);

                progress.ReportFinal("ScheduleExcel_ProgressWriteFile".Translate());
                XlsxFile.Write(bytes, sheet);
            } catch (OperationCanceledException) {
                Logger.Write($"Excel export of schedule '{schedule.Name}' cancelled by the user after {stopwatch.ElapsedMilliseconds} ms.");
                ToastService.Show("ScheduleExcel_Title".Translate(), "ScheduleExcel_ExportCancelled".Translate(schedule.Name));
                return Result.Cancelled;
            }

            try {
                TextFileHelper.WriteBytesAtomically(path, bytes.ToArray());
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                Logger.Write($"Writing the Excel export of schedule '{schedule.Name}' to '{path}' failed: {exception.Message}",
                             LogLevel.Warning);
                ShowDialog("ScheduleExcel_WriteFailed".Translate(Path.GetFileName(path)),
                           "ScheduleExcel_WriteFailedContent".Translate(), TaskDialogIcon.TaskDialogIconWarning);
                return Result.Cancelled;
            }

            Logger.Write($"Schedule '{schedule.Name}' exported to Excel ({(editable ? "editable" : "formatted")}): {rows} rows in {stopwatch.ElapsedMilliseconds} ms.");
            ToastService.Show("ScheduleExcel_Title".Translate(), "ScheduleExcel_Exported".Translate(schedule.Name, Path.GetFileName(path)),
                              action: "ScheduleExcel_OpenFile".Translate(),
                              actionHandler: () => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));
            return Result.Succeeded;
        }

        private static Result Import(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.ViewSchedule schedule, IntPtr owner) {
            string? path = FileDialogHelper.GetOpenFilePath("ScheduleExcel.Import", FileDialogType.ExcelFile,
                                                            string.Empty, owner);
            if (path is null) {
                return Result.Cancelled;
            }

            var stopwatch = Stopwatch.StartNew();
            ScheduleExcelImportResult result;
            // A single progress dialog covers reading the file, finding the sheet and applying its
            // values.
            using (var progress = ProgressDialog.Start("ScheduleExcel_Title".Translate())) {
                try {
                    progress.Report("ScheduleExcel_ProgressReadFile".Translate());
                    // Shared read: the file may be open for viewing in Excel.
                    IReadOnlyList<XlsxSheetValues> sheets;
                    try {
                        // Other processes may still read, write or delete the file while it is
                        // being read here.
                        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                           FileShare.Read | FileShare.Write | FileShare.Delete)) {
                            sheets = XlsxFile.Read(stream);
                        }
                    } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                                  or InvalidDataException or System.Xml.XmlException) {
                        // Each early exit disposes the progress dialog itself before its message
                        // dialog appears, ahead of the using block's own disposal.
                        progress.Dispose();
                        Logger.Write($"Reading Excel file '{path}' for schedule '{schedule.Name}' failed: {exception.Message}",
                                     LogLevel.Warning);
                        ShowDialog("ScheduleExcel_ReadFailed".Translate(Path.GetFileName(path)),
                                   "ScheduleExcel_ReadFailedContent".Translate(), TaskDialogIcon.TaskDialogIconWarning);
                        return Result.Cancelled;
                    }

                    // A null result means no sheet in the workbook belongs to this schedule, so
                    // nothing is applied.
                    XlsxSheetValues? values = ScheduleExcelImport.FindSheet(sheets, schedule);
                    if (values is null) {
                        progress.Dispose();
                        Logger.Write($"Excel file '{path}' contains no editable export of schedule '{schedule.Name}'.");
                        ShowDialog("ScheduleExcel_NoMatchingSheet".Translate(Path.GetFileName(path)),
                                   "ScheduleExcel_NoMatchingSheetContent".Translate(schedule.Name),
                                   TaskDialogIcon.TaskDialogIconWarning);
                        return Result.Cancelled;
                    }

                    // The returned result carries the row, value and element counts, the missing
                    // elements, the problem texts and whether the changes were committed.
                    result = ScheduleExcelImport.Apply(document, schedule, values, progress);
                } catch (OperationCanceledException) {
                    progress.Dispose();
                    Logger.Write($"Excel import into schedule '{schedule.Name}' cancelled by the user after {stopwatch.ElapsedMilliseconds} ms; no values changed.");
                    ToastService.Show("ScheduleExcel_Title".Translate(), "ScheduleExcel_ImportCancelled".Translate(schedule.Name));
                    return Result.Cancelled;
                }
            }

            // The log entry is a warning only when values were changed but not committed.
            Logger.Write($"Excel import into schedule '{schedule.Name}': {result.Rows} rows, {result.ChangedValues} values in {result.ChangedElements} elements changed, {result.MissingElements} elements missing, {result.Problems.Count} values not set, committed={result.Committed}, {stopwatch.ElapsedMilliseconds} ms.",
                         result.ChangedValues > 0 && !result.Committed ? LogLevel.Warning : LogLevel.Info);
            ReportImport(schedule, result);
            // The command's result depends only on Committed, not on whether any problems were
            // reported.
            return result.Committed ? Result.Succeeded : Result.Cancelled;
        }

        /// <summary>
        /// There are three outcomes: an error dialog when changes were not committed, a plain toast
        /// when nothing went wrong, or a warning dialog that lists the problems.
        /// </summary>
        private static void ReportImport(Autodesk.Revit.DB.ViewSchedule schedule, ScheduleExcelImportResult result) {
            // Changed but uncommitted values take priority, so no summary or problem list is shown
            // in that case.
            if (result.ChangedValues > 0 && !result.Committed) {
                ShowDialog("ScheduleExcel_ImportNotCommitted".Translate(schedule.Name),
                           "ScheduleExcel_ImportNotCommittedContent".Translate(), TaskDialogIcon.TaskDialogIconError);
                return;
            }

            string summary = "ScheduleExcel_ImportSummary".Translate(result.ChangedValues, result.ChangedElements);
            if (result.Problems.Count == 0 && result.MissingElements == 0) {
                ToastService.Show("ScheduleExcel_Title".Translate(), summary);
                return;
            }

            // With 2 missing elements and 20 problems, the list holds the missing-elements line,
            // the first 15 problems and a line for the 5 left over, 17 lines in all.
            var listed = new List<string>();
            if (result.MissingElements > 0) {
                listed.Add("ScheduleExcel_ImportMissing".Translate(result.MissingElements));
            }
            listed.AddRange(result.Problems.Take(MaxListedProblems));
            if (result.Problems.Count > MaxListedProblems) {
                listed.Add("ScheduleExcel_ImportMoreProblems".Translate(result.Problems.Count - MaxListedProblems));
            }

            var dialog = new telretiaDialog("ScheduleExcel_Title".Translate(), "Telretia.ScheduleExcel.ImportResult",
                                       TaskDialogIcon.TaskDialogIconWarning) {
                MainInstruction = "ScheduleExcel_ImportPartial".Translate(schedule.Name),
                MainContent = summary,
                DetailsHeader = "ScheduleExcel_ImportProblems".Translate(),
                DetailsContent = string.Join(Environment.NewLine, listed),
                CommonButtons = TaskDialogCommonButtons.Ok
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Shared helper for one-off messages that have only an OK button; every message uses the
        /// same dialog id.
        /// </summary>
        private static void ShowDialog(string instruction, string content, TaskDialogIcon icon) {
            new telretiaDialog("ScheduleExcel_Title".Translate(), "Telretia.ScheduleExcel.Message", icon) {
                MainInstruction = instruction,
                MainContent = content,
                CommonButtons = TaskDialogCommonButtons.Ok
            }.ShowDialog();
        }
    }
}
