/*
 * Defines the bindable row for a reference file, a small per-file record of whether it is active,
 * and the option set that controls how parameter values are applied. The row notifies only on real
 * changes, and IsActive also refreshes its derived IsInactive.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace telretia.Modules.LRPS
{
    /// <summary>
    /// One reference file entry in the dialog's list, with check state, active flag and display
    /// details.
    /// </summary>
    public class LrpsReferenceFileViewModel : INotifyPropertyChanged
    {
        private bool _isChecked;
        /// <summary>
        /// A new entry counts as active until IsActive is set to false.
        /// </summary>
        private bool _isActive = true;
        private string _displayName;
        private string _fileName;
        private string _filePath;
        private string _dateTimeText;
        private string _userName;

        public bool IsChecked
        {
            get => _isChecked;
            set => SetField(ref _isChecked, value);
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                // IsInactive is raised only when IsActive actually changed, because SetField
                // returns false for an equal value.
                if (SetField(ref _isActive, value))
                    OnPropertyChanged(nameof(IsInactive));
            }
        }

        public bool IsInactive => !IsActive;

        public string DisplayName
        {
            get => _displayName;
            set => SetField(ref _displayName, value);
        }

        public string FileName
        {
            get => _fileName;
            set => SetField(ref _fileName, value);
        }

        public string FilePath
        {
            get => _filePath;
            set => SetField(ref _filePath, value);
        }

        public string DateTimeText
        {
            get => _dateTimeText;
            set => SetField(ref _dateTimeText, value);
        }

        public string UserName
        {
            get => _userName;
            set => SetField(ref _userName, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns whether the value changed. CallerMemberName supplies the calling property's
        /// name, so the IsActive setter raises "IsActive" with no string literal.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace telretia.Modules.LRPS
{
    /// <summary>
    /// Pairs a file name with its active flag, defaulting to active.
    /// </summary>
    internal sealed class LrpsReferenceFileState
    {
        public string FileName { get; set; }
        public bool IsActive { get; set; } = true;
    }
}

namespace telretia.Modules.LRPS
{
    /// <summary>
    /// Defaults give an empty, non-null path list and overwrite on, with every other flag off.
    /// </summary>
    internal sealed class LrpsApplyOptions
    {
        internal IReadOnlyList<string> ReferenceFilePaths { get; set; } = Array.Empty<string>();
        internal bool OverwriteExistingValues { get; set; } = true;
        internal bool LimitToReferenceFilePaths { get; set; }
        internal bool IncludeGroups { get; set; }
        internal bool CreateMissingSharedParameters { get; set; }
        internal bool OnlyActiveView { get; set; }
        /// <summary>
        /// Left unset, this is the default token, which can never be cancelled.
        /// </summary>
        internal CancellationToken Cancellation { get; set; }
    }
}
