/*
 * Builds the settings editor as one tab per setting group, each holding one editable item per
 * setting, and saves the edits back to Settings. The constructor first reloads settings when the
 * last load failed or a save conflict was recorded, then wraps every editable setting in a
 * SettingEditItem and groups them. Saving runs in a fixed order: validate every item, check for
 * conflicting changes and apply inside ApplyChangesWithoutAutoSave, write the file, then notify
 * modules and the ribbon. Each SettingEditItem keeps its text as shown at opening and its stored
 * string at opening, so unedited items are skipped and edits made elsewhere meanwhile are caught.
 */
using Autodesk.Revit.UI;
using telretia.UI;
using telretia.UI.Ribbon;
using telretia.UI.Behaviors;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TextBox = System.Windows.Controls.TextBox;

namespace telretia.Core.Settings.Windows
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Built once in the constructor; the tabs are bound to these same item instances, so Save,
        /// validation and focus searching all find the edited items by reference.
        /// </summary>
        private readonly List<SettingEditGroup> _groups;

        public SettingsWindow()
        {
            InitializeComponent();
            StaticWindowHelpers.SetRevitAsOwner(this);
            StaticWindowHelpers.SetMaxHeightToRevitWindow(this, 0.75);

            // Read before Reload so that the notice below reflects the state when the editor
            // opened, whatever Reload does to the flag.
            var reloadedAfterSaveConflict = Settings.HasSaveConflict;
            if (Settings.HasLoadFailure || reloadedAfterSaveConflict)
            {
                Settings.Reload();
            }

            // Checked again after the reload: if loading still fails, the editor stays read-only
            // with tabs and Save disabled, so no edits are made against settings that never
            // loaded.
            if (Settings.HasLoadFailure)
            {
                LoadErrorText.Text = "Settings_LoadFailed".Translate(Settings.IniFilePath);
                LoadErrorText.Visibility = Visibility.Visible;
                SettingsTabControl.IsEnabled = false;
                SaveButton.IsEnabled = false;
            }
            else if (reloadedAfterSaveConflict)
            {
                LoadErrorText.Text = "Settings_ConflictReloaded".Translate(Settings.IniFilePath);
                LoadErrorText.Visibility = Visibility.Visible;
            }

            VersionNumber.Text = Globals.AddinVersionNumber ?? "";
            // GroupBy keeps the order in which groups and items first appear; each tab takes its
            // display name from the first item of its group.
            _groups = Settings.GetEditableSettings()
                .Select(x => new SettingEditItem(x))
                .GroupBy(x => x.GroupName)
                .Select(x =>
                {
                    var first = x.First();
                    return new SettingEditGroup(x.Key, first.GroupDisplayName, x.ToList());
                })
                .ToList();
            SettingsTabControl.ItemsSource = _groups;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is applied while settings are unloaded, matching the disabled Save button.
            if (Settings.HasLoadFailure)
            {
                return;
            }

            // savedToDisk and phase advance with each step so the catch block can log where it
            // failed and choose between the save-failure and the refresh-failure message.
            var savedToDisk = false;
            var phase = "applying edited values";
            try
            {
                // Validation covers all tabs before anything is applied; the first invalid item's
                // tab is selected and UpdateLayout generates its content so the visual-tree search
                // can find its TextBox.
                var invalidItem = _groups
                    .SelectMany(group => group.Items)
                    .FirstOrDefault(item => item.HasValidationError);
                if (invalidItem != null)
                {
                    SettingsTabControl.SelectedItem = _groups.First(group => group.Items.Contains(invalidItem));
                    SettingsTabControl.UpdateLayout();
                    FocusInvalidEditor(SettingsTabControl, invalidItem);
                    return;
                }

                Logger.Write("Saving settings from settings window.", LogLevel.Info);
                var editConflict = false;
                // The conflict check and the applying share one callback, and any conflict returns
                // before the first Apply, so either every edit is applied or none; editConflict
                // carries the outcome out of the lambda.
                Settings.ApplyChangesWithoutAutoSave(() =>
                {
                    var conflictingItems = _groups
                        .SelectMany(group => group.Items)
                        .Where(item => item.HasConcurrentChange)
                        .ToList();
                    if (conflictingItems.Count > 0)
                    {
                        editConflict = true;
                        Settings.ReportSaveConflict(
                            "Settings changed after the editor opened: " +
                            string.Join(", ", conflictingItems.Select(item => $"[{item.GroupName}] {item.Key}")));
                        return;
                    }

                    foreach (var group in _groups)
                    {
                        foreach (var item in group.Items)
                        {
                            item.Apply();
                        }
                    }
                });
                if (editConflict)
                {
                    ShowSaveFailure();
                    return;
                }

                phase = "saving the settings file";
                // A failed write still goes on to refresh modules and the ribbon, since Apply has
                // already changed the values in memory; the failure dialog comes afterwards and
                // the window stays open.
                savedToDisk = Settings.TrySave();
                if (savedToDisk)
                {
                    Logger.Write($"Settings window changes were saved. File: '{Settings.IniFilePath}'.", LogLevel.Info);
                }

                phase = "refreshing the affected tools and interface";
                TelretiaModules.Invoke(nameof(TelretiaModule.OnSettingsChanged), module => module.OnSettingsChanged());

                RibbonMenu.UpdateRibbonState();
                if (!savedToDisk)
                {
                    ShowSaveFailure();
                    return;
                }

                // The window closes with a true result only when applying, saving and refreshing
                // all succeeded.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // A failure after the file was written is only a warning and is reported as a
                // refresh problem; before that it is an error and reported as a save failure.
                var level = savedToDisk ? LogLevel.Warning : LogLevel.Error;
                Logger.Write($"Settings window failed while {phase}. File saved: {savedToDisk}; File: '{Settings.IniFilePath}'.", level);
                Logger.Write(ex, level);
                if (savedToDisk)
                {
                    ShowRefreshFailure();
                }
                else
                {
                    ShowSaveFailure();
                }
            }
        }

        private void ShowSaveFailure()
        {
            // A save conflict locks the editor instead of showing a dialog; reopening the window
            // makes the constructor reload the settings.
            if (Settings.HasSaveConflict)
            {
                LoadErrorText.Text = "Settings_SaveConflict".Translate(Settings.IniFilePath);
                LoadErrorText.Visibility = Visibility.Visible;
                SettingsTabControl.IsEnabled = false;
                SaveButton.IsEnabled = false;
                return;
            }

            var dialog = new telretiaDialog("WindowTitle_Settings".Translate(), "Telretia.Settings.SaveFailed", TaskDialogIcon.TaskDialogIconError)
            {
                Owner = this,
                MainInstruction = "Settings_SaveFailedTitle".Translate(),
                MainContent = "Settings_SaveFailed".Translate(Settings.IniFilePath),
                CommonButtons = TaskDialogCommonButtons.Ok
            };
            dialog.ShowDialog();
        }

        private void ShowRefreshFailure()
        {
            var dialog = new telretiaDialog("WindowTitle_Settings".Translate(), "Telretia.Settings.RefreshFailed", TaskDialogIcon.TaskDialogIconWarning)
            {
                Owner = this,
                MainInstruction = "Settings_RefreshFailedTitle".Translate(),
                MainContent = "Settings_RefreshFailed".Translate(Settings.IniFilePath),
                CommonButtons = TaskDialogCommonButtons.Ok
            };
            dialog.ShowDialog();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Edits live only in the SettingEditItem objects until Save, so closing here leaves
            // Settings unchanged.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Depth-first search for the TextBox whose DataContext is this exact item; the first match
        /// stops the search, and false means the item's tab content has not been generated.
        /// </summary>
        private static bool FocusInvalidEditor(DependencyObject parent, SettingEditItem item)
        {
            if (parent is TextBox textBox && ReferenceEquals(textBox.DataContext, item))
            {
                textBox.BringIntoView();
                textBox.Focus();
                textBox.SelectAll();
                return true;
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                if (FocusInvalidEditor(VisualTreeHelper.GetChild(parent, i), item))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Holds one setting's text as edited in the window; _initialValue is the text shown at opening
    /// and _initialStoredValue the stored string at opening, and the two can differ for double
    /// settings.
    /// </summary>
    public class SettingEditItem : INotifyPropertyChanged
    {
        private string _value;
        private readonly string _initialValue;
        private readonly string _initialStoredValue;

        public Settings.ISetting Setting { get; }
        public string GroupName { get; }
        public string GroupDisplayName { get; }
        public string Key { get; }
        public string DisplayName { get; }

        public string Value
        {
            get => _value;
            set
            {
                // Equal text changes nothing and raises no events; any new text also notifies
                // every property computed from Value so the bindings refresh.
                if (_value == value)
                {
                    return;
                }

                _value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BooleanValue)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValidationError)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasValidationError)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsTabAppearanceSetting =>
            Setting == Settings.ModuleTabColorActive ||
            Setting == Settings.ModuleTabWidthActive;

        public bool IsPipeRotationAngleSetting =>
            Setting == Settings.PipeFittingWheelRotationAngle;

        public bool IsPipeRotationSetting =>
            IsPipeRotationAngleSetting ||
            Setting == Settings.PipeFittingWheelRotationEnabled;

        public bool IsSwitchSetting => Setting is Settings.Setting<bool>;
        public bool IsIntegerSetting => Setting is Settings.Setting<int>;
        public bool IsNumberSetting => Setting is Settings.Setting<double>;
        public bool IsNumericSetting => IsIntegerSetting || IsNumberSetting;
        public bool HasValidationError => !string.IsNullOrEmpty(ValidationError);

        /// <summary>
        /// Order matters: the rotation angle is range-checked even when unedited, whereas any other
        /// double setting left at its opening text counts as valid without parsing. Integers must
        /// pass TryParseInteger, and other numbers must parse to a finite value, so a parsed NaN or
        /// infinity is rejected.
        /// </summary>
        public string ValidationError
        {
            get
            {
                if (IsPipeRotationAngleSetting && !TryGetRotationAngle(out _))
                {
                    return "Settings_PipeFittingWheelRotationAngleInvalid".Translate();
                }

                if (IsNumberSetting && Value == _initialValue)
                {
                    return string.Empty;
                }

                if (IsIntegerSetting && !TextBoxInputBehavior.TryParseInteger(Value, out _))
                {
                    return "Settings_IntegerValueInvalid".Translate();
                }

                if (IsNumberSetting &&
                    (!TextBoxInputBehavior.TryParseNumber(Value, out var number) ||
                    double.IsNaN(number) ||
                    double.IsInfinity(number)))
                {
                    return "Settings_NumberValueInvalid".Translate();
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Text that does not parse as a boolean reads as false; setting the property stores
        /// bool.ToString, "True" or "False".
        /// </summary>
        public bool BooleanValue
        {
            get =>
                bool.TryParse(Value, out var parsedValue) &&
                parsedValue;
            set => Value = value.ToString();
        }

        public SettingEditItem(Settings.ISetting setting)
        {
            Setting = setting;
            GroupName = setting.GroupName;
            // The known group names get translated titles; other group names are translated
            // only for the pipe rotation settings and otherwise shown as given.
            GroupDisplayName = GroupName switch
            {
                "General" => "Settings_GroupGeneral".Translate(),
                "Geometry" => "Settings_GroupGeometry".Translate(),
                "Paths" => "Settings_GroupPaths".Translate(),
                "Modules" => "Settings_GroupModules".Translate(),
                "StartPage" => "StartPage_Title".Translate(),
                _ => IsPipeRotationSetting
                    ? setting.GroupDisplayName.Translate()
                    : setting.GroupDisplayName
            };
            Key = setting.Key;
            DisplayName = Key switch
            {
                "ProjectCode" => "Settings_ProjectCode".Translate(),
                "RetryCount" => "Settings_RetryCount".Translate(),
                "OffsetMm" => "Settings_OffsetMm".Translate(),
                "ExportFolder" => "Settings_ExportFolder".Translate(),
                _ => IsSwitchSetting || IsPipeRotationSetting
                    ? setting.DisplayName.Translate()
                    : setting.DisplayName
            };
            // Double settings are shown in the current culture, everything else through
            // GetValueAsString; edits are later compared with this display text, while conflicts
            // are compared with the stored string.
            Value = setting is Settings.Setting<double> doubleSetting
                ? doubleSetting.Value.ToString(CultureInfo.CurrentCulture)
                : setting.GetValueAsString();
            _initialValue = Value;
            _initialStoredValue = setting.GetValueAsString();
        }

        /// <summary>
        /// Accepts angles in (0, 360]: 360 passes, 0 and 361 fail.
        /// </summary>
        internal bool TryGetRotationAngle(out double angle)
        {
            return TextBoxInputBehavior.TryParseNumber(Value, out angle) &&
                   angle > 0 && angle <= 360;
        }

        /// <summary>
        /// Throws on invalid text; parsed integers and numbers are written with the invariant
        /// culture, so 1.5 is always "1.5", and other kinds use the setting's own normalisation.
        /// </summary>
        private string GetNormalizedValue()
        {
            if (HasValidationError)
            {
                throw new FormatException("The edited setting value is invalid.");
            }

            if (IsIntegerSetting &&
                TextBoxInputBehavior.TryParseInteger(Value, out var integer))
            {
                return integer.ToString(CultureInfo.InvariantCulture);
            }

            if (IsNumberSetting &&
                TextBoxInputBehavior.TryParseNumber(Value, out var number))
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }

            return Setting.NormalizeValueFromString(Value);
        }

        /// <summary>
        /// An unedited item never conflicts. An edited one conflicts only if the stored value
        /// changed after opening and differs from the edit: opened at "3", changed elsewhere to
        /// "5", typed "5" gives no conflict, typed "4" does.
        /// </summary>
        internal bool HasConcurrentChange
        {
            get
            {
                if (Value == _initialValue)
                {
                    return false;
                }

                var value = GetNormalizedValue();
                var currentValue = Setting.GetValueAsString();
                return currentValue != _initialStoredValue && currentValue != value;
            }
        }

        /// <summary>
        /// Unedited items are skipped. The rotation angle is range-checked and assigned as a
        /// double; every other setting goes through its normalised string, and any exception
        /// reaches the catch in SaveButton_Click.
        /// </summary>
        public void Apply()
        {
            if (Value == _initialValue)
            {
                return;
            }

            if (IsPipeRotationAngleSetting)
            {
                if (!TryGetRotationAngle(out var angle))
                {
                    throw new FormatException("The pipe fitting rotation angle must be greater than zero and at most 360 degrees.");
                }

                Settings.PipeFittingWheelRotationAngle.Value = angle;
                return;
            }

            Setting.SetValueFromString(GetNormalizedValue());
        }
    }

    /// <summary>
    /// One tab of the editor; Items is the same list that Save walks through.
    /// </summary>
    public class SettingEditGroup
    {
        public string GroupName { get; }
        public string DisplayName { get; }
        public List<SettingEditItem> Items { get; }

        public SettingEditGroup(string groupName, string displayName, List<SettingEditItem> items)
        {
            GroupName = groupName;
            DisplayName = displayName;
            Items = items;
        }
    }
}
