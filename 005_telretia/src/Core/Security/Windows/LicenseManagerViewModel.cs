/*
 * Holds one license snapshot's values as bindable properties for a license-manager view.
 * ApplySnapshot is the entry point. It copies each value through a private setter, and each setter
 * raises PropertyChanged for its own property and for the derived properties that read it
 * (IsActive, CanStartTrial, IsReleaseAllowed, ShowSeatInfo and the two display strings). Features
 * and SeatUsers are cleared and refilled in place, so bindings keep the same collection instances.
 * ShowSeatInfo is announced once more at the end, because it also depends on SeatUsers and no
 * setter reports changes to that list.
 */
using telretia.UI.UserControls;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using static telretia.Security.LicenseService;
using MessageBox = System.Windows.MessageBox;
namespace telretia.Core.Security.Windows
{
    internal sealed class LicenseManagerViewModel : INotifyPropertyChanged
    {
        private bool _isUserBased;

        /// <summary>
        /// Whether the license is bound to a single user rather than to a seat pool.
        /// </summary>
        public bool IsUserBased
        {
            get => _isUserBased;
            private set
            {
                if (_isUserBased != value)
                {
                    _isUserBased = value;
                    // IsReleaseAllowed and ShowSeatInfo are computed from this flag and have no
                    // setters of their own. Without these extra notifications, their bindings
                    // would keep stale values.
                    OnPropertyChanged(nameof(IsUserBased));
                    OnPropertyChanged(nameof(IsReleaseAllowed));
                    OnPropertyChanged(nameof(ShowSeatInfo));
                }
            }
        }

        /// <summary>
        /// True for valid and trial licenses.
        /// </summary>
        public bool IsActive => Status == telretia.Security.LicenseService.LicenseState.Valid
            || Status == telretia.Security.LicenseService.LicenseState.Trial;

        /// <summary>
        /// A trial can be started whenever the server reports one as available.
        /// </summary>
        public bool CanStartTrial => TrialAvailable;

        /// <summary>
        /// Seats may be released only for active seat-based licenses.
        /// </summary>
        public bool IsReleaseAllowed => IsActive && !IsUserBased;

        /// <summary>
        /// Shown independently of <see cref="IsActive"/> so seat rejections also report the seat details.
        /// </summary>
        public bool ShowSeatInfo => !IsUserBased && HasSeatInfo();

        private string _licenseKey;

        /// <summary>
        /// Effective license key: the server's key, the current key or the Revit login id.
        /// </summary>
        public string LicenseKey
        {
            get => _licenseKey;
            private set
            {
                if (_licenseKey != value)
                {
                    _licenseKey = value;
                    OnPropertyChanged(nameof(LicenseKey));
                }
            }
        }


        private LicenseState _status;

        /// <summary>
        /// Current license state.
        /// </summary>
        public LicenseState Status
        {
            get => _status;
            private set
            {
                // Returning on an equal value keeps a repeated snapshot from raising six change
                // events for unchanged data.
                if (_status == value)
                    return;

                _status = value;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(IsActive));
                OnPropertyChanged(nameof(CanStartTrial));
                OnPropertyChanged(nameof(IsReleaseAllowed));
                OnPropertyChanged(nameof(ExpiresOnDisplay));
                OnPropertyChanged(nameof(ShowSeatInfo));
            }
        }

        private string _expiresOn;

        /// <summary>
        /// Raw expiration value received from the license server.
        /// </summary>
        public string ExpiresOn
        {
            get => _expiresOn;
            private set
            {
                if (_expiresOn == value)
                    return;

                _expiresOn = value;
                OnPropertyChanged(nameof(ExpiresOn));
                OnPropertyChanged(nameof(ExpiresOnDisplay));
            }
        }

        /// <summary>
        /// Expiration value formatted for the current Windows UI culture.
        /// Unlimited licenses are empty while inactive and show the infinity symbol while active.
        /// Unparseable server values are displayed unchanged.
        /// </summary>
        public string ExpiresOnDisplay
        {
            get
            {
                // A blank expiry means no limit. For example, a blank value with status Trial
                // shows "∞", while the same blank value with an inactive status shows nothing.
                if (string.IsNullOrWhiteSpace(ExpiresOn))
                    return IsActive ? "∞" : string.Empty;

                return TryFormatDateForCurrentCulture(ExpiresOn, out var formattedDate)
                    ? formattedDate
                    : ExpiresOn;
            }
        }

