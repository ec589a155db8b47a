/*
 * Turns a LicenseSnapshot into bindable values for the license dialog, with ApplySnapshot as the
 * only way to change state after construction. ApplySnapshot resolves the license key first,
 * because the user-based decision compares that key with the Revit login id. It then copies the
 * scalar fields through private setters. Each setter raises a change for itself and for every
 * derived read-only property that reads it, so bindings on IsActive, IsReleaseAllowed,
 * ShowSeatInfo and the display strings stay current. Features and SeatUsers are cleared and
 * refilled in place, so bound lists keep the same collection instance.
 */
using telretia.Security.LicenseService;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace telretia.Core.Security.Windows
{
    /// <summary>
    /// View-Model, das einen Lizenzstatus in DataBinding-darstellbare Properties überführt.
    /// Kann optional aus einem bereits bekannten LicenseSnapshot initialisiert werden.
    /// </summary>
    internal sealed class LicenseManagerViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields are only written through the private setters, which raise notifications
        /// solely when the value really changes.
        /// </summary>
        private bool _isUserBased;
        private string _licenseKey;
        private LicenseState _status;
        private string _expiresOn;
        private int _freeSeats;
        private int _maxSeats;
        private string _licenseType;
        private bool _trialAvailable;
        private string _trialReason;
        private int _trialDays;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True, wenn die Lizenz an einen einzelnen Benutzer gebunden ist. In dem Fall erübrigt sich seat release.
        /// </summary>
        public bool IsUserBased
        {
            get => _isUserBased;
            private set
            {
                if (_isUserBased != value)
                {
                    _isUserBased = value;
                    OnPropertyChanged(nameof(IsUserBased));
                    // Both derived flags read IsUserBased, so they are raised here as well;
                    // otherwise their bindings would keep showing stale values.
                    OnPropertyChanged(nameof(IsReleaseAllowed));
                    OnPropertyChanged(nameof(ShowSeatInfo));
                }
            }
        }

        /// <summary>
        /// True bei gültiger Lizenz oder laufendem Trial.
        /// </summary>
        public bool IsActive =>
            Status == LicenseState.Valid ||
            Status == LicenseState.Trial;

        /// <summary>
        /// True, wenn laut Lizenzstatus ein Trial gestartet werden darf.
        /// </summary>
        public bool CanStartTrial => TrialAvailable;

        /// <summary>
        /// True, wenn ein Seat-Release für das aktuelle Setup fachlich erlaubt ist.
        /// User-based Lizenzen dürfen nicht freigegeben werden.
        /// </summary>
        public bool IsReleaseAllowed => IsActive && !IsUserBased;

        /// <summary>
        /// True wenn Seat-Informationen angezeigt werden können.
        /// Die Seat-Informationen gehören zum Lizenz-Setup, nicht zum Lizenzzustand.
        /// </summary>
        public bool ShowSeatInfo => !IsUserBased && HasSeatInfo();

        /// <summary>
        /// Any one signal is enough: for example an empty LicenseType, MaxSeats 0 and no users
        /// still yield true when Status is NoMoreSeats. Changes to SeatUsers raise no ShowSeatInfo
        /// change, so ApplySnapshot raises it explicitly after refilling the list.
        /// </summary>
        private bool HasSeatInfo()
        {
            if (!string.IsNullOrWhiteSpace(LicenseType))
                return true;

            if (MaxSeats > 0)
                return true;

            if (SeatUsers.Count > 0)
                return true;

            return Status == LicenseState.NoMoreSeats;
        }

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

        public LicenseState Status
        {
            get => _status;
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                    // Every property whose getter reads Status is raised here, including
                    // ExpiresOnDisplay, which chooses between an empty string and "∞" by IsActive.
                    OnPropertyChanged(nameof(IsActive));
                    OnPropertyChanged(nameof(CanStartTrial));
                    OnPropertyChanged(nameof(IsReleaseAllowed));
                    OnPropertyChanged(nameof(ExpiresOnDisplay));
                    OnPropertyChanged(nameof(ShowSeatInfo));
                }
            }
        }

        public string ExpiresOn
        {
            get => _expiresOn;
            private set
            {
                if (_expiresOn != value)
                {
                    _expiresOn = value;
                    OnPropertyChanged(nameof(ExpiresOn));
                    OnPropertyChanged(nameof(ExpiresOnDisplay));
                }
            }
        }

        /// <summary>
        /// Bereits formatierte Darstellung für das Lizenzablaufdatum.
        /// Deutsch:  28.02.2027
        /// Englisch: 2/28/2027
        /// </summary>
        public string ExpiresOnDisplay
        {
            get
            {
                // Leerer Wert entsteht bei unbefristeten Lizenzen.
                if (string.IsNullOrWhiteSpace(ExpiresOn))
                {
                    // An empty expiry means unlimited only while the license is active; an
                    // inactive license with no date shows nothing instead of "∞".
                    if (!IsActive)
                        return string.Empty;

                    return "∞";
                }

                if (TryFormatDateForCurrentCulture(ExpiresOn, out var formattedDate))
                {
                    return formattedDate;
                }

                // Falls der Cloud-Wert unerwartet formatiert ist,
                // wird er unverändert angezeigt statt die UI scheitern zu lassen.
                return ExpiresOn;
            }
        }

        /// <summary>
        /// Tries three parses in a fixed order and formats the first success as a short date in the
        /// current culture. Example: "2027-02-28" parses invariantly and becomes "28.02.2027" under
        /// German or "2/28/2027" under English. The current-culture attempt catches strings such as
        /// "28.02.2027" that the invariant parse rejects. The DateTimeOffset attempt assumes UTC
        /// and converts to local time before formatting. Returns false with an empty output when
        /// all three fail.
        /// </summary>
        private static bool TryFormatDateForCurrentCulture(string value, out string formattedDate)
        {
            formattedDate = string.Empty;

            if (System.DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out var invariantDate))
            {
                formattedDate = invariantDate.ToString(
                    "d",
                    CultureInfo.CurrentCulture);

                return true;
            }

            if (System.DateTime.TryParse(
                value,
                CultureInfo.CurrentCulture,
                DateTimeStyles.AssumeLocal,
                out var currentCultureDate))
            {
                formattedDate = currentCultureDate.ToString(
                    "d",
                    CultureInfo.CurrentCulture);

                return true;
            }

            if (System.DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var offsetDate))
            {
                formattedDate = offsetDate.LocalDateTime.ToString(
                    "d",
                    CultureInfo.CurrentCulture);

                return true;
            }

            return false;
        }

        public int FreeSeats
        {
            get => _freeSeats;
            private set
            {
                if (_freeSeats != value)
                {
                    _freeSeats = value;
                    OnPropertyChanged(nameof(FreeSeats));
                    OnPropertyChanged(nameof(FreeSeatsDisplay));
                }
            }
        }

        public int MaxSeats
        {
            get => _maxSeats;
            private set
            {
                if (_maxSeats != value)
                {
                    _maxSeats = value;
                    OnPropertyChanged(nameof(MaxSeats));
                    OnPropertyChanged(nameof(FreeSeatsDisplay));
                    OnPropertyChanged(nameof(ShowSeatInfo));
                }
            }
        }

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

        public bool TrialAvailable
        {
            get => _trialAvailable;
            private set
            {
                if (_trialAvailable != value)
                {
                    _trialAvailable = value;
                    OnPropertyChanged(nameof(TrialAvailable));
                    OnPropertyChanged(nameof(CanStartTrial));
                }
            }
        }

        public string TrialReason
        {
            get => _trialReason;
            private set
            {
                if (_trialReason != value)
                {
                    _trialReason = value;
                    OnPropertyChanged(nameof(TrialReason));
                }
            }
        }

        public int TrialDays
        {
            get => _trialDays;
            private set
            {
                if (_trialDays != value)
                {
                    _trialDays = value;
                    OnPropertyChanged(nameof(TrialDays));
                }
            }
        }

        /// <summary>
        /// A MaxSeats of zero or less is treated as unlimited; FreeSeats 3 and MaxSeats 10 show
        /// "3/10".
        /// </summary>
        public string FreeSeatsDisplay =>
            MaxSeats <= 0
                ? "∞"
                : $"{FreeSeats}/{MaxSeats}";

        /// <summary>
        /// Benutzerliste aus der Cloud.
        /// </summary>
        public ObservableCollection<string> SeatUsers { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Namen der aktivierten Features.
        /// </summary>
        public ObservableCollection<string> Features { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Leaves every value at its default until ApplySnapshot is called.
        /// </summary>
        public LicenseManagerViewModel() { }

        /// <summary>
        /// Initialisiert das View-Model sofort aus einem bereits vorhandenen LicenseSnapshot.
        /// </summary>
        public LicenseManagerViewModel(LicenseSnapshot snapshot)
        {
            ApplySnapshot(snapshot);
        }

        /// <summary>
        /// Überträgt einen vorhandenen LicenseSnapshot in das View-Model.
        /// </summary>
        public void ApplySnapshot(LicenseSnapshot snapshot)
        {
            // A null snapshot leaves the previously applied state untouched.
            if (snapshot == null)
            {
                Logger.Write(
                    $"ApplySnapshot called with null snapshot.",
                    LogLevel.Warning);
                return;
            }
            Logger.Write(
                $"Applying license snapshot to view model.",
                LogLevel.Debug);

            // The key must be set before IsUserBased, because the single-user check reads the
            // resolved key. When the snapshot carries no key, the key already held is kept.
            LicenseKey = GetEffectiveLicenseKey(snapshot);
            IsUserBased = IsSingleUserLicense(
                snapshot,
                LicenseKey);

            // The setters compare before raising, so re-applying an identical snapshot raises no
            // scalar notifications.
            Status = snapshot.Status;
            ExpiresOn = snapshot.ExpiresOn;
            FreeSeats = snapshot.FreeSeats;
            MaxSeats = snapshot.MaxSeats;
            LicenseType = snapshot.LicenseType;
            TrialAvailable = snapshot.TrialAvailable;
            TrialReason = snapshot.TrialReason;
            TrialDays = snapshot.TrialDays;

            // Only enabled entries with a non-blank name are listed, de-duplicated and sorted
            // case-insensitively. For example, enabled "Export" and "export" plus a disabled
            // "Import" produce a single Export entry; which spelling survives depends on the
            // snapshot's enumeration order.
            Features.Clear();
            if (snapshot.Features != null)
            {
                foreach (var feature in snapshot.Features
                             .Where(feature => feature.Value && !string.IsNullOrWhiteSpace(feature.Key))
                             .Select(feature => feature.Key)
                             .Distinct(StringComparer.OrdinalIgnoreCase)
                             .OrderBy(feature => feature, StringComparer.OrdinalIgnoreCase))
                {
                    Features.Add(feature);
                }
            }

            // Blank names are skipped, but duplicates and the snapshot's order are kept.
            SeatUsers.Clear();
            if (snapshot.SeatUsers != null)
            {
                foreach (var user in snapshot.SeatUsers.Where(user => !string.IsNullOrWhiteSpace(user)))
                {
                    SeatUsers.Add(user);
                }
            }

            // Needed because refilling SeatUsers alone would not make the ShowSeatInfo binding
            // re-evaluate.
            OnPropertyChanged(nameof(ShowSeatInfo));

            Logger.Write(
                $"View model updated. Status={Status}, Type={LicenseType}, ExpiresOn={ExpiresOnDisplay}, Seats={FreeSeatsDisplay}.",
                LogLevel.Info);
        }

        /// <summary>
        /// The snapshot's own flag wins. Otherwise the license counts as single-user when its key
        /// equals the Revit login id, ignoring case. When GetEffectiveLicenseKey fell back to a
        /// non-blank login id, this comparison is therefore always true.
        /// </summary>
        private bool IsSingleUserLicense(LicenseSnapshot snapshot, string licenseKey)
        {
            if (snapshot.IsUserBased)
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(licenseKey) && string.Equals(
                licenseKey,
                Globals.RevitLoginUserId,
                System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ermittelt den zur Lizenz gehörenden LicenseKey.
        /// Bevorzugt wird der explizite Wert aus dem LicenseSnapshot.
        /// Fehlt dieser, wird der bereits im View-Model bekannte LicenseKey weiterverwendet.
        /// Nur wenn beides fehlt, wird die aktuelle Revit-Benutzer-ID als letzter Fallback genutzt.
        /// </summary>
        private string GetEffectiveLicenseKey(LicenseSnapshot snapshot)
        {
            if (!string.IsNullOrWhiteSpace(snapshot.LicenseKey))
            {
                return snapshot.LicenseKey;
            }

            if (!string.IsNullOrWhiteSpace(LicenseKey))
            {
                return LicenseKey;
            }

            // A null login id becomes an empty string, so LicenseKey is never null after an apply.
            return Globals.RevitLoginUserId ?? string.Empty;
        }
        /// <summary>
        /// The null-conditional call makes raising a change harmless when nothing is bound.
        /// </summary>
        private void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
