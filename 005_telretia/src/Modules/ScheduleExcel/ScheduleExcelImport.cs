/*
 * Finds the worksheet that belongs to a schedule and writes its edited cells back to the model.
 * Header names in row 2 are matched to schedule fields by name. Each data row from row 5 names an
 * element by unique id in column 1. Every cell is compared through its field, and accepted changes
 * are pooled by key. This lets cells from several rows that reach the same parameter be merged, or
 * be reported as a conflict instead of written. All pooled changes are then applied in one
 * transaction, which is rolled back on cancellation or when nothing changed.
 */
namespace telretia.Modules.ScheduleExcel;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using telretia.Core;
using telretia.Core.Helper.Revit;

/// <summary>Applies one value per element and field from a previously generated workbook.</summary>
internal static class ScheduleExcelImport
{
    /// <summary>
    /// Returns null when no sheet carries the schedule's unique id in its first cell.
    /// </summary>
    internal static XlsxSheetValues? FindSheet(IEnumerable<XlsxSheetValues> sheets, ViewSchedule schedule)
        => sheets.FirstOrDefault(sheet => sheet[1, 1] as string == schedule.UniqueId);

    /// <summary>Compares every row of the sheet and commits all changed values in one transaction.</summary>
    internal static ScheduleExcelImportResult Apply(
        Document document, ViewSchedule schedule, XlsxSheetValues sheet, ProgressDialog progress)
    {
        var byName = ScheduleExcelField.Load(document, schedule).ToDictionary(field => field.Name, StringComparer.Ordinal);
        var columns = new List<(int Column, ScheduleExcelField Field)>();
        for (var column = 3; column <= sheet.LastColumn; column++)
            if (sheet[2, column] is string name && byName.TryGetValue(name, out var field))
                columns.Add((column, field));

        var result = new ScheduleExcelImportResult();
        // Keyed by ScheduleExcelChange.Key, so that separate cells resolving to the same key share
        // one PendingChange.
        var changes = new Dictionary<(long, long), PendingChange>();
        var compareText = StringTranslationExtensions.Translate("ScheduleExcel_ProgressCompare");
        for (var row = 5; row <= sheet.LastRow; row++)
        {
            progress.Report(compareText, row - 5, sheet.LastRow - 5 + 1);
            // Rows without an id are skipped and not counted.
            if (sheet[row, 1] is not string id || id.Length is 0) continue;
            result.Rows++;
            var element = document.GetElement(id);
            if (element is null)
            {
                result.MissingElements++;
                continue;
            }
            foreach (var (column, field) in columns)
            {
                var cell = sheet[row, column];
                var status = field.Compare(element, cell, out var change);
                if (status is not ScheduleExcelWriteResult.Changed)
                {
                    // Only invalid values are reported. Unchanged and not-editable cells are
                    // skipped silently.
                    if (status is ScheduleExcelWriteResult.InvalidValue)
                        result.Problems.Add(StringTranslationExtensions.Translate("ScheduleExcel_ProblemInvalid", Label(element), field.Field.ColumnHeading, Text(cell)));
                    continue;
                }
                // A later cell with the same key is merged and does not start a second write.
                if (changes.TryGetValue(change!.Key, out var pending)) pending.Add(change, Text(cell));
                else changes[change.Key] = new PendingChange(change, field, Text(cell));
            }
        }

        // With no changes, no transaction is opened at all.
        if (changes.Count is 0) return result;
        var transaction = new Transaction(document, StringTranslationExtensions.Translate("ScheduleExcel_ImportTransaction"));
        try
        {
            transaction.Start();
            try
            {
                ApplyChanges(changes.Values, result, progress);
                if (result.ChangedValues > 0) progress.ReportFinal(StringTranslationExtensions.Translate("ScheduleExcel_ProgressCommit"));
            }
            catch (OperationCanceledException)
            {
                // A cancellation raised during applying undoes every value already set before it
                // propagates.
                transaction.RollBack();
                throw;
            }
            // When every change conflicted or failed, rolling back avoids leaving an empty undo
            // step.
            if (result.ChangedValues == 0)
            {
                transaction.RollBack();
                return result;
            }
            result.Committed = transaction.Commit() == TransactionStatus.Committed;
            return result;
        }
        finally { transaction.Dispose(); }
    }

    private static void ApplyChanges(ICollection<PendingChange> changes, ScheduleExcelImportResult result, ProgressDialog progress)
    {
        var affected = new HashSet<long>();
        var index = 0;
        var applyText = StringTranslationExtensions.Translate("ScheduleExcel_ProgressApply");
        foreach (var change in changes)
        {
            progress.Report(applyText, index++, changes.Count);
            var element = change.Change.Parameter.Element;
            var label = change.Field.Field.ColumnHeading;
            // More than one distinct value for the same key is a conflict; none of the values is
            // written.
            if (change.Values.Count > 1)
            {
                result.Problems.Add(StringTranslationExtensions.Translate("ScheduleExcel_ProblemConflict", Label(element), label, string.Join(" / ", change.Values)));
                continue;
            }

            ScheduleExcelWriteResult status;
            try
            {
                status = change.Change.Apply();
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException exception)
            {
                Logger.Write($"Setting '{change.Field.Name}' of element {element.Id.ToLongValue()} from Excel failed: {exception.Message}", LogLevel.Warning);
                status = ScheduleExcelWriteResult.Rejected;
            }

            if (status is ScheduleExcelWriteResult.Changed)
            {
                result.ChangedValues++;
                // Counts distinct element ids, so a type edited through many rows adds one.
                affected.Add(element.Id.ToLongValue());
            }
            else result.Problems.Add(status is ScheduleExcelWriteResult.Blocked
                ? StringTranslationExtensions.Translate("ScheduleExcel_ProblemBlocked", Label(element), label)
                : StringTranslationExtensions.Translate("ScheduleExcel_ProblemRejected", Label(element), label, change.Values[0]));
        }
        result.ChangedElements = affected.Count;
    }

    private static string Label(Element element) => $"{element.Name} [{element.Id.ToLongValue()}]";

    private static string Text(object? value) => System.Convert.ToString(value, CultureInfo.CurrentCulture);

    private sealed class PendingChange
    {
        internal PendingChange(ScheduleExcelChange change, ScheduleExcelField field, string value)
        {
            Change = change;
            Field = field;
            Values.Add(value);
        }

        internal List<string> Values { get; } = [];
        internal ScheduleExcelChange Change { get; }
        internal ScheduleExcelField Field { get; }

        /// <summary>
        /// A cell is ignored when its converted value equals the first change or its text has been
        /// seen already. "2.5" and "2.50" therefore do not conflict.
        /// </summary>
        internal void Add(ScheduleExcelChange change, string value)
        {
            if (!Change.HasSameValue(change) && !Values.Contains(value)) Values.Add(value);
        }
    }
}