        /// <summary>
        /// True when any seat data is available or no more seats are free.
        /// </summary>
        private bool HasSeatInfo()
        {
            // Any one of these checks is enough. A label alone, a positive seat maximum alone, or
            // one listed seat user alone makes the seat section visible.
            if (!string.IsNullOrWhiteSpace(LicenseType))
                return true;

            if (MaxSeats > 0)
                return true;

            if (SeatUsers.Count > 0)
                return true;

            // A NoMoreSeats rejection may carry no seat data, yet the section is still shown so
            // the user sees the rejection in context.
            return Status == telretia.Security.LicenseService.LicenseState.NoMoreSeats;
        }

        /// <summary>
        /// Tries three parsers in a fixed order and takes the first one that succeeds. Every
        /// successful result is rendered with the current culture's short date pattern "d".
        /// </summary>
        private static bool TryFormatDateForCurrentCulture(string value, out string formattedDate)
        {
            formattedDate = string.Empty;

            // The invariant culture is tried first, so a culture-neutral server value is not read
            // with the local day and month order.
            if (DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out var apiDate))
            {
                formattedDate = apiDate.ToString("d", CultureInfo.CurrentCulture);
                return true;
            }

            // This is the fallback for values written in the local culture's own date format.
            if (DateTime.TryParse(
                value,
                CultureInfo.CurrentCulture,
                DateTimeStyles.AssumeLocal,
                out var localDate))
            {
                formattedDate = localDate.ToString("d", CultureInfo.CurrentCulture);
                return true;
            }

