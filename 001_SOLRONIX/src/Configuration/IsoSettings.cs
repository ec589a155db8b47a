/*
 * Holds the isometric export options that are stored in IsoSettings.json and raise change
 * notifications for data binding. Each setter notifies only when the value really changes. Some
 * setters also notify computed properties that depend on them, such as IsIsoExportConfigured and
 * the two bore-unit flags. Assigning ProjectFolder or ProjectTemplate also calls
 * IsoProjectSettingsService, so those setters do more than store a value. Lookup and computed
 * values are marked JsonIgnore and are not written to the file.
 */
using Newtonsoft.Json;
using SOLRONIX.Features.Isometrics.Services.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace SOLRONIX.Configuration
{
    public class IsoSettings : SettingsFile, INotifyPropertyChanged
    {

        /// <summary>
        /// Filled through the callback passed to LoadTemplates whenever ProjectFolder changes.
        /// </summary>
        [JsonIgnore] public List<string> Templates { get; private set; } = new List<string>();

        private string _isoOutputFolder;
        public string IsoOutputFolder
        {
            get
            {
                // An empty or whitespace field falls back to an Iso folder on the current user's
                // desktop, so the getter never returns an empty path.
                return string.IsNullOrWhiteSpace(_isoOutputFolder)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Iso")
                    : _isoOutputFolder;
            }
            set
            {
                if (_isoOutputFolder != value)
                {
                    _isoOutputFolder = value;

                    // Setting the iso folder always overwrites the pcf folder with its "pcf"
                    // subfolder. A custom pcf folder therefore has to be assigned after this one,
                    // or it is lost.
                    PcfOutputFolder = Path.Combine(IsoOutputFolder, "pcf");

                    OnPropertyChanged(nameof(IsoOutputFolder));
                }
            }
        }
        private string _pcfOutputFolder;
        public string PcfOutputFolder
        {
            get
            {
                return string.IsNullOrWhiteSpace(_pcfOutputFolder)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Iso", "pcf")
                    : _pcfOutputFolder;
            }
            set
            {
                if (_pcfOutputFolder != value)
                {
                    _pcfOutputFolder = value;

                    OnPropertyChanged(nameof(PcfOutputFolder));
                }
            }
        }
        private string _selectedVersion;
        public string SelectedVersion
        {
            get => _selectedVersion;
            set
            {
                if (_selectedVersion != value)
                {
                    _selectedVersion = value;
                    OnPropertyChanged(nameof(SelectedVersion));
                    // IsIsoExportConfigured reads this value, so bindings to it are refreshed too.
                    OnPropertyChanged(nameof(IsIsoExportConfigured));
                }
            }
        }
        private string _projectFolder;
        public string ProjectFolder
        {
            get => _projectFolder;
            set
            {
                if (_projectFolder != value)
                {
                    _projectFolder = value;
                    OnPropertyChanged(nameof(ProjectFolder));
                    // The service receives a setter for Templates and the notify method, and any
                    // templates it loads are stored through that callback.
                    IsoProjectSettingsService.LoadTemplates(this, templates => { Templates = templates; }, OnPropertyChanged);
                    OnPropertyChanged(nameof(IsIsoExportConfigured));
                }
            }
        }
        private string _projectTemplate;
        public string ProjectTemplate
        {
            get => _projectTemplate;
            set
            {
                if (_projectTemplate != value)
                {
                    _projectTemplate = value;
                    OnPropertyChanged(nameof(ProjectTemplate));
                    // Hands this instance and the notify method to the service so it can load the
                    // title-block values for the chosen template.
                    IsoProjectSettingsService.LoadTitleBlockValues(this, OnPropertyChanged);
                    OnPropertyChanged(nameof(IsIsoExportConfigured));
                }
            }
        }
        /// <summary>
        /// Internal and shared coordinates are a pair of flags that the setters do not keep
        /// exclusive. SettingsManager.Reload repairs the pair after loading when both flags hold
        /// the same value.
        /// </summary>
        private bool _internalCoordinateSystem;
        public bool InternalCoordinateSystem
        {
            get => _internalCoordinateSystem;
            set
            {
                if (_internalCoordinateSystem != value)
                {
                    _internalCoordinateSystem = value;
                    OnPropertyChanged(nameof(InternalCoordinateSystem));
                }
            }
        }
        private bool _sharedCoordinateSystem;
        public bool SharedCoordinateSystem
        {
            get => _sharedCoordinateSystem;
            set
            {
                if (_sharedCoordinateSystem != value)
                {
                    _sharedCoordinateSystem = value;
                    OnPropertyChanged(nameof(SharedCoordinateSystem));
                }
            }
        }
        /// <summary>
        /// Project north and true north form a pair in the same way, repaired on load when both are
        /// equal.
        /// </summary>
        private bool _projectNorth = true;
        public bool ProjectNorth
        {
            get => _projectNorth;
            set
            {
                if (_projectNorth != value)
                {
                    _projectNorth = value;
                    OnPropertyChanged(nameof(ProjectNorth));
                }
            }
        }
        private bool _trueNorth;
        public bool TrueNorth
        {
            get => _trueNorth;
            set
            {
                if (_trueNorth != value)
                {
                    _trueNorth = value;
                    OnPropertyChanged(nameof(TrueNorth));
                }
            }
        }
        
        private bool _includeCommentsAsMessages = true;
        public bool IncludeCommentsAsMessages
        {
            get => _includeCommentsAsMessages;
            set
            {
                if (_includeCommentsAsMessages != value)
                {
                    _includeCommentsAsMessages = value;
                    OnPropertyChanged(nameof(IncludeCommentsAsMessages));
                }
            }
        }
        private bool _includeInsulations;
        public bool IncludeInsulations
        {
            get => _includeInsulations;
            set
            {
                if (_includeInsulations != value)
                {
                    _includeInsulations = value;
                    OnPropertyChanged(nameof(IncludeInsulations));
                }
            }
        }
        private bool _includeOpenEnds = true;
        public bool IncludeOpenEnds
        {
            get => _includeOpenEnds;
            set
            {
                if (_includeOpenEnds != value)
                {
                    _includeOpenEnds = value;
                    OnPropertyChanged(nameof(IncludeOpenEnds));
                }
            }
        }
        private bool _adoptCustomSKeysFromModels = true;
        public bool AdoptCustomSKeysFromModels
        {
            get => _adoptCustomSKeysFromModels;
            set
            {
                if (_adoptCustomSKeysFromModels != value)
                {
                    _adoptCustomSKeysFromModels = value;
                    OnPropertyChanged(nameof(AdoptCustomSKeysFromModels));
                }
            }
        }
        
        /// <summary>
        /// The instance is created once and never replaced, so bindings keep the same collection
        /// and only its contents change.
        /// </summary>
        private ObservableCollection<TitleBlockItem> _titleBlockItems = new ObservableCollection<TitleBlockItem>();

        [JsonIgnore]
        public ObservableCollection<TitleBlockItem> TitleBlockItems
        {
            get => _titleBlockItems;
        }
        private const string DefaultWeldSkey = "WW";
        private string _weldSkey = DefaultWeldSkey;

        public string WeldSkey
        {
            get
            {
                return string.IsNullOrWhiteSpace(_weldSkey)
                    ? DefaultWeldSkey
                    : _weldSkey;
            }
            set
            {
                // Null or whitespace input is stored as "WW", so setting "  " stores "WW" and the
                // getter never yields an empty key.
                var newValue = string.IsNullOrWhiteSpace(value)
                    ? DefaultWeldSkey
                    : value;

                if (_weldSkey != newValue)
                {
                    _weldSkey = newValue;
                    OnPropertyChanged(nameof(WeldSkey));
                }
            }
        }
        private const double DefaultTolerance = 2.0;
        private double _tolerance = DefaultTolerance;

        /// <summary>
        /// Tolerance is divided by millimetres per foot, so it is kept in millimetres. The default
        /// 2.0 gives about 0.00656 ft.
        /// </summary>
        internal double ToleranceInFeet => Tolerance / 304.8;

        public double Tolerance
        {
            get => _tolerance;
            set
            {
                if (_tolerance != value)
                {
                    _tolerance = value;
                    OnPropertyChanged(nameof(Tolerance));
                }
            }
        }
        private const string DefaultUnitsBore = "MM";
        private string _unitsBore = DefaultUnitsBore;
        public string UnitsBore
        {
            get
            {
                // Only "INCH", in any letter case, is kept; every other stored value reads as
                // "MM".
                return string.Equals(_unitsBore, "INCH", System.StringComparison.OrdinalIgnoreCase)
                    ? "INCH"
                    : DefaultUnitsBore;
            }
            set
            {
                // Normalises on write too: "inch" becomes "INCH", while "cm" or null becomes "MM".
                var newValue = string.Equals(value, "INCH", System.StringComparison.OrdinalIgnoreCase)
                    ? "INCH"
                    : DefaultUnitsBore;

                if (_unitsBore != newValue)
                {
                    _unitsBore = newValue;
                    OnPropertyChanged(nameof(UnitsBore));
                    // Both flag properties are derived from UnitsBore, so both are notified on
                    // every change.
                    OnPropertyChanged(nameof(IsUnitsBoreMm));
                    OnPropertyChanged(nameof(IsUnitsBoreInch));
                }
            }
        }
        /// <summary>
        /// Filled by the installation lookup that the constructor starts.
        /// </summary>
        [JsonIgnore] public List<string> Versions { get; private set; }
        /// <summary>
        /// Recomputed from SelectedVersion on every read, so it follows the current selection.
        /// </summary>
        [JsonIgnore] public string ExePath => Plant3dInstallationService.GetExecutablePath(SelectedVersion);
        [JsonIgnore] public string RegRoot => Plant3dInstallationService.GetRegistryRoot(SelectedVersion);

        /// <summary>
        /// Export counts as configured only when a version, a project folder and a template are all
        /// set. The fixed message text compared here never counts as a version.
        /// </summary>
        [JsonIgnore]
        public bool IsIsoExportConfigured =>
            !string.IsNullOrWhiteSpace(SelectedVersion) &&
            !string.Equals(SelectedVersion, "keine Plant3D Installation gefunden!", StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(ProjectFolder) &&
            !string.IsNullOrWhiteSpace(ProjectTemplate);

        [JsonIgnore]
        public bool IsUnitsBoreMm
        {
            get => UnitsBore == DefaultUnitsBore;
            set
            {
                // Assigning false does nothing; only true switches the units. This lets a pair of
                // mutually exclusive toggles bind to these two properties.
                if (value) UnitsBore = DefaultUnitsBore;
            }
        }

        [JsonIgnore]
        public bool IsUnitsBoreInch
        {
            get => UnitsBore == "INCH";
            set
            {
                if (value) UnitsBore = "INCH";
            }
        }

        /// <summary>
        /// Every construction runs the installation lookup. That includes the instance
        /// SettingsManager creates only to learn the file path, and each one the JSON deserializer
        /// creates.
        /// </summary>
        public IsoSettings()
        {
            InternalCoordinateSystem = true;
            ProjectNorth = true;

            Plant3dInstallationService.FindInstalledVersions(this, versions => { Versions = versions; });
        }

        public override string GetSettingsFilePath()
        {
            // Relies on SettingsManager.RootPath, which SettingsManager sets before it first asks
            // for this path.
            return Path.Combine(SettingsManager.RootPath, "IsoSettings.json");
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
