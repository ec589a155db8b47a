/*
 * Outcome of comparing one workbook cell with its parameter (ScheduleExcelField.Compare) and of
 * writing a pooled change (ScheduleExcelChange.Apply).
 */
namespace telretia.Modules.ScheduleExcel
{
    internal enum ScheduleExcelWriteResult
    {
        /// <summary>The cell differs from the parameter; a change was produced or written.</summary>
        Changed,
        /// <summary>The cell equals the parameter's value, or is empty for a number.</summary>
        Unchanged,
        /// <summary>The field or parameter cannot be written.</summary>
        NotEditable,
        /// <summary>The cell cannot be converted to the parameter's storage type.</summary>
        InvalidValue,
        /// <summary>The element is checked out by another user.</summary>
        Blocked,
        /// <summary>Revit refused the value.</summary>
        Rejected
    }
}
