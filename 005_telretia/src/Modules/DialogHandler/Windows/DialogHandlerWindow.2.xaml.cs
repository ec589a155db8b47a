/*
 * View-model items behind the dialog handler window. Each DialogSnapshotListItem wraps one
 * DialogSnapshot and does the following: it filters the snapshot's answers into
 * DialogAnswerListItem entries, preselects the stored or desired answer, and builds the title,
 * message and note texts shown in the list and detail panes. The screenshot and the task dialog
 * preview are loaded only when first read. Setting SelectedAnswer marks the item dirty; after
 * persisting, callers call MarkSaved, which clears the flag and recomputes the override text from
 * stored data. Filter and profile items are plain data holders bound to checkboxes and the profile
 * list.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using telretia.Core;
using Window = System.Windows.Window;

namespace telretia.Modules.DialogHandler.Windows
{
	/// <summary>
	/// Pairs a filter value with its label. IsChecked starts true so every filter is active until
	/// the user unchecks it; changes raise no notification.
	/// </summary>
	public sealed class DialogFilterItem<T>
	{
		public T Value { get; }
		public string DisplayName { get; }
		public bool IsChecked { get; set; } = true;

		public DialogFilterItem(T value, string displayName)
		{
			Value = value;
			DisplayName = displayName;
		}
	}

	public sealed class DialogAnswerListItem
	{
		internal DialogAnswerSnapshot Answer { get; }
		public string DisplayName { get; }
		public string SupportingText => Answer.SupportingText;

		internal DialogAnswerListItem(DialogAnswerSnapshot answer, bool isFailure)
		{
			Answer = answer;
			// A localized name is used for DialogNone on every dialog, and for cancel and
			// delete-warning answers on failures; every other answer shows its own caption. For
			// example, a failure's DialogCancel looks up "DialogHandler_Answer_DialogCancel".
			DisplayName = answer.AnswerId == DialogAnswerId.DialogNone || (isFailure &&
				(answer.AnswerId == DialogAnswerId.DialogCancel || answer.AnswerId == DialogAnswerId.FailureDeleteWarning))
				? i18n.GetString($"DialogHandler_Answer_{answer.AnswerId}")
				: answer.Caption;
		}
	}

	public sealed class DialogSnapshotListItem : INotifyPropertyChanged
	{
		/// <summary>
		/// Backing fields; the screenshot and the preview are cached after the first successful
		/// load.
		/// </summary>
		private DialogAnswerListItem selectedAnswer;
		private BitmapImage screenshotImage;
		private TaskDialogPreview taskDialogPreview;

		public bool HasAnswerOverride { get; private set; }
		public event PropertyChangedEventHandler PropertyChanged;

		internal DialogSnapshot Snapshot { get; }
		public string DisplayTitle { get; }
		public string DialogIdentifierText { get; }
		public string MetaText { get; }
		public string MessageText { get; }
		public string AnswerStateText { get; private set; }
		public string NoteText { get; }
		public bool IsUnavailable => Snapshot.IsUnavailable;
		/// <summary>
		/// True when at least one answer other than DialogNone survived the constructor's filter.
		/// </summary>
		public bool HasAnswerOptions => AvailableAnswers.Any(x => x.Answer.AnswerId != DialogAnswerId.DialogNone);
		/// <summary>
		/// A null result is not cached, so a missing screenshot is looked up again on every read,
		/// including each read of ScreenshotStateText.
		/// </summary>
		public BitmapImage ScreenshotImage => screenshotImage ??= LoadScreenshot(Snapshot.ScreenshotFilePath);
		public string ScreenshotStateText =>
			ScreenshotImage != null ? string.Empty : i18n.GetString(IsUnavailable ? "DialogHandler_NoPreview" : "DialogHandler_NoScreenshot");
		public TaskDialogPreview TaskDialogPreview
		{
			get
			{
				// The preview is built once when the catalog knows this dialog id; when the lookup
				// fails it is repeated on the next read.
				if (taskDialogPreview is null && DialogCatalog.TryGetTaskDialog(Snapshot.DialogId, out var task))
					taskDialogPreview = new TaskDialogPreview(task);

				return taskDialogPreview;
			}
		}
		/// <summary>
		/// Failures show failure details instead of the message row and the screenshot. A catalog
		/// preview replaces the screenshot.
		/// </summary>
		public Visibility TaskDialogPreviewVisibility => Snapshot.HasCatalogPreview ? Visibility.Visible : Visibility.Collapsed;
		public Visibility ScreenshotVisibility =>
			Snapshot.DialogType != DialogType.Failure && !Snapshot.HasCatalogPreview ? Visibility.Visible : Visibility.Collapsed;
		public Visibility MessageRowVisibility => Snapshot.DialogType != DialogType.Failure ? Visibility.Visible : Visibility.Collapsed;
		public Visibility FailureDetailsVisibility => Snapshot.DialogType == DialogType.Failure ? Visibility.Visible : Visibility.Collapsed;

		public ObservableCollection<DialogAnswerListItem> AvailableAnswers { get; }

		public bool IsDirty { get; private set; }
		public bool CanSave => SelectedAnswer != null;

		/// <summary>
		/// Assigning the same instance is ignored. Any other assignment marks the item dirty and
		/// notifies both SelectedAnswer and CanSave. The constructor writes the field directly, so
		/// the initial selection never sets IsDirty.
		/// </summary>
		public DialogAnswerListItem SelectedAnswer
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
			// A DialogId of "0" counts as no id, so the title is shown instead.
			DialogIdentifierText = !string.IsNullOrWhiteSpace(snapshot.DialogId) && snapshot.DialogId != "0"
				? snapshot.DialogId
				: DisplayTitle;
			MetaText = $"{i18n.GetString($"DialogHandler_DialogType_{snapshot.DialogType}")} · {snapshot.Language}";
			MessageText = GetMessageText(snapshot);
			// Only permitted answers are kept. Failures and unavailable dialogs keep all of them;
			// other dialogs keep DialogNone plus answers that have an AutomationId.
			AvailableAnswers = new(snapshot.AvailableAnswers
				.Where(x => x.IsPermitted && (snapshot.DialogType == DialogType.Failure || snapshot.IsUnavailable ||
					x.AnswerId == DialogAnswerId.DialogNone || !string.IsNullOrWhiteSpace(x.AutomationId)))
				.Select(x => new DialogAnswerListItem(x, snapshot.DialogType == DialogType.Failure)));
			NoteText = GetNoteText(snapshot, AvailableAnswers);
			var storedText = DialogHandler.GetStoredButtonText(snapshot);
			// Stored button text wins and is matched ordinally against captions. If no caption
			// matches, the selection stays null and CanSave is false. Without stored text, the
			// answer matching DesiredAnswer is chosen, or DialogNone when there is no desired
			// answer.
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
		/// A blank query matches everything. Otherwise this is a case-insensitive substring test
		/// over the title, meta, message, id, failure GUID and clean message.
		/// </summary>
		public bool Matches(string query)
		{
			if (string.IsNullOrWhiteSpace(query))
				return true;

			return Contains(DisplayTitle, query) || Contains(MetaText, query) || Contains(MessageText, query) ||
				Contains(Snapshot.DialogId, query) || Contains(Snapshot.FailureGuid, query) ||
				Contains(Snapshot.CleanMessage, query);
		}

		public void RefreshAnswerState()
		{
			var buttonText = DialogHandler.GetStoredButtonText(Snapshot);
			// This local shadows the field and is used only to find a display name for the desired
			// answer.
			var selectedAnswer = AvailableAnswers.FirstOrDefault(x => x.Answer.AnswerId ==
				Snapshot.DesiredAnswer?.AnswerId);
			// There is an override when stored button text exists or the desired answer is
			// something other than DialogNone. The shown text prefers the stored text, then the
			// matching answer's display name, then the desired answer's raw caption.
			HasAnswerOverride = !string.IsNullOrWhiteSpace(buttonText) ||
				Snapshot.DesiredAnswer != null && Snapshot.DesiredAnswer.AnswerId != DialogAnswerId.DialogNone;
			AnswerStateText = !HasAnswerOverride
				? i18n.GetString("DialogHandler_NoAnswerOverride")
				: i18n.GetString("DialogHandler_CurrentAnswerOverride",
					string.IsNullOrWhiteSpace(buttonText) ? selectedAnswer?.DisplayName ?? Snapshot.DesiredAnswer.Caption : buttonText);
			OnPropertyChanged(nameof(HasAnswerOverride));
			OnPropertyChanged(nameof(AnswerStateText));
		}

		/// <summary>
		/// Null or empty values never match.
		/// </summary>
		private static bool Contains(string value, string query)
			=> !string.IsNullOrEmpty(value) && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

		/// <summary>
		/// Candidates are tried in a fixed priority order. Long texts are cut by Limit; for
		/// example, a 120-character failure message becomes its first 90 characters, with trailing
		/// spaces trimmed, plus "…".
		/// </summary>
		private static string GetDisplayTitle(DialogSnapshot snapshot)
		{
			if (snapshot.DialogType == DialogType.Failure && !string.IsNullOrWhiteSpace(snapshot.Message))
				return Limit(snapshot.Message, 90);
			if (snapshot.DialogType == DialogType.TaskDialog && !string.IsNullOrWhiteSpace(snapshot.WindowTitle))
				return Limit(snapshot.WindowTitle, 90);
			if (snapshot.NativeWindowOnly && !string.IsNullOrWhiteSpace(snapshot.CleanMessage))
				return Limit(snapshot.CleanMessage, 90);
			if (!string.IsNullOrWhiteSpace(snapshot.DialogId) && snapshot.DialogId != "0")
				return snapshot.DialogId;
			if (!string.IsNullOrWhiteSpace(snapshot.CleanMessage))
				return Limit(snapshot.CleanMessage, 90);
			if (!string.IsNullOrWhiteSpace(snapshot.Message))
				return Limit(snapshot.Message, 90);
			if (!string.IsNullOrWhiteSpace(snapshot.FailureGuid))
				return snapshot.FailureGuid;
			return i18n.GetString("DialogHandler_UnknownDialog");
		}

		/// <summary>
		/// Instruction and content are joined by a newline, skipping blank parts. A
		/// native-window-only dialog that has a window title reports no message even if Message is
		/// set.
		/// </summary>
		private static string GetMessageText(DialogSnapshot snapshot)
		{
			if (!string.IsNullOrWhiteSpace(snapshot.MainInstruction) ||
				!string.IsNullOrWhiteSpace(snapshot.MainContent))
			{
				return string.Join(Environment.NewLine,
					new[] { snapshot.MainInstruction, snapshot.MainContent }.Where(x => !string.IsNullOrWhiteSpace(x)));
			}

			if (snapshot.NativeWindowOnly && !string.IsNullOrWhiteSpace(snapshot.WindowTitle))
				return i18n.GetString("DialogHandler_NoMessage");

			if (!string.IsNullOrWhiteSpace(snapshot.Message))
				return snapshot.Message;

			if (!snapshot.NativeWindowOnly && !string.IsNullOrWhiteSpace(snapshot.CleanMessage))
				return snapshot.CleanMessage;

			return i18n.GetString("DialogHandler_NoMessage");
		}

		/// <summary>
		/// Collects up to three lines: unavailability in this version, suppression by DnsmIds for
		/// non-failures, and the default answer. It returns an empty string when none apply.
		/// </summary>
		private static string GetNoteText(DialogSnapshot snapshot, IEnumerable<DialogAnswerListItem> answers)
		{
			var lines = new List<string>();
			if (snapshot.IsUnavailable)
				lines.Add(i18n.GetString("DialogHandler_UnavailableInVersion", Globals.RevitVersionNumber));

			if (snapshot.DialogType != DialogType.Failure &&
				DnsmIds.TryGetAnswer(snapshot.DialogId, out var dnsmAnswer))
			{
				// DnsmIds gives a raw value that is compared with each answer's ApiValue as a
				// string; the raw value is shown when no answer matches.
				var answer = answers.FirstOrDefault(x => x.Answer.AnswerId != DialogAnswerId.DialogNone &&
					x.Answer.ApiValue.ToString() == dnsmAnswer);
				lines.Add(i18n.GetString("DialogHandler_RevitSuppressesDialog", answer?.DisplayName ?? dnsmAnswer));
			}

			var defaultAnswer = answers.FirstOrDefault(x => x.Answer.IsDefault &&
				x.Answer.AnswerId != DialogAnswerId.DialogNone);
			if (defaultAnswer != null)
			{
				lines.Add(i18n.GetString("DialogHandler_RevitDefaultAnswer", defaultAnswer.DisplayName));
			}

			return string.Join(Environment.NewLine, lines);
		}

		/// <summary>
		/// OnLoad caching reads the whole file during EndInit, so the file is not kept open. Freeze
		/// lets the image be used from other threads. Load failures are logged as warnings and
		/// return null, so the no-screenshot text is shown.
		/// </summary>
		private static BitmapImage LoadScreenshot(string path)
		{
			if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
				return null;

			try
			{
				var image = new BitmapImage();
				image.BeginInit();
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.UriSource = new Uri(path, UriKind.Absolute);
				image.EndInit();
				image.Freeze();
				return image;
			}
			catch (Exception ex)
			{
				Logger.Write(ex, LogLevel.Warning);
				return null;
			}
		}

		private static string Limit(string value, int maxLength)
		{
			if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
				return value;

			return value.Substring(0, maxLength).TrimEnd() + "…";
		}

		private void OnPropertyChanged([CallerMemberName] string propertyName = null)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	/// <summary>
	/// A default profile shows a localized name, while ProfileName keeps the real name for lookups.
	/// </summary>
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
			DisplayName = profile.IsDefault ? i18n.GetString("DialogHandler_Profile_Default") : profile.Name;
		}
	}
}
