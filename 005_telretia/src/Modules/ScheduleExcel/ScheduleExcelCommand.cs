/*
 * Runs one command on the active schedule view: it asks whether to export an editable workbook,
 * export a formatted one, or import a workbook, and dispatches to the matching path. Export builds
 * the sheet in a memory buffer under a progress scope and only then writes the file. Import reads
 * the chosen workbook, finds the sheet belonging to this schedule and hands it to
 * ScheduleExcelImport.Apply, whose result drives the log entry, the return value and the final
 * report. Any unexpected exception is caught once in Execute and shown as a generic failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Notifications;

namespace telretia.Modules.ScheduleExcel
{
    /// <summary>
    /// Exports the active schedule to an Excel workbook and re-imports such a
    /// workbook into the same schedule.
    ///
    /// Imported values are applied to the model in one step; problems are
    /// reported to the user afterwards.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ScheduleExcelCommand : IExternalCommand
    {
        /// <summary>
        /// Upper bound of problems listed individually after an import; the
        /// rest is summarised, so a workbook unrelated to the model stays
        /// readable.
        /// </summary>
        const int MaxListedProblems = 15;

        /// <summary>
        /// The command is available for schedule views that are not templates.
        /// Title-block revision schedules are excluded because Revit derives
        /// their rows from the placed title blocks: cells can be edited in them
        /// but never added or deleted, so Excel has nothing to offer them.
        /// Internal keynote schedules are excluded as well.
        /// </summary>
        internal static bool IsAvailable(View view)
        {
            return view is ViewSchedule schedule
                && !schedule.IsTemplate
                && !schedule.IsTitleblockRevisionSchedule
                && !schedule.IsInternalKeynoteSchedule;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Entered before anything else and held for the whole command; when it returns null
            // the command ends as Cancelled without showing any UI.
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope == null) return Result.Cancelled;

            var uiDocument = commandData.Application.ActiveUIDocument;
            // Availability is checked again here, so running the command while a non-schedule
            // view, a template or an excluded schedule is active cancels quietly.
            if (uiDocument?.ActiveView is not ViewSchedule schedule || !IsAvailable(schedule))
            {
                return Result.Cancelled;
            }
            var document = uiDocument.Document;
            // The Revit main window handle is passed to the file dialogs as their owner.
            var owner = commandData.Application.MainWindowHandle;

            try
            {
                // CommandLink1 and CommandLink2 both export and differ only in the editable flag;
                // CommandLink3 imports, and Cancel or closing the dialog falls through to default.
                switch (AskAction(document, schedule))
                {
                    case TaskDialogResult.CommandLink1:
                        return Export(document, schedule, true, owner);
                    case TaskDialogResult.CommandLink2:
                        return Export(document, schedule, false, owner);
                    case TaskDialogResult.CommandLink3:
                        return Import(document, schedule, owner);
                    default:
                        return Result.Cancelled;
                }
            }
            catch (Exception ex)
            {
                // Cancellations and expected file errors are handled inside Export and Import, so
                // anything arriving here is unexpected; it is logged with the exception and
                // reported without technical detail.
                Logger.Write("Excel transfer of schedule '" + schedule.Name + "' failed.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
                ShowDialog(
                    "ScheduleExcel_Failed".Translate(schedule.Name),
                    "ScheduleExcel_FailedContent".Translate(),
                    TaskDialogIcon.TaskDialogIconError);
                return Result.Cancelled;
            }
        }

        static TaskDialogResult AskAction(Document document, ViewSchedule schedule)
        {
            var dialog = new telretiaDialog("ScheduleExcel_Title".Translate(), "Telretia.ScheduleExcel.Action")
            {
                MainInstruction = "ScheduleExcel_ActionInstruction".Translate(schedule.Name),
                CommonButtons = TaskDialogCommonButtons.Cancel
            };
            dialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink1,
                "ScheduleExcel_ExportEditable".Translate(),
                "ScheduleExcel_ExportEditableHint".Translate());
            dialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink2,
                "ScheduleExcel_ExportFormatted".Translate(),
                "ScheduleExcel_ExportFormattedHint".Translate());
            // The import link is left out for a read-only document, so Execute can reach Import
            // only when the model can be changed.
            if (!document.IsReadOnly)
            {
                dialog.AddCommandLink(
                    TaskDialogCommandLinkId.CommandLink3,
                    "ScheduleExcel_Import".Translate(),
                    "ScheduleExcel_ImportHint".Translate());
            }
            return dialog.ShowDialog();
        }

        static Result Export(Document document, ViewSchedule schedule, bool editable, IntPtr owner)
        {
            // Every character Windows forbids in file names becomes an underscore; for example, a
            // schedule named "Doors: Level 1/2" suggests "Doors_ Level 1_2.xlsx".
            var suggestedName = new string(schedule.Name.Select(c =>
                Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".xlsx";
            var path = telretia.Core.Helper.FileDialogHelper.GetSaveFilePath(
                "ScheduleExcel.Export",
                telretia.Core.Helper.FileDialogType.ExcelFile,
                string.Empty, suggestedName, owner);
            if (path == null) return Result.Cancelled;
            // The comparison ignores case, so "Report.XLSX" is kept as is, while "Report" becomes
            // "Report.xlsx" and "Report.csv" becomes "Report.csv.xlsx".
            if (!string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                path += ".xlsx"; // a name typed without extension is no workbook at all
            }

            var stopwatch = Stopwatch.StartNew();
            // Assigned by whichever Create method runs, and read only after both try blocks have
            // succeeded.
            int rows;
            // The workbook is assembled completely in memory before the target
            // file is touched: a cancelled or failed export therefore leaves the
            // file in EXACTLY the state it was in before - not an empty or
            // half-written one.
            using var buffer = new MemoryStream();
            try
            {
                using (var progress = ProgressDialog.Start("ScheduleExcel_Title".Translate()))
                {
                    // Only the editable variant needs the document; the formatted one works from
                    // the schedule alone.
                    var sheet = editable
                        ? ScheduleExcelExport.CreateEditable(document, schedule, progress, out rows)
                        : ScheduleExcelExport.CreateFormatted(schedule, progress, out rows);
                    progress.ReportFinal("ScheduleExcel_ProgressWriteFile".Translate());
                    XlsxFile.Write(buffer, sheet);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancel from the progress dialog arrives as OperationCanceledException; nothing
                // has been written yet, so only a toast is shown. Any other exception propagates
                // to Execute.
                Logger.Write("Excel export of schedule '" + schedule.Name
                    + "' cancelled by the user after " + stopwatch.ElapsedMilliseconds + " ms.", LogLevel.Info);
                ToastService.Show(
                    "ScheduleExcel_Title".Translate(),
                    "ScheduleExcel_ExportCancelled".Translate(schedule.Name),
                    6, ToastKind.Information);
                return Result.Cancelled;
            }

            try
            {
                // Only I/O and access failures are handled here, with a message naming the file;
                // the buffer already holds the complete workbook at this point.
                TextFileHelper.WriteBytesAtomically(path, buffer.ToArray(), backup: true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Write("Writing the Excel export of schedule '" + schedule.Name
                    + "' to '" + path + "' failed: " + ex.Message, LogLevel.Warning);
                ShowDialog(
                    "ScheduleExcel_WriteFailed".Translate(Path.GetFileName(path)),
                    "ScheduleExcel_WriteFailedContent".Translate(),
                    TaskDialogIcon.TaskDialogIconWarning);
                return Result.Cancelled;
            }

            Logger.Write("Schedule '" + schedule.Name + "' exported to Excel ("
                + (editable ? "editable" : "formatted") + "): " + rows + " rows in "
                + stopwatch.ElapsedMilliseconds + " ms.", LogLevel.Info);
            // The toast offers to open the written file through the shell, which starts whatever
            // application is registered for the file type.
            ToastService.Show(
                "ScheduleExcel_Title".Translate(),
                "ScheduleExcel_Exported".Translate(schedule.Name, Path.GetFileName(path)),
                6,
                ToastKind.Information,
                "ScheduleExcel_OpenFile".Translate(),
                () => System.Diagnostics.Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));
            return Result.Succeeded;
        }

        static Result Import(Document document, ViewSchedule schedule, IntPtr owner)
        {
            var path = telretia.Core.Helper.FileDialogHelper.GetOpenFilePath(
                "ScheduleExcel.Import",
                telretia.Core.Helper.FileDialogType.ExcelFile,
                string.Empty, owner);
            if (path == null) return Result.Cancelled;

            var stopwatch = Stopwatch.StartNew();
            ScheduleExcelImportResult result;
            // The progress scope spans reading, sheet lookup and applying values, so a single
            // cancel covers the whole import.
            using (var progress = ProgressDialog.Start("ScheduleExcel_Title".Translate()))
            {
                try
                {
                    // Reading and parsing the file is part of the visible work, so
                    // it is covered as well - a large or network-hosted workbook
                    // can otherwise appear to hang before any value is prepared.
                    progress.Report("ScheduleExcel_ProgressReadFile".Translate());
                    IReadOnlyList<XlsxSheetValues> sheets;
                    try
                    {
                        // Read through a share-permissive handle: Excel keeps an open
                        // workbook locked for WRITING, and ReadAllBytes would fail
                        // ("already in use") instead of reading the last saved state.
                        using (var source = new FileStream(path, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete))
                        {
                            sheets = XlsxFile.Read(source);
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                            || ex is InvalidDataException || ex is XmlException)
                    {
                        // Ends the progress scope before the warning dialog opens; the enclosing
                        // using disposes it again on return. Malformed package or XML content is
                        // reported the same way as an unreadable file instead of reaching
                        // Execute's generic handler.
                        progress.Dispose();
                        Logger.Write("Reading Excel file '" + path + "' for schedule '" + schedule.Name + "' failed: " + ex.Message, LogLevel.Warning);
                        ShowDialog(
                            "ScheduleExcel_ReadFailed".Translate(Path.GetFileName(path)),
                            "ScheduleExcel_ReadFailedContent".Translate(),
                            TaskDialogIcon.TaskDialogIconWarning);
                        return Result.Cancelled;
                    }

                    // FindSheet returns null when no sheet is recognised as an editable export of
                    // this schedule; that case ends here with a warning, and Apply is never
                    // called.
                    var sheetValues = ScheduleExcelImport.FindSheet(sheets, schedule);
                    if (sheetValues == null)
                    {
                        progress.Dispose();
                        Logger.Write("Excel file '" + path + "' contains no editable export of schedule '" + schedule.Name + "'.", LogLevel.Info);
                        ShowDialog(
                            "ScheduleExcel_NoMatchingSheet".Translate(Path.GetFileName(path)),
                            "ScheduleExcel_NoMatchingSheetContent".Translate(schedule.Name),
                            TaskDialogIcon.TaskDialogIconWarning);
                        return Result.Cancelled;
                    }

                    // Apply makes the model changes and reports counts, problems and whether its
                    // changes were committed; everything after the using block works from this
                    // result alone.
                    result = ScheduleExcelImport.Apply(document, schedule, sheetValues, progress);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation may come from reading, sheet lookup or Apply; the progress
                    // scope is ended before the toast is shown.
                    progress.Dispose();
                    Logger.Write("Excel import into schedule '" + schedule.Name + "' cancelled by the user after " + stopwatch.ElapsedMilliseconds + " ms; no values changed.", LogLevel.Info);
                    ToastService.Show(
                        "ScheduleExcel_Title".Translate(),
                        "ScheduleExcel_ImportCancelled".Translate(schedule.Name),
                        6, ToastKind.Information);
                    return Result.Cancelled;
                }
            }
            // Logged as a warning only when values were prepared but not committed, which is the
            // same condition ReportImport treats as an error.
            Logger.Write("Excel import into schedule '" + schedule.Name + "': "
                + result.Rows + " rows, " + result.ChangedValues + " values in "
                + result.ChangedElements + " elements changed, "
                + result.MissingElements + " elements missing, " + result.Problems.Count
                + " values not set, committed=" + result.Committed + ", "
                + stopwatch.ElapsedMilliseconds + " ms.",
                result.ChangedValues > 0 && !result.Committed ? LogLevel.Warning : LogLevel.Info);
            ReportImport(schedule, result);
            // Succeeded only for a committed result; an import that changed nothing, or whose
            // changes were not committed, returns Cancelled.
            return result.Committed ? Result.Succeeded : Result.Cancelled;
        }

        static void ReportImport(ViewSchedule schedule, ScheduleExcelImportResult result)
        {
            // Checked first so that an uncommitted change is never presented as a success or a
            // partial result; the error dialog replaces the summary entirely.
            if (result.ChangedValues > 0 && !result.Committed)
            {
                ShowDialog(
                    "ScheduleExcel_ImportNotCommitted".Translate(schedule.Name),
                    "ScheduleExcel_ImportNotCommittedContent".Translate(),
                    TaskDialogIcon.TaskDialogIconError);
                return;
            }
            var summary = "ScheduleExcel_ImportSummary".Translate(
                result.ChangedValues, result.ChangedElements);
            // A clean import shows the summary only as a toast; any missing element or listed
            // problem switches to a dialog with details.
            if (result.Problems.Count == 0 && result.MissingElements == 0)
            {
                ToastService.Show(
                    "ScheduleExcel_Title".Translate(),
                    summary,
                    6, ToastKind.Information);
                return;
            }

            // Details list the missing-element count first, then at most MaxListedProblems
            // problems, then a remainder line; for example, 3 missing elements and 20 problems
            // give a missing line, 15 problems and a line reporting 5 more.
            var details = new List<string>();
            if (result.MissingElements > 0)
            {
                details.Add("ScheduleExcel_ImportMissing".Translate(result.MissingElements));
            }
            details.AddRange(result.Problems.Take(MaxListedProblems));
            if (result.Problems.Count > MaxListedProblems)
            {
                details.Add("ScheduleExcel_ImportMoreProblems".Translate(result.Problems.Count - MaxListedProblems));
            }
            var dialog = new telretiaDialog("ScheduleExcel_Title".Translate(), "Telretia.ScheduleExcel.ImportResult",
                TaskDialogIcon.TaskDialogIconWarning)
            {
                MainInstruction = "ScheduleExcel_ImportPartial".Translate(schedule.Name),
                MainContent = summary,
                DetailsHeader = "ScheduleExcel_ImportProblems".Translate(),
                DetailsContent = string.Join(Environment.NewLine, details),
                CommonButtons = TaskDialogCommonButtons.Ok
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Shared helper for every single-message outcome; each call uses the same title and dialog
        /// id and offers only an OK button.
        /// </summary>
        static void ShowDialog(string instruction, string content, TaskDialogIcon icon)
        {
            new telretiaDialog("ScheduleExcel_Title".Translate(), "Telretia.ScheduleExcel.Message", icon)
            {
                MainInstruction = instruction,
                MainContent = content,
                CommonButtons = TaskDialogCommonButtons.Ok
            }.ShowDialog();
        }
    }
}
