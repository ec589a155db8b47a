/*
 * Holds counters, problem messages and the commit flag that ScheduleExcelImport.Apply fills while
 * comparing rows and applying changes.
 */
namespace telretia.Modules.ScheduleExcel;

using System.Collections.Generic;

/// <summary>Result of applying a workbook to the scheduled elements.</summary>
internal sealed class ScheduleExcelImportResult
{
    internal int Rows { get; set; }
    internal int ChangedElements { get; set; }
    internal int ChangedValues { get; set; }
    internal List<string> Problems { get; } = [];
    internal int MissingElements { get; set; }
    internal bool Committed { get; set; }
}