            // This is the last attempt. A value without an offset is taken as UTC, then converted
            // to local time before formatting.
            if (DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var offsetDate))
            {
                formattedDate = offsetDate.LocalDateTime.ToString("d", CultureInfo.CurrentCulture);
                return true;
            }

            // On false, ExpiresOnDisplay shows the raw server text unchanged.
            return false;
        }

        private int _freeSeats;

        /// <summary>
        /// Remaining seat value reported by the license server.
        /// </summary>
        public int FreeSeats
        {
            get => _freeSeats;
            private set
            {
                if (_freeSeats == value)
                    return;

                _freeSeats = value;
                OnPropertyChanged(nameof(FreeSeats));
                OnPropertyChanged(nameof(FreeSeatsDisplay));
            }
        }

        private int _maxSeats;

        /// <summary>
        /// Maximum or total number of seats reported by the license server.
        /// Values of 0 or less are shown as an unlimited seat count.
        /// </summary>
        public int MaxSeats
        {
            get => _maxSeats;
            private set
            {
                if (_maxSeats == value)
                    return;

                _maxSeats = value;
                OnPropertyChanged(nameof(MaxSeats));
                OnPropertyChanged(nameof(FreeSeatsDisplay));
                // HasSeatInfo reads MaxSeats, so ShowSeatInfo can change along with it.
                OnPropertyChanged(nameof(ShowSeatInfo));
            }
        }


        private string _licenseType;

        /// <summary>
        /// Product or seat-pool label reported by the license server.
        /// </summary>
        public string LicenseType
        {
            get => _licenseType;
            private set
            {
                if (_licenseType != value)
                {
                    _licenseType = value;
                    OnPropertyChanged(nameof(LicenseType));
                    OnPropertyChanged(nameof(ShowSeatInfo));
                }
            }
        }

        /// <summary>
        /// Whether the license server offers a trial.
        /// </summary>
        private bool _trialAvailable;

        public bool TrialAvailable
        {
            get => _trialAvailable;
            private set
            {
                if (_trialAvailable == value)
                    return;

                _trialAvailable = value;
                OnPropertyChanged(nameof(TrialAvailable));
                OnPropertyChanged(nameof(CanStartTrial));
            }
        }

        #region Trial

        private string _trialReason;

        public string TrialReason
        {
            get => _trialReason;
            private set
            {
                if (_trialReason == value)
                    return;

                _trialReason = value;
                OnPropertyChanged(nameof(TrialReason));
            }
        }

        private int _trialDays;

        public int TrialDays
        {
            get => _trialDays;
            private set
            {
                if (_trialDays == value)
                    return;

                _trialDays = value;
                OnPropertyChanged(nameof(TrialDays));
            }
        }

        #endregion


        /// <summary>
        /// Free-seat display used by the UI.
        /// ∞ indicates a license without a limited seat count.
        /// </summary>
        public string FreeSeatsDisplay
        {
            get
            {
                // For example, MaxSeats 0 or -1 gives "∞", and FreeSeats 3 with MaxSeats 10 gives
                // "3/10". FreeSeats is shown as received and is not clamped to the maximum.
                if (MaxSeats <= 0)
                    return "∞";

                return $"{FreeSeats}/{MaxSeats}";
            }
        }

        /// <summary>
        /// Users holding a seat, as reported by the license server.
        /// </summary>
        public ObservableCollection<string> SeatUsers { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Features covered by the current license.
        /// </summary>
        public ObservableCollection<string> Features { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Leaves every field at its default: a null key, the default Status value and empty
        /// collections.
        /// </summary>
        public LicenseManagerViewModel()
        {
        }

        public LicenseManagerViewModel(telretia.Security.LicenseService.LicenseSnapshot snapshot)
        {
            ApplySnapshot(snapshot);
        }

        public void ApplySnapshot(telretia.Security.LicenseService.LicenseSnapshot snapshot)
        {
            // A null snapshot changes nothing, so the previously applied values stay on screen.
            if (snapshot == null)
            {
                Logger.Write($"{nameof(ApplySnapshot)} called with null {nameof(snapshot)}.", LogLevel.Warning);
                return;
            }

            Logger.Write("Applying license snapshot to view model.", LogLevel.Debug);

            // The key must be resolved first, because the user-based check compares against it.
            // GetEffectiveLicenseKey also still sees the old LicenseKey here, before it is
            // overwritten.
            LicenseKey = GetEffectiveLicenseKey(snapshot);
            IsUserBased = IsSingleUserLicense(snapshot, LicenseKey);
            Status = snapshot.Status;
            ExpiresOn = snapshot.ExpiresOn;

            FreeSeats = snapshot.FreeSeats;
            MaxSeats = snapshot.MaxSeats;
            LicenseType = snapshot.LicenseType;

            TrialAvailable = snapshot.TrialAvailable;
            TrialReason = snapshot.TrialReason;
            TrialDays = snapshot.TrialDays;

            // The list is cleared even when the snapshot has no feature map, so such a snapshot
            // empties the list.
            Features.Clear();

            if (snapshot.Features != null)
            {
                // Keeps only entries whose value is true and whose key is not blank. Duplicates
                // that differ only in case are merged, and the result is sorted ignoring case. For
                // example, keys "Beta", "alpha" and "ALPHA" set to true, with "Gamma" set to
                // false, yield one alpha entry followed by "Beta".
                foreach (var feature in snapshot.Features
                    .Where(feature => feature.Value && !string.IsNullOrWhiteSpace(feature.Key))
                    .Select(feature => feature.Key)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(feature => feature, StringComparer.OrdinalIgnoreCase))
                {
                    Features.Add(feature);
                }
            }

            SeatUsers.Clear();

            if (snapshot.SeatUsers != null)
            {
                // Blank names are dropped, while duplicates and the server's order are kept.
                foreach (var user in snapshot.SeatUsers.Where(user => !string.IsNullOrWhiteSpace(user)))
                    SeatUsers.Add(user);
            }

            // Raised explicitly because HasSeatInfo counts SeatUsers, which was just refilled.
            OnPropertyChanged(nameof(ShowSeatInfo));

            Logger.Write($"View model updated. " +
                               $"Status={Status}, " +
                               $"Type={LicenseType}, " +
                               $"ExpiresOn={ExpiresOnDisplay}, " +
                               $"Seats={FreeSeatsDisplay}.", LogLevel.Info);
        }

        /// <summary>
        /// User-based snapshots are single-user licenses. Otherwise a license key equal to the
        /// Revit login id marks the license as user-based.
        /// </summary>
        private bool IsSingleUserLicense(LicenseSnapshot licenseSnapshot, string licenseKey)
        {
            // The comparison with true means a null or false flag falls through to the key
            // comparison.
            if (licenseSnapshot.IsUserBased == true)
                return true;

            // A blank key never counts as user-based, even when the login id is also blank.
            return !string.IsNullOrWhiteSpace(licenseKey)
                && string.Equals(
                    licenseKey,
                    Globals.RevitLoginUserId,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The server's key takes precedence, then the current key, then the Revit login id.
        /// </summary>
        private string GetEffectiveLicenseKey(LicenseSnapshot snapshot)
        {
            if (!string.IsNullOrWhiteSpace(snapshot.LicenseKey))
                return snapshot.LicenseKey;

            // When the server sends no key, the key already shown is kept, so a later snapshot
            // does not blank it.
            if (!string.IsNullOrWhiteSpace(LicenseKey))
                return LicenseKey;

            // A null login id becomes an empty string, so LicenseKey is never set to null here.
            return Globals.RevitLoginUserId ?? string.Empty;
        }


        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
