/*
 * Turns each captured DialogSnapshot into a list row (DialogSnapshotListItem) that holds a title,
 * identifier, message, notes and a filtered set of answer choices, and tracks the user's chosen
 * answer with a dirty flag and change notifications. Answers are wrapped as DialogAnswerListItem,
 * answer profiles as DialogAnswerProfileListItem, and filter choices as DialogFilterItem. When the
 * dialog catalog knows a dialog, TaskDialogPreview rebuilds its texts, system icons, command links
 * and buttons for display; otherwise a screenshot file is loaded on demand. The owner calls
 * MarkSaved after persisting a choice and RefreshAnswerState whenever stored answers change, so
 * the override text stays current.
 */
using Autodesk.Windows;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using telretia.Core;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace telretia.Modules.DialogHandler.Windows
{
    /// <summary>
    /// Starts checked, so every filter value is included until the user unchecks it.
    /// </summary>
    public sealed class DialogFilterItem<T>(T value, string displayName)
    {
        public T Value { get; } = value;
        public string DisplayName { get; } = displayName;
        public bool IsChecked { get; set; } = true;
    }

    public sealed class DialogAnswerListItem
    {
        internal DialogAnswerSnapshot Answer { get; }
        public string DisplayName { get; }
        public string SupportingText => Answer.SupportingText;

        internal DialogAnswerListItem(DialogAnswerSnapshot answer, bool isFailure)
        {
            Answer = answer;
            // Localized text replaces the caption for DialogNone on any dialog, and for
            // DialogCancel or FailureDeleteWarning only on failures; for example, a failure's
            // cancel answer shows the DialogHandler_Answer_DialogCancel resource instead of its
            // captured caption.
            DisplayName = answer.AnswerId == DialogAnswerId.DialogNone
                || (isFailure && (answer.AnswerId == DialogAnswerId.DialogCancel
                    || answer.AnswerId == DialogAnswerId.FailureDeleteWarning))
                ? telretia.Core.i18n.GetString($"DialogHandler_Answer_{answer.AnswerId}")
                : answer.Caption;
        }
    }

    /// <summary>
    /// All text fields are computed once in the constructor; afterwards only the selected answer,
    /// IsDirty and the answer-state pair change, and each change raises PropertyChanged.
    /// </summary>
    public sealed class DialogSnapshotListItem : INotifyPropertyChanged
    {
        private DialogAnswerListItem? selectedAnswer;
        private BitmapImage? screenshotImage;
        private TaskDialogPreview? taskDialogPreview;
        /// <summary>
        /// Set only by RefreshAnswerState, which also raises its change notification.
        /// </summary>
        public bool HasAnswerOverride { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        internal DialogSnapshot Snapshot { get; }
        public string DisplayTitle { get; }
        public string DialogIdentifierText { get; }
        public string MetaText { get; }
        public string MessageText { get; }
        public string AnswerStateText { get; private set; }
        public string NoteText { get; }
        public bool IsUnavailable => Snapshot.IsUnavailable;
        /// <summary>
        /// False when the list is empty or holds nothing but the DialogNone entry.
        /// </summary>
        public bool HasAnswerOptions => AvailableAnswers.Any(x => x.Answer.AnswerId != DialogAnswerId.DialogNone);
        /// <summary>
        /// Loaded on first read and kept; a failed load leaves the field null, so the next read
        /// tries the file again.
        /// </summary>
        public BitmapImage? ScreenshotImage => screenshotImage ?? (screenshotImage = LoadScreenshot(Snapshot.ScreenshotFilePath));
        public string ScreenshotStateText
        {
            get
            {
                // Reading ScreenshotImage here triggers the lazy load.
                if (ScreenshotImage != null)
                    return string.Empty;

                return telretia.Core.i18n.GetString(IsUnavailable ? "DialogHandler_NoPreview" : "DialogHandler_NoScreenshot");
            }
        }

        /// <summary>
        /// A catalog miss assigns null, so the lookup runs again on every read until it succeeds.
        /// </summary>
        public TaskDialogPreview? TaskDialogPreview => taskDialogPreview
            ??= DialogCatalog.TryGetTaskDialog(Snapshot.DialogId, out var dialog)
                ? new TaskDialogPreview(dialog)
                : null;

        /// <summary>
        /// Driven by Snapshot.HasCatalogPreview, not by whether TaskDialogPreview resolved.
        /// </summary>
        public Visibility TaskDialogPreviewVisibility => Snapshot.HasCatalogPreview
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// Shown only for non-failure dialogs without a catalog preview, so at most one of preview
        /// and screenshot is visible.
        /// </summary>
        public Visibility ScreenshotVisibility => Snapshot.DialogType != DialogType.Failure
            && !Snapshot.HasCatalogPreview
                ? Visibility.Visible
                : Visibility.Collapsed;

        public Visibility MessageRowVisibility => Snapshot.DialogType != DialogType.Failure
            ? Visibility.Visible
            : Visibility.Collapsed;

        public Visibility FailureDetailsVisibility => Snapshot.DialogType == DialogType.Failure
            ? Visibility.Visible
            : Visibility.Collapsed;

        public ObservableCollection<DialogAnswerListItem> AvailableAnswers { get; }
        public bool IsDirty { get; private set; }
        public bool CanSave => SelectedAnswer != null;

        /// <summary>
        /// Any new reference marks the row dirty, null included; the constructor writes the backing
        /// field directly so the initial selection does not.
        /// </summary>
        public DialogAnswerListItem? SelectedAnswer
        {
            get => selectedAnswer;
            set
            {
                if (ReferenceEquals(selectedAnswer, value))
                    return;

                selectedAnswer = value;
                IsDirty = true;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanSave));
            }
        }

        internal DialogSnapshotListItem(DialogSnapshot snapshot)
        {
            Snapshot = snapshot;
            DisplayTitle = GetDisplayTitle(snapshot);
            // An id of "0" counts as absent, and the title is used instead.
            DialogIdentifierText = !string.IsNullOrWhiteSpace(snapshot.DialogId) && snapshot.DialogId != "0"
                ? snapshot.DialogId
                : DisplayTitle;
            MetaText = $"{telretia.Core.i18n.GetString($"DialogHandler_DialogType_{snapshot.DialogType}")} · {snapshot.Language}";
            MessageText = GetMessageText(snapshot);
            // Only permitted answers are kept. Failures and unavailable dialogs keep them all;
            // other dialogs also need an AutomationId, except DialogNone, which always stays.
            AvailableAnswers = new ObservableCollection<DialogAnswerListItem>(snapshot.AvailableAnswers
                .Where(x => x.IsPermitted
                    && (snapshot.DialogType == DialogType.Failure
                        || snapshot.IsUnavailable
                        || x.AnswerId == DialogAnswerId.DialogNone
                        || !string.IsNullOrWhiteSpace(x.AutomationId)))
                .Select(x => new DialogAnswerListItem(x, snapshot.DialogType == DialogType.Failure)));
            NoteText = GetNoteText(snapshot, AvailableAnswers);
            var storedText = DialogHandler.GetStoredButtonText(snapshot);
            // Stored button text is matched exactly, case included, against captions; with no
            // stored text, the DesiredAnswer id is used, defaulting to DialogNone. Stored text
            // that matches no caption leaves the selection null, so CanSave is false.
            selectedAnswer = !string.IsNullOrWhiteSpace(storedText)
                ? AvailableAnswers.FirstOrDefault(x => string.Equals(x.Answer.Caption, storedText, StringComparison.Ordinal))
                : AvailableAnswers.FirstOrDefault(x => x.Answer.AnswerId == (snapshot.DesiredAnswer?.AnswerId ?? DialogAnswerId.DialogNone));
            RefreshAnswerState();
        }

        public void MarkSaved()
        {
            IsDirty = false;
            RefreshAnswerState();
        }

        /// <summary>
        /// A blank query matches every row; otherwise it is a case-insensitive substring test over
        /// the listed fields.
        /// </summary>
        public bool Matches(string query) =>
            string.IsNullOrWhiteSpace(query)
            || Contains(DisplayTitle, query)
            || Contains(MetaText, query)
            || Contains(MessageText, query)
            || Contains(Snapshot.DialogId, query)
            || Contains(Snapshot.FailureGuid, query)
            || Contains(Snapshot.CleanMessage, query);

        public void RefreshAnswerState()
        {
            var storedText = DialogHandler.GetStoredButtonText(Snapshot);
            var storedAnswer = AvailableAnswers.FirstOrDefault(x =>
                x.Answer.AnswerId == Snapshot.DesiredAnswer?.AnswerId);
            // An override exists when button text is stored or DesiredAnswer is something other
            // than DialogNone. The text then prefers the stored text, then the list's display
            // name, then the DesiredAnswer caption; the null-forgiving operator holds because
            // blank stored text here implies DesiredAnswer is set.
            HasAnswerOverride = !string.IsNullOrWhiteSpace(storedText)
                || Snapshot.DesiredAnswer != null && Snapshot.DesiredAnswer.AnswerId != DialogAnswerId.DialogNone;
            AnswerStateText = HasAnswerOverride
                ? telretia.Core.i18n.GetString("DialogHandler_CurrentAnswerOverride", string.IsNullOrWhiteSpace(storedText)
                    ? storedAnswer?.DisplayName ?? Snapshot.DesiredAnswer!.Caption
                    : storedText)
                : telretia.Core.i18n.GetString("DialogHandler_NoAnswerOverride");
            // Both properties have private setters that do not notify, so the notifications are
            // raised here.
            OnPropertyChanged(nameof(HasAnswerOverride));
            OnPropertyChanged(nameof(AnswerStateText));
        }

        private static bool Contains(string? value, string query) =>
            !string.IsNullOrEmpty(value) && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// The first usable source in this order wins. Texts go through Limit at 90 characters; for
        /// example, a 120-character failure message becomes its first 90 characters, trailing
        /// spaces trimmed, plus an ellipsis.
        /// </summary>
        private static string GetDisplayTitle(DialogSnapshot snapshot)
        {
            if (snapshot.DialogType == DialogType.Failure && !string.IsNullOrWhiteSpace(snapshot.Message))
                return Limit(snapshot.Message!, 90);

            if (snapshot.DialogType == DialogType.TaskDialog && !string.IsNullOrWhiteSpace(snapshot.WindowTitle))
                return Limit(snapshot.WindowTitle!, 90);

            if (snapshot.NativeWindowOnly && !string.IsNullOrWhiteSpace(snapshot.CleanMessage))
                return Limit(snapshot.CleanMessage!, 90);

            if (!string.IsNullOrWhiteSpace(snapshot.DialogId) && snapshot.DialogId != "0")
                return snapshot.DialogId!;

            if (!string.IsNullOrWhiteSpace(snapshot.CleanMessage))
                return Limit(snapshot.CleanMessage!, 90);

            if (!string.IsNullOrWhiteSpace(snapshot.Message))
                return Limit(snapshot.Message!, 90);

            if (!string.IsNullOrWhiteSpace(snapshot.FailureGuid))
                return snapshot.FailureGuid!;

            return telretia.Core.i18n.GetString("DialogHandler_UnknownDialog");
        }

        private static string GetMessageText(DialogSnapshot snapshot)
        {
            // Instruction and content are joined by a newline, skipping whichever is blank.
            if (!string.IsNullOrWhiteSpace(snapshot.MainInstruction) || !string.IsNullOrWhiteSpace(snapshot.MainContent))
                return string.Join(Environment.NewLine, new[] { snapshot.MainInstruction, snapshot.MainContent }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));

            // A native-window-only dialog that has a title gets the placeholder even when Message
            // is set.
            if (snapshot.NativeWindowOnly && !string.IsNullOrWhiteSpace(snapshot.WindowTitle))
                return telretia.Core.i18n.GetString("DialogHandler_NoMessage");

            if (!string.IsNullOrWhiteSpace(snapshot.Message))
                return snapshot.Message!;

            if (!snapshot.NativeWindowOnly && !string.IsNullOrWhiteSpace(snapshot.CleanMessage))
                return snapshot.CleanMessage!;

            return telretia.Core.i18n.GetString("DialogHandler_NoMessage");
        }

        /// <summary>
        /// Collects up to three localized notes (unavailable in this version, suppressed with a
        /// stored answer, the default answer) and joins them by newlines, giving an empty string
        /// when none apply.
        /// </summary>
        private static string GetNoteText(
            DialogSnapshot snapshot,
            IEnumerable<DialogAnswerListItem> answers)
        {
            var notes = new List<string>();
            if (snapshot.IsUnavailable)
                notes.Add(telretia.Core.i18n.GetString("DialogHandler_UnavailableInVersion", Globals.RevitVersionNumber));

            if (snapshot.DialogType != DialogType.Failure
                && DnsmIds.TryGetAnswer(snapshot.DialogId, out var dnsmAnswer))
            {
                // The suppressed answer is labelled by the non-None answer whose ApiValue text
                // equals the stored value, or by that raw value when none matches.
                var dnsmLabel = answers
                    .FirstOrDefault(x => x.Answer.AnswerId != DialogAnswerId.DialogNone
                        && x.Answer.ApiValue.ToString() == dnsmAnswer)?.DisplayName
                    ?? dnsmAnswer;
                notes.Add(telretia.Core.i18n.GetString("DialogHandler_RevitSuppressesDialog", dnsmLabel));
            }

            var defaultAnswer = answers.FirstOrDefault(x => x.Answer.IsDefault
                && x.Answer.AnswerId != DialogAnswerId.DialogNone);
            if (defaultAnswer != null)
                notes.Add(telretia.Core.i18n.GetString("DialogHandler_RevitDefaultAnswer", defaultAnswer.DisplayName));
            return string.Join(Environment.NewLine, notes);
        }

        private static BitmapImage? LoadScreenshot(string? path)
        {
            // A missing path or file returns null without logging; only decode failures are
            // logged.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit so the file is not held open, and
                // Freeze lets the image be used off its creating thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Warning, "LoadScreenshot");
                return null;
            }
        }

        /// <summary>
        /// Cuts to maxLength characters, trims trailing whitespace and appends an ellipsis; shorter
        /// or empty values pass through unchanged.
        /// </summary>
        private static string Limit(string value, int maxLength) =>
            string.IsNullOrEmpty(value) || value.Length <= maxLength
                ? value
                : value.Substring(0, maxLength).TrimEnd() + "…";

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public sealed class DialogAnswerProfileListItem
    {
        public string ProfileName { get; }
        public string DisplayName { get; }
        public bool IsActive { get; }
        public bool CanDelete { get; }

        internal DialogAnswerProfileListItem(DialogAnswerProfileSummary profile)
        {
            ProfileName = profile.Name;
            IsActive = profile.IsActive;
            CanDelete = profile.CanDelete;
            // Only the label is localized for the default profile; ProfileName keeps the real name
            // for profile operations.
            DisplayName = profile.IsDefault
                ? telretia.Core.i18n.GetString("DialogHandler_Profile_Default")
                : profile.Name;
        }
    }

    public sealed class TaskDialogPreview
    {
        /// <summary>
        /// Shared by all previews and filled on the first use of each icon kind.
        /// </summary>
        private static readonly Dictionary<TaskDialogIcon, BitmapSource?> Icons = [];

        internal TaskDialogPreview(DialogCatalog.CatalogTaskDialog dialog)
        {
            WindowTitle = dialog.WindowTitle;
            MainInstruction = dialog.MainInstruction;
            ContentText = dialog.ContentText;
            ExpandedText = dialog.ExpandedText;
            // Falls back to a localized label when the catalog gives no expander text.
            ExpanderText = !string.IsNullOrWhiteSpace(dialog.CollapsedControlText)
                ? dialog.CollapsedControlText
                : telretia.Core.i18n.GetString("DialogHandler_Preview_ShowDetails");
            FooterText = dialog.FooterText;
            FooterIsLink = dialog.FooterIsLink;
            VerificationText = dialog.VerificationText;
            MainIcon = GetIcon(dialog.MainIcon);
            FooterIcon = GetIcon(dialog.FooterIcon);
            // Answers whose AutomationId starts with "CommandLink_" become command links and the
            // rest become buttons, each keeping catalog order.
            CommandLinks = dialog.Answers
                .Where(IsCommandLink)
                .Select(x => new TaskDialogPreviewButton(x))
                .ToList();
            Buttons = dialog.Answers
                .Where(x => !IsCommandLink(x))
                .Select(x => new TaskDialogPreviewButton(x))
                .ToList();
        }

        public string WindowTitle { get; }
        public string MainInstruction { get; }
        public string ContentText { get; }
        public string ExpanderText { get; }
        public string ExpandedText { get; }
        public string FooterText { get; }
        public bool FooterIsLink { get; }
        public string VerificationText { get; }
        public BitmapSource? MainIcon { get; }
        public BitmapSource? FooterIcon { get; }
        public IReadOnlyList<TaskDialogPreviewButton> CommandLinks { get; }
        public IReadOnlyList<TaskDialogPreviewButton> Buttons { get; }
        public Visibility MainIconVisibility => MainIcon != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility FooterIconVisibility => FooterIcon != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ExpandedVisibility => !string.IsNullOrWhiteSpace(ExpandedText)
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility CommandLinksVisibility => CommandLinks.Count != 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility VerificationVisibility => !string.IsNullOrWhiteSpace(VerificationText)
            ? Visibility.Visible
            : Visibility.Collapsed;
        /// <summary>
        /// Buttons or verification text, either one, keeps the bar visible.
        /// </summary>
        public Visibility ButtonBarVisibility => Buttons.Count != 0
            || !string.IsNullOrWhiteSpace(VerificationText)
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility FooterVisibility => !string.IsNullOrWhiteSpace(FooterText)
            ? Visibility.Visible
            : Visibility.Collapsed;

        private static bool IsCommandLink(DialogAnswerSnapshot answer) =>
            answer.AutomationId.StartsWith("CommandLink_", StringComparison.Ordinal);

        private static BitmapSource? GetIcon(TaskDialogIcon icon)
        {
            // Only these four kinds map to system icons; any other kind yields null, which
            // collapses the icon.
            var awuIcon = icon switch
            {
                TaskDialogIcon.TaskDialogIconWarning => System.Drawing.SystemIcons.Warning,
                TaskDialogIcon.TaskDialogIconError => System.Drawing.SystemIcons.Error,
                TaskDialogIcon.TaskDialogIconInformation => System.Drawing.SystemIcons.Information,
                TaskDialogIcon.TaskDialogIconShield => System.Drawing.SystemIcons.Shield,
                _ => null,
            };
            if (awuIcon == null)
                return null;

            if (!Icons.TryGetValue(icon, out var source))
            {
                // Each icon handle is converted once, frozen and cached for later previews.
                source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    awuIcon.Handle,
                    System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                Icons[icon] = source;
            }
            return source;
        }
    }

    public sealed class TaskDialogPreviewButton
    {
        internal TaskDialogPreviewButton(DialogAnswerSnapshot answer)
        {
            Caption = answer.Caption;
            SupportingText = answer.SupportingText;
            IsDefault = answer.IsDefault;
        }

        public string Caption { get; }
        public string SupportingText { get; }
        public bool IsDefault { get; }
    }
}
