/*
 * The values passed between the compare window, its external event handler and the compare
 * service: the request built from the window's controls, the result shown in its status line, the
 * requested action, one listed snapshot and the outcome of a history database import. Also the
 * collector's start modes and the kinds used by the element history panel.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace telretia.Modules.DocumentEditHistory
{
    internal enum DocumentEditHistoryCompareAction
    {
        Compare,
        ResetOverrides,
        LoadFilterOptions
    }

    /// <summary>
    /// Everything one external event run needs; the colours are the clamped values read back from
    /// settings, and BoundViewIdValue names the 3D view the window was opened for.
    /// </summary>
    internal sealed class DocumentEditHistoryCompareRequest
    {
        public DocumentEditHistoryCompareAction Action { get; set; }
        public Document Document { get; set; }
        public long BoundViewIdValue { get; set; }
        public string OldSnapshotFilePath { get; set; } = string.Empty;
        public string NewSnapshotFilePath { get; set; } = string.Empty;
        public bool CompareToCurrentDocument { get; set; }
        public double ToleranceMillimeters { get; set; }
        public DocumentEditHistorySnapshotInfo[] FilterSnapshots { get; set; }
        public byte ChangedColorRed { get; set; }
        public byte ChangedColorGreen { get; set; }
        public byte ChangedColorBlue { get; set; }
        public byte NewColorRed { get; set; }
        public byte NewColorGreen { get; set; }
        public byte NewColorBlue { get; set; }
        public byte FreezeColorRed { get; set; }
        public byte FreezeColorGreen { get; set; }
        public byte FreezeColorBlue { get; set; }
        public byte UnchangedColorRed { get; set; }
        public byte UnchangedColorGreen { get; set; }
        public byte UnchangedColorBlue { get; set; }
        public bool ColorUnchangedElements { get; set; }
        public bool ShowEditedElements { get; set; }
        public bool ShowMovedElements { get; set; }
        public HashSet<int> WorksetIds { get; set; } = new HashSet<int>();
        public HashSet<string> UserNames { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A filter load reads the recorded users from the database only when this is set.
        /// </summary>
        public bool LoadUserFilterOptions { get; set; } = true;
    }

    /// <summary>
    /// Outcome of one request. A filter load fills FilterWorksets (and FilterUsers when users were
    /// asked for); a compare or reset fills the counts named by MessageKey.
    /// </summary>
    internal sealed class DocumentEditHistoryCompareResult
    {
        public bool Succeeded { get; set; }
        public string MessageKey { get; set; }
        public int ScannedElementCount { get; set; }
        public int ChangedElementCount { get; set; }
        public int NewElementCount { get; set; }
        public int FreezeChangedElementCount { get; set; }
        public int FailedElementCount { get; set; }
        public int ResetElementCount { get; set; }
        public Dictionary<int, string> FilterWorksets { get; set; }
        public List<string> FilterUsers { get; set; }
    }

    /// <summary>
    /// One stored snapshot as listed by the database. FilePath is the reference "database
    /// path|snapshot id" that LoadSnapshot and LoadMetadata take.
    /// </summary>
    internal sealed class DocumentEditHistorySnapshotInfo
    {
        public string FilePath { get; set; }
        public string SnapshotId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public bool IsPredecessor { get; set; }
        public int? CloudVersion { get; set; }
        public string SyncedBy { get; set; } = string.Empty;
        /// <summary>
        /// The local calendar day of the snapshot, which the calendars group by.
        /// </summary>
        public DateTime CreatedLocalDate => CreatedUtc.ToLocalTime().Date;
    }

    /// <summary>
    /// Outcome of DocumentEditHistoryDatabase.Import. A database of the same model name under
    /// another identity is adopted as a predecessor; the windows name that case OtherModel.
    /// </summary>
    internal enum DocumentEditHistoryDatabaseImport
    {
        Imported,
        AddedPredecessor,
        EarlierFormat,
        OtherName,
        OtherModel = AddedPredecessor
    }

    internal enum DocumentEditHistoryCollectionMode
    {
        Daily,
        All,
        Watch
    }

    internal enum DocumentEditHistoryElementHistoryChangeKind
    {
        Created,
        Edited,
        Moved
    }

    /// <summary>
    /// None is the default kept when no comparison could be made.
    /// </summary>
    internal enum DocumentEditHistoryElementHistoryComparisonKind
    {
        None,
        Modified,
        NoChanges,
        SourceMissing,
        TargetMissing
    }
}
