/*
 * Acts as both the window and its own binding source, pulling answer profiles and captured dialog
 * snapshots from DialogHandler and narrowing them for display. Snapshots go from LoadSnapshots
 * into allSnapshots, then BuildLanguageFilters derives the language checkboxes from them, and
 * ApplyFilters turns both into FilteredSnapshots; callers keep that order because filtering reads
 * the language section's visibility. A one-second timer compares stored revision numbers and
 * editability with DialogHandler and reloads only when something changed. Profile buttons call
 * DialogHandler and then reload, and the isLoadingProfiles flag stops those reloads from
 * re-activating a profile through the SelectedProfile setter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Settings;
using telretia.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

namespace telretia.Modules.DialogHandler.Windows
{
    public partial class DialogHandlerWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private DialogSnapshotListItem selectedSnapshot;
        private bool showAllKnownDialogs;
        private bool hideDialogsWithoutAnswers;
        private const string DialogAnswerProfilePathKey = "DialogHandler.Profile";
        /// <summary>
        /// True only while LoadProfiles rebuilds the list, so SelectedProfile assignments made
        /// there neither activate a profile nor reload snapshots.
        /// </summary>
        private bool isLoadingProfiles;
        /// <summary>
        /// Copy of DialogHandler.CanEditDialogAnswerProfiles from the last LoadProfiles; the timer
        /// compares it with the live value to notice a change.
        /// </summary>
        private bool profilesEditable;
        private DialogAnswerProfileListItem selectedProfile;
        /// <summary>
        /// Native handle of this window, registered with DialogScreenshotTrigger between
        /// SourceInitialized and Closed; IntPtr.Zero outside that span.
        /// </summary>
        private IntPtr excludedWindowHandle;
        /// <summary>
        /// Assigned through the field in the constructor, so the setter's rebuild and filtering do
        /// not run before any snapshots are loaded.
        /// </summary>
        private DialogFilterItem<bool> selectedCategory;

        private readonly DispatcherTimer snapshotRefreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        /// <summary>
        /// Revisions of the data now on screen; -1 until the first LoadSnapshots, and any mismatch
        /// on a tick triggers a reload.
        /// </summary>
        private long displayedSnapshotsRevision = -1;
        private long displayedCatalogRevision = -1;

        public ObservableCollection<DialogAnswerProfileListItem> Profiles { get; } =
            new ObservableCollection<DialogAnswerProfileListItem>();

        /// <summary>
        /// Value false lists every snapshot whose DialogType is not Failure, and true lists only
        /// DialogType.Failure snapshots.
        /// </summary>
        public ObservableCollection<DialogFilterItem<bool>> ListCategories { get; } =
            new ObservableCollection<DialogFilterItem<bool>>
            {
                new DialogFilterItem<bool>(false, i18n.GetString("DialogHandler_List_Dialogs")),
                new DialogFilterItem<bool>(true, i18n.GetString("DialogHandler_List_Failures"))
            };

        /// <summary>
        /// Passed to GetDialogSnapshotsForUi, so a change refetches from DialogHandler while
        /// keeping unsaved answers, whereas HideDialogsWithoutAnswers below only refilters the list
        /// already loaded.
        /// </summary>
        public bool ShowAllKnownDialogs
        {
            get => showAllKnownDialogs;
            set
            {
                if (showAllKnownDialogs == value) return;
                showAllKnownDialogs = value;
                OnPropertyChanged(nameof(ShowAllKnownDialogs));
                LoadSnapshots(true);
            }
        }

        public bool HideDialogsWithoutAnswers
        {
            get => hideDialogsWithoutAnswers;
            set
            {
                if (hideDialogsWithoutAnswers == value) return;
                hideDialogsWithoutAnswers = value;
                OnPropertyChanged(nameof(HideDialogsWithoutAnswers));
                ApplyFilters();
            }
        }

        /// <summary>
        /// Computed on each read, so LoadSnapshots raises its change notice after every reload.
        /// </summary>
        public string CatalogStateText =>
            DialogCatalog.TaskDialogsUnavailable
                ? i18n.GetString("DialogHandler_CatalogUnavailable")
                : string.Empty;

        public bool CanEditProfiles => profilesEditable;
        public string ProfileLoadError => DialogHandler.DialogAnswerProfilesLoadError;

        /// <summary>
        /// No backing field: reads and writes the persisted setting directly, and the equality
        /// check keeps a redundant write from raising a notice.
        /// </summary>
        public bool ShowAnswerToasts
        {
            get => Settings.DialogHandlerShowAnswerToasts.Value;
            set
            {
                if (Settings.DialogHandlerShowAnswerToasts.Value == value) return;
                Settings.DialogHandlerShowAnswerToasts.Value = value;
                OnPropertyChanged(nameof(ShowAnswerToasts));
            }
        }

        /// <summary>
        /// A user choice activates the profile by name; if activation fails, LoadProfiles reselects
        /// whatever DialogHandler reports as active. Snapshots then reload without preserving
        /// unsaved answers, so pending edits are discarded on a profile switch.
        /// </summary>
        public DialogAnswerProfileListItem SelectedProfile
        {
            get => selectedProfile;
            set
            {
                if (ReferenceEquals(selectedProfile, value)) return;
                selectedProfile = value;
                OnPropertyChanged(nameof(SelectedProfile));
                if (!isLoadingProfiles && selectedProfile != null)
                {
                    if (!DialogHandler.SetActiveDialogAnswerProfile(selectedProfile.ProfileName))
                    {
                        LoadProfiles();
                    }
                    LoadSnapshots();
                }
            }
        }

        private string newProfileName = string.Empty;

        public string NewProfileName
        {
            get => newProfileName;
            set
            {
                if (string.Equals(newProfileName, value, StringComparison.Ordinal)) return;
                newProfileName = value;
                OnPropertyChanged(nameof(NewProfileName));
            }
        }

        /// <summary>
        /// The language list depends on the category, so it is rebuilt before filtering.
        /// </summary>
        public DialogFilterItem<bool> SelectedCategory
        {
            get => selectedCategory;
            set
            {
                if (ReferenceEquals(selectedCategory, value)) return;
                selectedCategory = value;
                OnPropertyChanged(nameof(SelectedCategory));

                BuildLanguageFilters();
                ApplyFilters();
            }
        }

        /// <summary>
        /// Full result of the last LoadSnapshots. FilteredSnapshots is replaced by a new list on
        /// each ApplyFilters and announced manually, since it is not an observable collection.
        /// </summary>
        private IReadOnlyList<DialogSnapshotListItem> allSnapshots = Array.Empty<DialogSnapshotListItem>();
        public IReadOnlyList<DialogSnapshotListItem> FilteredSnapshots { get; private set; } =
            Array.Empty<DialogSnapshotListItem>();

        public ObservableCollection<DialogFilterItem<LanguageType>> LanguageFilters { get; } =
            new ObservableCollection<DialogFilterItem<LanguageType>>();

        public DialogSnapshotListItem SelectedSnapshot
        {
            get => selectedSnapshot;
            set
            {
                if (ReferenceEquals(selectedSnapshot, value)) return;
                selectedSnapshot = value;
                OnPropertyChanged(nameof(SelectedSnapshot));
            }
        }

        /// <summary>
        /// DataContext is set before loading so the bindings see the first data, and the timer
        /// starts last, after both lists exist.
        /// </summary>
        public DialogHandlerWindow()
        {
            InitializeComponent();
            StaticWindowHelpers.SetRevitAsOwner(this);
            SourceInitialized += DialogHandlerWindow_SourceInitialized;
            Closed += DialogHandlerWindow_Closed;
            selectedCategory = ListCategories[0];

            this.DataContext = this;
            LoadProfiles();
            LoadSnapshots();
            snapshotRefreshTimer.Tick += SnapshotRefreshTimer_Tick;
            snapshotRefreshTimer.Start();
        }

        /// <summary>
        /// SourceInitialized is the first point at which the window has a native handle to pass to
        /// DialogScreenshotTrigger.ExcludeWindow.
        /// </summary>
        private void DialogHandlerWindow_SourceInitialized(object sender, EventArgs e)
        {
            excludedWindowHandle = new WindowInteropHelper(this).Handle;
            DialogScreenshotTrigger.ExcludeWindow(excludedWindowHandle);
        }

        /// <summary>
        /// Stopping the timer ends the polling reloads, and the handle stored at SourceInitialized
        /// is handed back to IncludeWindow.
        /// </summary>
        private void DialogHandlerWindow_Closed(object sender, EventArgs e)
        {
            snapshotRefreshTimer.Stop();
            DialogScreenshotTrigger.IncludeWindow(excludedWindowHandle);
            excludedWindowHandle = IntPtr.Zero;
        }

        /// <summary>
        /// ProfileLoadError reads a DialogHandler value with no change event, so it is re-announced
        /// on every tick. A change in editability or in either revision reloads while keeping
        /// unsaved answers; both checks may trigger in the same tick.
        /// </summary>
        private void SnapshotRefreshTimer_Tick(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(ProfileLoadError));
            if (DialogHandler.CanEditDialogAnswerProfiles != profilesEditable)
            {
                LoadProfiles();
                LoadSnapshots(true);
            }
            if (DialogHandler.GetDialogSnapshotsRevision() != displayedSnapshotsRevision
                || DialogCatalog.Revision != displayedCatalogRevision)
            {
                LoadSnapshots(true);
            }
        }

        /// <summary>
        /// With preserveUnsavedAnswers, dirty items are reused in place of new wrappers wherever
        /// the fresh list has the same IdentityKey, so a chosen but unsaved answer survives a
        /// reload; dirty items whose key no longer appears are dropped. Two dirty items sharing a
        /// key would make ToDictionary throw.
        /// </summary>
        private void LoadSnapshots(bool preserveUnsavedAnswers = false)
        {
            var selectedIdentity = SelectedSnapshot?.Snapshot.IdentityKey;
            var unsavedItems = preserveUnsavedAnswers
                ? allSnapshots.Where(x => x.IsDirty).ToDictionary(x => x.Snapshot.IdentityKey, StringComparer.Ordinal)
                : new Dictionary<string, DialogSnapshotListItem>(StringComparer.Ordinal);
            // The catalog revision is recorded before fetching and the snapshot revision after it,
            // which are the values the timer compares against.
            displayedCatalogRevision = DialogCatalog.Revision;
            allSnapshots = DialogHandler.GetDialogSnapshotsForUi(ShowAllKnownDialogs)
                .Select(x => unsavedItems.TryGetValue(x.IdentityKey, out var unsaved)
                    ? unsaved
                    : new DialogSnapshotListItem(x))
                .ToList();
            displayedSnapshotsRevision = DialogHandler.GetDialogSnapshotsRevision();
            OnPropertyChanged(nameof(CatalogStateText));
            BuildLanguageFilters();
            ApplyFilters();
            // ApplyFilters may already have switched the selection to the first item; this
            // re-selects the item with the earlier IdentityKey (ordinal string equality) whenever
            // it is still visible.
            var restored = FilteredSnapshots.FirstOrDefault(x => x.Snapshot.IdentityKey == selectedIdentity);
            if (restored != null) SelectedSnapshot = restored;
        }

        /// <summary>
        /// Picks the active profile, otherwise the first one, otherwise null when the list is
        /// empty; the finally block clears the flag even if a DialogHandler call throws.
        /// </summary>
        private void LoadProfiles()
        {
            isLoadingProfiles = true;
            try
            {
                Profiles.Clear();
                foreach (var profile in DialogHandler.GetDialogAnswerProfilesForUi())
                {
                    Profiles.Add(new DialogAnswerProfileListItem(profile));
                }
                SelectedProfile = Profiles.FirstOrDefault(x => x.IsActive) ?? Profiles.FirstOrDefault();
                profilesEditable = DialogHandler.CanEditDialogAnswerProfiles;
                OnPropertyChanged(nameof(CanEditProfiles));
                OnPropertyChanged(nameof(ProfileLoadError));
            }
            finally
            {
                isLoadingProfiles = false;
            }
        }

        /// <summary>
        /// On failure only the profiles are reloaded and the typed name stays in the box; on
        /// success the box is cleared and snapshots reload for the newly listed profiles.
        /// </summary>
        private void CreateProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (!DialogHandler.CreateDialogAnswerProfile(NewProfileName))
            {
                LoadProfiles();
                return;
            }
            NewProfileName = string.Empty;
            LoadProfiles();
            LoadSnapshots();
        }

        /// <summary>
        /// The suggested file name is the sanitized profile name plus ".json". A picker exception
        /// is reported and ends the export, and a blank path is treated as a cancel. A failed
        /// export shows an error dialog naming the destination path.
        /// </summary>
        private void ExportProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedProfile == null) return;
            var initialFileName = $"{StringHelper.SanitizeFileName(SelectedProfile.ProfileName)}.json";
            string destinationPath;
            try
            {
                destinationPath = FileDialogHelper.GetSaveFilePath(
                    DialogAnswerProfilePathKey,
                    FileDialogType.JsonFile,
                    Globals.ModuleDirectory_DialogHandler,
                    initialFileName,
                    this,
                    "DialogHandler_ProfileExport_Title");
            }
            catch (Exception ex)
            {
                FileDialogHelper.ReportSelectionFailure(DialogAnswerProfilePathKey, ex, this);
                return;
            }
            if (string.IsNullOrWhiteSpace(destinationPath))
                return;

            if (!DialogHandler.ExportDialogAnswerProfile(SelectedProfile.ProfileName, destinationPath))
            {
                var dialog = new telretiaDialog(
                    i18n.GetString("DialogHandler_Window_Title"),
                    "DialogHandler.ProfileExportFailed",
                    TaskDialogIcon.TaskDialogIconError);
                dialog.Owner = this;
                dialog.MainContent = i18n.GetString("DialogHandler_ProfileExportFailed", destinationPath);
                dialog.CommonButtons = TaskDialogCommonButtons.Ok;
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// A null or empty name returned by ImportDialogAnswerProfile counts as failure; the
        /// profile list is reloaded in both outcomes, but snapshots only on success.
        /// </summary>
        private void ImportProfileButton_Click(object sender, RoutedEventArgs e)
        {
            string filePath;
            try
            {
                filePath = FileDialogHelper.GetOpenFilePath(
                    DialogAnswerProfilePathKey,
                    FileDialogType.JsonFile,
                    Globals.ModuleDirectory_DialogHandler,
                    this,
                    "DialogHandler_ProfileImport_Title");
            }
            catch (Exception ex)
            {
                FileDialogHelper.ReportSelectionFailure(DialogAnswerProfilePathKey, ex, this);
                return;
            }
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            var importedName = DialogHandler.ImportDialogAnswerProfile(filePath);
            if (string.IsNullOrEmpty(importedName))
            {
                LoadProfiles();
                return;
            }

            LoadProfiles();
            LoadSnapshots();
        }

        /// <summary>
        /// Does nothing unless a profile is selected and its CanDelete is true; the name is read
        /// before the call because LoadProfiles replaces the selected item.
        /// </summary>
        private void DeleteProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedProfile == null || !SelectedProfile.CanDelete) return;
            var deletedName = SelectedProfile.ProfileName;
            if (!DialogHandler.DeleteDialogAnswerProfile(deletedName))
            {
                LoadProfiles();
                return;
            }

            LoadProfiles();
            LoadSnapshots();
        }

        /// <summary>
        /// Check states are remembered per language before the list is cleared and are reapplied to
        /// languages that reappear; a new language keeps the item's initial IsChecked.
        /// </summary>
        private void BuildLanguageFilters()
        {
            var checkedMap = LanguageFilters.ToDictionary(x => x.Value, x => (bool?)x.IsChecked);
            LanguageFilters.Clear();

            // C# evaluates == from left to right, so this is (DialogType == Failure) == category
            // value, and a null category counts as false. Example: a Failure snapshot under the
            // Dialogs entry gives true == false, so it is excluded.
            var languages = allSnapshots
                .Where(x => x.Snapshot.DialogType == DialogType.Failure == (SelectedCategory?.Value ?? false))
                .Select(x => x.Snapshot.Language)
                .Distinct()
                .OrderBy(x => x.ToString())
                .ToList();

            foreach (var language in languages)
            {
                var filter = new DialogFilterItem<LanguageType>(language, language.ToString());
                if (checkedMap.TryGetValue(language, out var isChecked) && isChecked.HasValue)
                    filter.IsChecked = isChecked.Value;
                LanguageFilters.Add(filter);
            }

            // The section appears only when the category has more than one language; ApplyFilters
            // reads this visibility to decide whether language checks apply at all.
            LanguageFilterSection.Visibility = languages.Count > 1
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void ApplyFilters()
        {
            var query = SearchTextBox.Text?.Trim() ?? string.Empty;
            var visibleLanguages = LanguageFilters
                .Where(x => x.IsChecked)
                .Select(x => x.Value)
                .ToHashSet();

            // While the language section is hidden, checks are ignored, so a language left
            // unchecked from earlier cannot hide the only remaining language. The search text is
            // trimmed, and the result is sorted by DisplayTitle.
            FilteredSnapshots = allSnapshots
                .Where(x => x.Snapshot.DialogType == DialogType.Failure == (SelectedCategory?.Value ?? false))
                .Where(x => LanguageFilterSection.Visibility != Visibility.Visible
                            || visibleLanguages.Contains(x.Snapshot.Language))
                .Where(x => x.Matches(query))
                .Where(x => !HideDialogsWithoutAnswers || x.HasAnswerOptions)
                .OrderBy(x => x.DisplayTitle)
                .ToList();
            OnPropertyChanged(nameof(FilteredSnapshots));

            // When filtering removes the current selection, the first visible item is selected
            // instead, or null when nothing matches.
            if (SelectedSnapshot == null || !FilteredSnapshots.Contains(SelectedSnapshot))
                SelectedSnapshot = FilteredSnapshots.FirstOrDefault();
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Asks DialogHandler to refresh its data first, then reloads both lists while keeping
        /// unsaved answers.
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            DialogHandler.RefreshDialogDataForUi();
            LoadProfiles();
            LoadSnapshots(true);
        }

        private void FilterToggle_Changed(object sender, RoutedEventArgs e)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Does nothing when no answer is chosen. When DialogHandler rejects the save, an error
        /// dialog appears and the item is not marked saved. Exceptions are written to the log
        /// instead of being shown.
        /// </summary>
        private void SaveAnswerButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedSnapshot == null) return;

            try
            {
                if (SelectedSnapshot.SelectedAnswer == null)
                {
                    return;
                }

                if (!DialogHandler.SaveDialogAnswer(
                    SelectedSnapshot.Snapshot,
                    SelectedSnapshot.SelectedAnswer.Answer))
                {
                    var answerErrorDialog = new telretiaDialog(
                        i18n.GetString("DialogHandler_Window_Title"),
                        "DialogHandler.SaveAnswerFailed",
                        TaskDialogIcon.TaskDialogIconError)
                    {
                        MainContent = i18n.GetString("DialogHandler_SaveAnswerFailed"),
                        CommonButtons = TaskDialogCommonButtons.Close
                    };
                    answerErrorDialog.ShowDialog();
                    return;
                }

                SelectedSnapshot.MarkSaved();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
