/*
 * Keeps cell values read from a workbook sparsely, keyed by (row, column). Reading a cell that was
 * never set gives null. LastRow and LastColumn only grow, so they bound the filled area, and both
 * stay 0 when nothing has been set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace telretia.Modules.ScheduleExcel
{
    internal sealed class XlsxSheetValues
    {
        private readonly Dictionary<(int, int), object> _cells = new Dictionary<(int, int), object>();

        internal XlsxSheetValues(string name) { Name = name; }

        internal string Name { get; }
        internal int LastRow { get; private set; }
        internal int LastColumn { get; private set; }

        internal object this[int row, int column] =>
            this._cells.TryGetValue((row, column), out var value) ? value : null;

        internal void Set(int row, int column, object value)
        {
            this._cells[(row, column)] = value;
            this.LastRow = Math.Max(this.LastRow, row);
            this.LastColumn = Math.Max(this.LastColumn, column);
        }
    }
}
