/*
 * Holds a worksheet in memory before it is written out. A sheet keeps rows keyed by row number,
 * each row keeps cells keyed by column number, and each cell carries a value, an optional formula
 * and a style. Rows are created the first time they are asked for, and setting a cell replaces
 * whatever was at that position. Static helpers turn row and column numbers into A1-style
 * references.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace telretia.Modules.ScheduleExcel
{
    internal readonly struct XlsxStyle : IEquatable<XlsxStyle>
    {
        internal XlsxStyle(string fill = null, bool bold = false, bool italic = false, string fontColor = null, bool unlocked = false, string numberFormat = null, bool wrap = false)
        {
            Fill = fill; Bold = bold; Italic = italic; FontColor = fontColor; Unlocked = unlocked; NumberFormat = numberFormat; Wrap = wrap;
        }
        internal string Fill { get; }
        internal bool Bold { get; }
        internal bool Italic { get; }
        internal string FontColor { get; }
        internal bool Unlocked { get; }
        internal string NumberFormat { get; }
        internal bool Wrap { get; }
        internal XlsxStyle WithNumberFormat(string numberFormat) =>
            new XlsxStyle(Fill, Bold, Italic, FontColor, Unlocked, numberFormat, Wrap);
        /// <summary>
        /// Equality and hashing both use this seven-field tuple, so two styles with the same
        /// settings are equal and hash alike; default(XlsxStyle) has null strings and false flags.
        /// </summary>
        private (string, bool, bool, string, bool, string, bool) Key =>
            (Fill, Bold, Italic, FontColor, Unlocked, NumberFormat, Wrap);
        public bool Equals(XlsxStyle other) => Key.Equals(other.Key);
        public override bool Equals(object obj) => obj is XlsxStyle other && Equals(other);
        public override int GetHashCode() => Key.GetHashCode();
    }

    internal readonly struct XlsxCell
    {
        internal XlsxCell(object value, string formula, XlsxStyle style)
        { Value = value; Formula = formula; Style = style; }
        internal object Value { get; }
        internal string Formula { get; }
        internal XlsxStyle Style { get; }
    }

    internal sealed class XlsxRow
    {
        /// <summary>
        /// The sorted dictionary returns cells in ascending column order when enumerated.
        /// </summary>
        internal SortedDictionary<int, XlsxCell> Cells { get; } = new SortedDictionary<int, XlsxCell>();
        internal bool Hidden { get; set; }
        internal int OutlineLevel { get; set; }
        internal bool Collapsed { get; set; }
    }

    internal sealed class XlsxSheet
    {
        internal XlsxSheet(string name) { Name = name; }

        internal string Name { get; }
        internal SortedDictionary<int, XlsxRow> Rows { get; } = new SortedDictionary<int, XlsxRow>();
        internal HashSet<int> HiddenColumns { get; } = new HashSet<int>();
        internal int FrozenRows { get; set; }
        internal bool Protected { get; set; }
        internal (int FirstRow, int LastRow, int LastColumn)? AutoFilter { get; set; }

        /// <summary>
        /// Returns the existing row, or stores a new empty row under that number; the assignment
        /// expression is also the returned value.
        /// </summary>
        internal XlsxRow Row(int row) =>
            this.Rows.TryGetValue(row, out var existing) ? existing : (this.Rows[row] = new XlsxRow());

        /// <summary>
        /// Replaces any earlier cell at the same column; leaving out the style gives the
        /// all-default style.
        /// </summary>
        internal void Set(int row, int column, object value, XlsxStyle style = default, string formula = null) =>
            this.Row(row).Cells[column] = new XlsxCell(value, formula, style);
        /// <summary>
        /// Uses bijective base 26 with no zero digit. For 28: (27 % 26) gives 'B' and column
        /// becomes 1, then (0 % 26) gives 'A' and column becomes 0, so the result is "AB". Zero or
        /// a negative number gives an empty string.
        /// </summary>
        internal static string ColumnName(int column)
        {
            var name = string.Empty;
            for (; column > 0; column = (column - 1) / 26)
                name = (char)('A' + (column - 1) % 26) + name;
            return name;
        }

        /// <summary>
        /// For example, CellName(3, 28) gives "AB3"; the invariant culture keeps the row digits
        /// plain.
        /// </summary>
        internal static string CellName(int row, int column) =>
            ColumnName(column) + row.ToString(System.Globalization.CultureInfo.InvariantCulture);

        internal string SafeName
        {
            get
            {
                // Drops the characters []:*?/\ and control characters, then trims apostrophes and
                // spaces at both ends. It cuts the name to 31 characters and trims the end again.
                // It falls back to "Sheet1" if nothing is left.
                var chars = new string(this.Name.Where(c =>
                    "[]:*?/\\".IndexOf(c) < 0 && !char.IsControl(c)).ToArray());
                chars = chars.Trim('\'', ' ');
                if (chars.Length > XlsxSheet.MaxNameLength)
                    chars = chars.Substring(0, XlsxSheet.MaxNameLength).TrimEnd('\'', ' ');
                return chars.Length == 0 ? "Sheet1" : chars;
            }
        }

        private const int MaxNameLength = 31;
    }
}
