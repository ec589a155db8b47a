/*
 * One cell of a month calendar in the compare window and the collector window. Blank cells have no
 * date and are hidden.
 */
using System;
using System.Windows;

namespace telretia.Modules.DocumentEditHistory
{
    internal sealed class DocumentEditHistoryCompareCalendarDay
    {
        public DateTime Date { get; set; }
        public string DayText { get; set; } = string.Empty;
        public bool HasDate { get; set; }
        public bool IsEnabled { get; set; }
        public bool HasSnapshots { get; set; }
        public bool IsSelected { get; set; }
        public Visibility Visibility => HasDate ? Visibility.Visible : Visibility.Hidden;
    }
}
