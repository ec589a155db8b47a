/*
 * Holds the rows the selection dialog binds to, one per available parameter with a checkable
 * state, plus the counters that summarize a manual synchronization run.
 */
using Autodesk.Revit.DB;
using System.ComponentModel;

namespace telretia.Modules.AssemblyParameterSync
{
    /// <summary>
    /// User-facing definition of a parameter available for assembly synchronization.
    /// </summary>
    internal sealed class AssemblyParameterViewModel : INotifyPropertyChanged
    {
        private bool _isChecked;

        internal string ParameterKey { get; set; }

        public string ParameterName { get; set; }

        public string ParameterKind { get; set; }

        public StorageType StorageType { get; set; }

        public bool IsShared { get; set; }

        public BuiltInParameter? BuiltInParameter { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Raising PropertyChanged only on a real change avoids redundant notifications to
                // bound controls.
                if (_isChecked == value)
                    return;

                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Aggregated outcome shown to the user after a manual synchronization run.
    /// </summary>
    public sealed class AssemblyParameterSyncResult
    {
        internal int AssemblyCount { get; set; }

        internal int MemberCount { get; set; }

        internal int UpdatedValueCount { get; set; }

        internal int FailedValueCount { get; set; }

        internal int LockedAssemblyCount { get; set; }

        internal int TypeChangeAssemblyCount { get; set; }

        /// <summary>
        /// Marks the run as failed as a whole, separately from the per-value FailedValueCount.
        /// </summary>
        internal bool Failed { get; set; }
    }
}
