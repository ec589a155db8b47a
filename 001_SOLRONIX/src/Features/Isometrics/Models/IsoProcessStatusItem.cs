/*
 * Tracks one isometric run for display in a bound list. Its start time is fixed at construction.
 * Complete records the end time, maps the export result to a display status and freezes the
 * elapsed text. Each setter raises PropertyChanged only when the value actually changes.
 */
using System;
using System.Globalization;

namespace SOLRONIX.Features.Isometrics.Models
{
    public sealed class IsoProcessStatusItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Local time taken when the item is created; elapsed time is always measured from here.
        /// </summary>
        private readonly DateTime _startedAt = DateTime.Now;
        /// <summary>
        /// Stays null while the run is active, so elapsed time keeps growing until Complete sets
        /// it.
        /// </summary>
        private DateTime? _completedAt;
        private IsoProcessStatus _status;
        private string _statusText;
        private string _message;
        private string _elapsedText = "00:00:00";

        public IsoProcessStatusItem(string spoolName, string outputFolder,
            string statusText, string message)
        {
            SpoolName = spoolName ?? string.Empty;
            OutputFolder = outputFolder ?? string.Empty;
            // Backing fields are set directly in the constructor, so no change notifications are
            // raised before anyone can subscribe.
            _statusText = statusText ?? string.Empty;
            _message = message ?? string.Empty;
            StartedAtText = _startedAt.ToString("G", CultureInfo.CurrentCulture);
        }

        public string SpoolName { get; }

        public string OutputFolder { get; }

        public string StartedAtText { get; }

        public IsoProcessStatus Status
        {
            get => _status;
            private set
            {
                if (_status == value)
                {
                    return;
                }

                _status = value;
                OnPropertyChanged();
            }
        }

        public string StatusText
        {
            get => _statusText;
            private set
            {
                if (_statusText == value)
                {
                    return;
                }

                _statusText = value;
                OnPropertyChanged();
            }
        }

        public string Message
        {
            get => _message;
            private set
            {
                if (_message == value)
                {
                    return;
                }

                _message = value;
                OnPropertyChanged();
            }
        }

        public string ElapsedText
        {
            get => _elapsedText;
            private set
            {
                if (_elapsedText == value)
                {
                    return;
                }

                _elapsedText = value;
                OnPropertyChanged();
            }
        }

        public bool IsRunning => Status == IsoProcessStatus.Running;

        public void Complete(IsoExportResultStatus resultStatus, string statusText, string message)
        {
            _completedAt = DateTime.Now;
            // Success and Warning map directly; every other result status, including unknown
            // values, becomes Error.
            Status = resultStatus switch
            {
                IsoExportResultStatus.Success => IsoProcessStatus.Success,
                IsoExportResultStatus.Warning => IsoProcessStatus.Warning,
                _ => IsoProcessStatus.Error
            };
            StatusText = statusText;
            Message = message;
            RefreshElapsed();
            // IsRunning is derived from Status and has no setter, so its change is raised here
            // explicitly.
            OnPropertyChanged(nameof(IsRunning));
        }

        /// <summary>
        /// Each call recomputes the text against now, or against the completion time once the run
        /// is complete, so repeated calls after Complete give the same value.
        /// </summary>
        public void RefreshElapsed()
        {
            var elapsed = (_completedAt ?? DateTime.Now) - _startedAt;
            // Clamped to zero, for example when the local clock is set back after the start.
            if (elapsed < TimeSpan.Zero)
            {
                elapsed = TimeSpan.Zero;
            }

            // Days are shown only from one day upward. For example, 90 minutes gives 01:30:00, and
            // 1 day 2 h 3 min 4 s gives 1.02:03:04.
            ElapsedText = elapsed.TotalDays >= 1
                ? elapsed.ToString(@"d\.hh\:mm\:ss", CultureInfo.InvariantCulture)
                : elapsed.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
