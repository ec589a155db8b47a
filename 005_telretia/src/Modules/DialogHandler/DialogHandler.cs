/*
 * Reacts to Revit's dialog and failure events. Each dialog or failure is captured as a
 * DialogSnapshot and looked up against the active answer profile; when a stored answer applies, it
 * is given through the event API and may be followed by a toast. Observed dialogs are merged into
 * a snapshot JSON file that other processes may also write. Access goes through DialogSnapshotLock
 * inside the process and the named DialogSnapshotFileMutex across processes, and every load merges
 * the file with the in-memory set. The file's write time and length act as a fingerprint so an
 * unchanged file is not re-read, and a revision counter tells the UI when the set changed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Notifications;
using telretia.Core.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ScreenCapture = telretia.Core.ScreenCapture;
using Settings = telretia.Core.Settings.Settings;

namespace telretia.Modules.DialogHandler
{
    internal static partial class DialogHandler
    {
        private const string DocWarnDialogId = "Dialog_Revit_DocWarnDialog";

        /// <summary>
        /// Uses DialogSnapshotComparer.Instance for equality, so whether two observations count as
        /// the same dialog is decided there.
        /// </summary>
        private static HashSet<DialogSnapshot> dialogSnapshots;
        private static bool dialogSnapshotsLoaded;
        private static DateTime dialogSnapshotsLastWriteUtc = DateTime.MinValue;
        private static long dialogSnapshotsLastLength = -1;
        /// <summary>
        /// Incremented on every reload and save, so the UI can detect a changed set by polling
        /// GetDialogSnapshotsRevision.
        /// </summary>
        private static long dialogSnapshotsRevision;
        /// <summary>
        /// Limits load-failure warnings to one per minute.
        /// </summary>
        private static DateTime dialogSnapshotsLastLoadWarningUtc = DateTime.MinValue;


        /// <summary>
        /// Runs for every dialog Revit raises through the API. Exceptions are logged and never
        /// reach Revit.
        /// </summary>
        internal static void HandleDialogBoxShowing(DialogBoxShowingEventArgs e)
        {
            var correlationId = DialogDiagnostics.NewCorrelationId();
            try
            {
                var dialogId = e.DialogId ?? string.Empty;
                var snapshot = new DialogSnapshot(e);
                DialogDiagnostics.WriteDialog(e, snapshot);

                var isDnsmDialog = DnsmIds.Contains(dialogId);

                // DNSM dialogs are intentionally left untouched.
                if (isDnsmDialog)
                    return;

                // The document warning dialog only summarises failures and has no useful answer options.
                if (dialogId == DocWarnDialogId)
                    return;

                // Dialogs without a stable ID are only processed when they carry a message.
                if (string.IsNullOrWhiteSpace(snapshot.DialogId) || snapshot.DialogId == "0")
                {
                    if (string.IsNullOrWhiteSpace(snapshot.Message))
                        return;
                }

                // Must run before the override lookup. It can replace the answers with stored ones
                // that carry automation IDs, which TryApplyDialogAnswerOverride then chooses from,
                // and it returns whether the dialog is displayable.
                var displayable = TryUseStoredSnapshot(snapshot);
                var overrideApplied = TryApplyDialogAnswerOverride(e, snapshot);

                // Learn dialogs with a catalogue preview and automatically answered displayable dialogs.
                if (snapshot.HasCatalogPreview || (overrideApplied && displayable))
                    AddDialogSnapshot(snapshot);

                // A screenshot is queued only when no answer was applied automatically, so it is
                // not queued for dialogs this handler answered.
                if (!overrideApplied)
                    DialogScreenshotTrigger.QueueScreenshot(snapshot, correlationId);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Each failure is recorded and, if its stored answer applies, resolved in place. A
        /// rollback request takes precedence over a commit, and once one failure asks for rollback
        /// the remaining failures are not answered. Toasts are sent only after the processing
        /// result is set.
        /// </summary>
        internal static void HandleFailuresProcessing(FailuresProcessingEventArgs e)
        {
            try
            {
                var accessor = e.GetFailuresAccessor();
                var failures = accessor.GetFailureMessages();
                if (failures.Count == 0)
                    return;

                DialogDiagnostics.WriteFailures(e, accessor, failures);

                var rollbackRequested = false;
                var commitRequested = false;
                var failureAnswers = new List<(DialogSnapshot Snapshot, DialogAnswerSnapshot Answer)>();

                foreach (var failure in failures)
                {
                    var snapshot = new DialogSnapshot(accessor, failure);
                    AddDialogSnapshot(snapshot);
                    var storedAnswer = GetStoredAnswer(snapshot);
                    var overrideApplied = TryApplyFailureAnswerOverride(accessor, failure, storedAnswer, ref rollbackRequested, ref commitRequested);
                    if (overrideApplied)
                        failureAnswers.Add((snapshot, storedAnswer));
                }

                // Without any applied override the processing result is left untouched.
                if (rollbackRequested)
                    SetRollbackProcessingResult(e, accessor);
                else if (commitRequested)
                    e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);

                foreach (var failureAnswer in failureAnswers)
                    NotifyDialogAnswered(failureAnswer.Snapshot, failureAnswer.Answer);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Accepts dialogs seen outside the API event; failures, failure summaries and
        /// non-displayable dialogs are ignored here.
        /// </summary>
        internal static void RecordCapturedDialog(DialogSnapshot snapshot)
        {
            if (snapshot != null && snapshot.DialogType != DialogType.Failure && !IsFailureSummaryDialog(snapshot) && snapshot.IsDisplayable)
                AddDialogSnapshot(snapshot);
        }

        private static bool IsFailureSummaryDialog(DialogSnapshot snapshot)
        {
            return snapshot.DialogId == DocWarnDialogId || snapshot.IsNativeFailureDialog;
        }

        /// <summary>
        /// Copies the screenshot path and legacy key from the stored snapshot with the same
        /// identity key. When the stored answers carry automation IDs they replace the current
        /// ones, and for message boxes only stored answers whose ID also appears now are kept.
        /// Returns true when a stored match exists, otherwise whether the new snapshot is itself
        /// displayable.
        /// </summary>
        internal static bool TryUseStoredSnapshot(DialogSnapshot snapshot)
        {
            if (snapshot == null)
                return false;

            EnsureDialogSnapshotsLoaded();
            lock (DialogSnapshotLock)
            {
                var stored = dialogSnapshots.FirstOrDefault(x => string.Equals(x.IdentityKey, snapshot.IdentityKey, StringComparison.Ordinal) && x.IsDisplayable);
                if (stored == null)
                    return snapshot.IsDisplayable;

                snapshot.ScreenshotFilePath = stored.ScreenshotFilePath;
                snapshot.LegacyOverrideKey = stored.LegacyNativeIdentityKey;
                if (stored.AvailableAnswers.Any(x => !string.IsNullOrWhiteSpace(x.AutomationId)))
                {
                    snapshot.AvailableAnswers = stored.AvailableAnswers
                                                       .Where(x => snapshot.DialogType != DialogType.MessageBox || snapshot.AvailableAnswers.Any(y => y.AnswerId == x.AnswerId))
                                                       .ToList();
                    snapshot.ButtonSignature = stored.ButtonSignature;
                }
                return true;
            }
        }

        /// <summary>
        /// Tells whether a native-window task dialog was already seen through the API. Language and
        /// button signature must be equal, and main instruction and content must match after
        /// CleanMessageForMatching; the stored message stands in when its main instruction is
        /// blank.
        /// </summary>
        internal static bool HasMatchingApiTaskDialog(DialogSnapshot nativeSnapshot)
        {
            if (nativeSnapshot == null || !nativeSnapshot.NativeWindowOnly || nativeSnapshot.DialogType != DialogType.TaskDialog
                || string.IsNullOrWhiteSpace(nativeSnapshot.ButtonSignature))
                return false;

            EnsureDialogSnapshotsLoaded();
            lock (DialogSnapshotLock)
            {
                return dialogSnapshots.Any(x => !x.NativeWindowOnly
                                                && x.DialogType == DialogType.TaskDialog
                                                && x.Language == nativeSnapshot.Language
                                                && x.ButtonSignature == nativeSnapshot.ButtonSignature
                                                && x.IsDisplayable
                                                && string.Equals(StringHelper.CleanMessageForMatching(string.IsNullOrWhiteSpace(x.MainInstruction) ? x.Message : x.MainInstruction),
                                                                StringHelper.CleanMessageForMatching(nativeSnapshot.MainInstruction), StringComparison.Ordinal)
                                                && string.Equals(StringHelper.CleanMessageForMatching(x.MainContent),
                                                                StringHelper.CleanMessageForMatching(nativeSnapshot.MainContent), StringComparison.Ordinal));
            }
        }

        internal static DialogAnswerSnapshot GetNativeDialogAnswer(DialogSnapshot snapshot)
        {
            if (snapshot == null || !snapshot.NativeWindowOnly)
                return null;

            return GetStoredAnswer(snapshot);
        }

        internal static DialogAnswerSnapshot GetStoredObservedAnswer(DialogSnapshot snapshot)
        {
            return GetStoredAnswer(snapshot);
        }

        /// <summary>
        /// The toast names the dialog by the first non-blank of main instruction, window title,
        /// message and dialog ID. The label is the explicit button text, else the answer's caption,
        /// else the localized answer name. The localized name is used for FailureDeleteWarning and
        /// when the caption is blank or equal to the enum name. Any failure only logs a warning.
        /// </summary>
        internal static void NotifyDialogAnswered(DialogSnapshot snapshot, DialogAnswerSnapshot answer, string buttonText = null)
        {
            if (snapshot == null || !Settings.DialogHandlerShowAnswerToasts.Value)
                return;

            try
            {
                var dialog = new[] { snapshot.MainInstruction, snapshot.WindowTitle, snapshot.Message, snapshot.DialogId }
                             .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? telretia.Core.i18n.GetString("DialogHandler_UnknownDialog");
                var label = buttonText;
                if (string.IsNullOrWhiteSpace(label) && answer != null)
                    label = answer.AnswerId != DialogAnswerId.FailureDeleteWarning && !string.IsNullOrWhiteSpace(answer.Caption) && answer.Caption != answer.AnswerId.ToString()
                        ? answer.Caption
                        : telretia.Core.i18n.GetString($"DialogHandler_Answer_{answer.AnswerId}");
                ToastService.Show(telretia.Core.i18n.GetString("DialogHandler_Window_Title"), telretia.Core.i18n.GetString("DialogHandler_AnsweredToast", [dialog, label]), 6, ToastKind.Information, null, null);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Warning);
            }
        }
        /// <summary>
        /// Only API dialogs that are not failures are answered here, and only with a permitted
        /// answer whose ApiValue is positive; that value goes to OverrideResult. Diagnostics and
        /// the toast follow only when Revit accepts the result.
        /// </summary>
        private static bool TryApplyDialogAnswerOverride(DialogBoxShowingEventArgs e, DialogSnapshot snapshot)
        {
            if (e == null || snapshot == null || snapshot.NativeWindowOnly || snapshot.DialogType == DialogType.Failure)
                return false;

            var answer = GetStoredAnswer(snapshot);
            if (answer == null || answer.AnswerId == DialogAnswerId.None || !answer.IsPermitted || answer.ApiValue <= 0)
                return false;

            try
            {
                var applied = e.OverrideResult(answer.ApiValue);
                Logger.Write($"Revit event dialog answer for {snapshot.IdentityKey}: {answer.AnswerId}, applied: {applied}.", applied ? LogLevel.Info : LogLevel.Warning);
                if (applied)
                {
                    DialogDiagnostics.WriteDialogAnswers(snapshot);
                    NotifyDialogAnswered(snapshot, answer);
                }
                return applied;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// DialogCancel asks for rollback. FailureDeleteWarning deletes the message only if it is a
        /// warning. Any other answer ID is turned into a FailureResolutionType from ApiValue,
        /// applied only if Revit permits it for this failure, and then asks for a commit. Returns
        /// whether the failure was handled, and after a rollback request every later call returns
        /// false.
        /// </summary>
        private static bool TryApplyFailureAnswerOverride(FailuresAccessor accessor, FailureMessageAccessor failure, DialogAnswerSnapshot answer, ref bool rollbackRequested, ref bool commitRequested)
        {
            if (rollbackRequested || accessor == null || failure == null || answer == null || answer.AnswerId == DialogAnswerId.None)
                return false;

            try
            {
                if (answer.AnswerId == DialogAnswerId.DialogCancel)
                {
                    rollbackRequested = true;
                    Logger.Write("Failure answer override requested rollback.");
                    return true;
                }

                if (answer.AnswerId == DialogAnswerId.FailureDeleteWarning)
                {
                    if (failure.GetSeverity() != FailureSeverity.Warning)
                        return false;

                    accessor.DeleteWarning(failure);
                    Logger.Write("Failure warning deleted by answer override.");
                    return true;
                }

                var resolution = (FailureResolutionType)answer.ApiValue;
                if (resolution == FailureResolutionType.Invalid)
                    return false;

                if (!accessor.IsFailureResolutionPermitted(failure, resolution))
                {
                    Logger.Write($"Failure resolution is not permitted: {resolution}.", LogLevel.Warning);
                    return false;
                }

                failure.SetCurrentResolutionType(resolution);
                accessor.ResolveFailure(failure);
                commitRequested = true;
                Logger.Write($"Failure resolved by answer override: {resolution}.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Asks Revit to clear the failures after rolling back the transaction.
        /// </summary>
        private static void SetRollbackProcessingResult(FailuresProcessingEventArgs e, FailuresAccessor accessor)
        {
            var options = accessor.GetFailureHandlingOptions();
            options.SetClearAfterRollback(true);
            accessor.SetFailureHandlingOptions(options);
            e.SetProcessingResult(FailureProcessingResult.ProceedWithRollBack);
            Logger.Write("Failure processing rollback requested by answer override.");
        }

        private static void ApplyStoredOverrideToSnapshot(DialogSnapshot snapshot)
        {
            snapshot.DesiredAnswer = GetStoredAnswer(snapshot);
        }

        /// <summary>
        /// An override with no answer ID but with a caption matches the permitted answer whose
        /// trimmed caption equals it exactly. Otherwise the answer is found by its ID.
        /// </summary>
        private static DialogAnswerSnapshot GetStoredAnswer(DialogSnapshot snapshot)
        {
            EnsureDialogAnswerProfilesLoaded();
            if (snapshot == null)
                return null;

            lock (DialogAnswerOverrideLock)
            {
                if (!TryGetAnswerOverride(snapshot, out var item))
                    return null;

                if (item.Answer == DialogAnswerId.None && !string.IsNullOrWhiteSpace(item.ButtonText))
                {
                    return snapshot.AvailableAnswers.FirstOrDefault(x => x.IsPermitted
                                                                         && x.AnswerId != DialogAnswerId.None
                                                                         && string.Equals(x.Caption?.Trim(), item.ButtonText.Trim(), StringComparison.Ordinal));
                }

                return FindAnswerSnapshot(snapshot, item.Answer);
            }
        }

        /// <summary>
        /// Stable-ID dialogs are matched by ID only, so no caption is returned for them.
        /// </summary>
        internal static string GetStoredButtonText(DialogSnapshot snapshot)
        {
            EnsureDialogAnswerProfilesLoaded();
            if (snapshot == null || snapshot.HasStableDialogId)
                return string.Empty;

            lock (DialogAnswerOverrideLock)
            {
                return TryGetAnswerOverride(snapshot, out var item) ? item.ButtonText ?? string.Empty : string.Empty;
            }
        }
        /// <summary>
        /// Picks the key for storing an answer, in this order. Failures use IdentityKey. A stable
        /// ID gives a two-part key, for example "TaskDialog|Dialog_X" for a task dialog with ID
        /// Dialog_X. A native window with a title uses its normalized title and language. Anything
        /// else uses IdentityKey plus language. GetDialogSnapshotsForUi reads the two-part task
        /// dialog form back when it builds placeholders.
        /// </summary>
        private static string GetAnswerOverrideKey(DialogSnapshot snapshot)
        {
            if (snapshot.DialogType == DialogType.Failure)
                return snapshot.IdentityKey;
            if (snapshot.HasStableDialogId)
                return $"{snapshot.DialogType}|{snapshot.DialogId}";
            if (snapshot.NativeWindowOnly && !string.IsNullOrWhiteSpace(snapshot.WindowTitle))
                return $"NativeWindow|{snapshot.NormalizedWindowTitle}|{snapshot.Language}";
            return $"{snapshot.IdentityKey}|{snapshot.Language}";
        }

        /// <summary>
        /// Finds per-language entries for the same dialog ID, with keys of the form
        /// "Type|Id|Language" as looked up in TryGetAnswerOverride.
        /// </summary>
        private static List<string> GetLanguageStableIdKeys(DialogSnapshot snapshot)
        {
            var prefix = $"{snapshot.DialogType}|{snapshot.DialogId}|";
            return dialogAnswerOverrides.Keys.Where(x => x.StartsWith(prefix, StringComparison.Ordinal)).ToList();
        }

        /// <summary>
        /// Tries keys from most to least specific and returns the first hit. For a stable ID, a
        /// per-language entry is used when it matches the current language, or when all such
        /// entries with an answer ID agree. Two entries holding the same answer are used, and two
        /// with different answers are skipped. After that come the identity keys and finally the
        /// legacy native keys.
        /// </summary>
        private static bool TryGetAnswerOverride(DialogSnapshot snapshot, out DialogAnswerOverride item)
        {
            if (dialogAnswerOverrides.TryGetValue(GetAnswerOverrideKey(snapshot), out item))
                return true;

            if (snapshot.HasStableDialogId)
            {
                if (dialogAnswerOverrides.TryGetValue($"{snapshot.DialogType}|{snapshot.DialogId}|{snapshot.Language}", out item))
                    return true;

                var sameIdAnswers = GetLanguageStableIdKeys(snapshot)
                                    .Select(x => dialogAnswerOverrides[x])
                                    .Where(x => x.Answer != DialogAnswerId.None)
                                    .ToList();
                var first = sameIdAnswers.FirstOrDefault();
                if (first != null && sameIdAnswers.All(x => x.Answer == first.Answer))
                {
                    item = first;
                    return true;
                }
            }

            if (dialogAnswerOverrides.TryGetValue($"{snapshot.IdentityKey}|{snapshot.Language}", out item)
                || dialogAnswerOverrides.TryGetValue(snapshot.IdentityKey, out item))
                return true;

            if (snapshot.NativeWindowOnly && !string.IsNullOrWhiteSpace(snapshot.WindowTitle))
            {
                var legacyNativeKey = string.IsNullOrWhiteSpace(snapshot.LegacyOverrideKey)
                    ? snapshot.LegacyNativeIdentityKey
                    : snapshot.LegacyOverrideKey;
                return dialogAnswerOverrides.TryGetValue(legacyNativeKey, out item);
            }

            if (snapshot.NativeWindowOnly && snapshot.DialogType == DialogType.MessageBox && string.IsNullOrWhiteSpace(snapshot.WindowTitle))
                return TryGetLegacyNativeAnswerOverride(snapshot, out item);

            item = null;
            return false;
        }

        private static bool TryGetLegacyNativeAnswerOverride(DialogSnapshot snapshot, out DialogAnswerOverride item)
        {
            // Legacy native overrides were stored under the message and button text,
            // without the full visible button set.
            var prefix = $"NativeDialog|{snapshot.Language}|";
            var suffix = $"|{snapshot.Language}";
            var matches = new List<DialogAnswerOverride>();
            foreach (var candidate in dialogAnswerOverrides)
            {
                if (!candidate.Key.StartsWith(prefix, StringComparison.Ordinal) || !candidate.Key.EndsWith(suffix, StringComparison.Ordinal)
                    || !string.IsNullOrWhiteSpace(candidate.Value.ButtonSignature))
                    continue;

                // The message is the text between the language prefix and the suffix. With
                // language "en", a key "NativeDialog|en|Save?|en" yields "Save?".
                var keyMessage = candidate.Key.Substring(prefix.Length, candidate.Key.Length - prefix.Length - suffix.Length);
                if (!string.Equals(DialogSnapshot.NormalizeNativeMessage(keyMessage), snapshot.CleanMessage, StringComparison.Ordinal))
                    continue;

                // The stored button must be part of the current button set when both are known.
                var buttonText = candidate.Value.ButtonText?.Trim() ?? string.Empty;
                if (buttonText.Length <= 0 || snapshot.ButtonSignature.Length <= 0
                    || snapshot.ButtonSignature.Split('|').Any(x => x.EndsWith(":" + buttonText + ":1", StringComparison.Ordinal)))
                    matches.Add(candidate.Value);
            }

            // All matches must agree on answer and button caption. Otherwise nothing is returned
            // rather than picking one of them.
            var first = matches.FirstOrDefault();
            if (first == null || matches.Any(x => x.Answer != first.Answer || !string.Equals(x.ButtonText?.Trim(), first.ButtonText?.Trim(), StringComparison.Ordinal)))
            {
                item = null;
                return false;
            }

            item = first;
            return true;
        }

        /// <summary>
        /// None and DialogCancel are returned even when not marked permitted; any other answer must
        /// be permitted.
        /// </summary>
        private static DialogAnswerSnapshot FindAnswerSnapshot(DialogSnapshot snapshot, DialogAnswerId answerId)
        {
            if (snapshot == null)
                return null;

            snapshot.EnsureDerivedValues();
            var answers = snapshot.AvailableAnswers;
            return answers?.FirstOrDefault(x => x.AnswerId == answerId && (x.IsPermitted || x.AnswerId == DialogAnswerId.None || x.AnswerId == DialogAnswerId.DialogCancel));
        }

        /// <summary>
        /// Returns captured displayable snapshots with their stored answers. When asked, it adds
        /// catalogue dialogs not yet captured. It also adds placeholders for stored answers whose
        /// task dialog ID or failure key is missing from a non-empty catalogue. The answer lock is
        /// taken inside the snapshot lock while stored answers are applied.
        /// </summary>
        internal static List<DialogSnapshot> GetDialogSnapshotsForUi(bool includeKnownDialogs)
        {
            EnsureDialogSnapshotsLoaded();
            EnsureDialogAnswerProfilesLoaded();
            List<DialogSnapshot> snapshots;
            lock (DialogSnapshotLock)
            {
                snapshots = dialogSnapshots.Where(x => !IsFailureSummaryDialog(x)
                                                       && !(x.DialogType == DialogType.MessageBox && !x.NativeWindowOnly && string.IsNullOrWhiteSpace(x.DialogId))
                                                       && x.IsDisplayable)
                                           .ToList();
                foreach (var snapshot in snapshots)
                    ApplyStoredOverrideToSnapshot(snapshot);
            }
            var captured = snapshots.Count;
            // Holds the keys of captured snapshots. Each later HashSet.Add doubles as a filter
            // that skips entries already listed.
            var shownKeys = new HashSet<string>(snapshots.Select(GetAnswerOverrideKey), StringComparer.Ordinal);
            var knownFailures = new HashSet<string>(DialogCatalog.Failures.Select(x => $"{DialogType.Failure}|{x.Guid}|{x.Severity}"), StringComparer.Ordinal);

            if (includeKnownDialogs)
            {
                snapshots.AddRange(DialogCatalog.TaskDialogs.Where(x => shownKeys.Add($"{DialogType.TaskDialog}|{x.Id}")).Select(DialogSnapshot.FromCatalog));
                snapshots.AddRange(DialogCatalog.Failures.Where(x => shownKeys.Add($"{DialogType.Failure}|{x.Guid}|{x.Severity}")).Select(DialogSnapshot.FromCatalog));
            }

            // Stored answers for dialogs missing from the catalogue stay visible,
            // so the user can still edit or remove them.
            List<DialogAnswerOverride> storedOverrides;
            lock (DialogAnswerOverrideLock)
            {
                storedOverrides = dialogAnswerOverrides.Values.ToList();
            }

            foreach (var stored in storedOverrides)
            {
                var parts = stored.Key.Split('|');
                // Placeholders are made only when the catalogue has entries to compare against, so
                // an empty catalogue does not turn every stored answer into a placeholder.
                var isMissingTaskDialog = parts.Length == 2 && parts[0] == nameof(DialogType.TaskDialog)
                                          && DialogCatalog.HasTaskDialogs && !DialogCatalog.TryGetTaskDialog(parts[1], out _);
                var isMissingFailure = parts.Length == 3 && parts[0] == nameof(DialogType.Failure)
                                       && knownFailures.Count > 0 && !knownFailures.Contains(stored.Key);
                if ((isMissingTaskDialog || isMissingFailure) && shownKeys.Add(stored.Key))
                    snapshots.Add(DialogSnapshot.FromUnavailableAnswer(isMissingTaskDialog ? DialogType.TaskDialog : DialogType.Failure,
                        parts[1], isMissingFailure ? parts[2] : string.Empty, stored.Answer));
            }

            // Captured snapshots already got their answers inside the lock; only the appended
            // entries still need them.
            foreach (var snapshot in snapshots.Skip(captured))
                ApplyStoredOverrideToSnapshot(snapshot);

            return snapshots;
        }

        internal static long GetDialogSnapshotsRevision()
        {
            EnsureDialogSnapshotsLoaded();
            lock (DialogSnapshotLock)
            {
                return dialogSnapshotsRevision;
            }
        }

        /// <summary>
        /// Setting the stored lengths to -1 makes both Ensure calls re-read files that exist, even
        /// if their fingerprints look unchanged.
        /// </summary>
        internal static void RefreshDialogDataForUi()
        {
            lock (DialogSnapshotLock)
            {
                dialogSnapshotsLastLength = -1;
            }
            EnsureDialogSnapshotsLoaded();
            lock (DialogAnswerOverrideLock)
            {
                dialogAnswerProfilesLastLength = -1;
            }
            EnsureDialogAnswerProfilesLoaded();
        }



        /// <summary>
        /// Re-reads the file under the mutex and unions the in-memory set into it, so entries
        /// written by another process are kept; for duplicates the file's version stays. If the
        /// file cannot be read, nothing is added or saved. Returns true only for a snapshot not
        /// already present.
        /// </summary>
        private static bool AddDialogSnapshot(DialogSnapshot snapshot)
        {
            lock (DialogSnapshotLock)
            {
                EnterDialogSnapshotFileLock();
                try
                {
                    var currentSnapshots = LoadDialogSnapshots();
                    if (currentSnapshots == null)
                        return false;
                    if (dialogSnapshotsLoaded)
                        currentSnapshots.UnionWith(dialogSnapshots);
                    dialogSnapshots = currentSnapshots;
                    dialogSnapshotsLoaded = true;

                    // A native message box with a button signature replaces its entries without one.
                    if (snapshot.NativeWindowOnly && snapshot.DialogType == DialogType.MessageBox && string.IsNullOrWhiteSpace(snapshot.WindowTitle)
                        && !string.IsNullOrWhiteSpace(snapshot.ButtonSignature))
                        dialogSnapshots.RemoveWhere(x => x.NativeWindowOnly && x.DialogType == DialogType.MessageBox
                                                         && x.Language == snapshot.Language && string.IsNullOrWhiteSpace(x.WindowTitle)
                                                         && string.IsNullOrWhiteSpace(x.ButtonSignature)
                                                         && string.Equals(x.CleanMessage, snapshot.CleanMessage, StringComparison.Ordinal));

                    var wasAdded = dialogSnapshots.Add(snapshot);
                    if (!wasAdded)
                    {
                        // Besides the automation-ID rule, failures always take the new answers,
                        // and otherwise the new list is taken when the existing one has no
                        // automation IDs and the new one lists more answers. The text fields below
                        // are always refreshed.
                        var existing = dialogSnapshots.First(x => string.Equals(x.IdentityKey, snapshot.IdentityKey, StringComparison.Ordinal));
                        // Keep answers with automation IDs unless the new observation has them too.
                        if (snapshot.DialogType == DialogType.Failure || (snapshot.AvailableAnswers.Any(x => !string.IsNullOrWhiteSpace(x.AutomationId)) || !existing.AvailableAnswers.Any(x => !string.IsNullOrWhiteSpace(x.AutomationId)) && snapshot.AvailableAnswers.Count > existing.AvailableAnswers.Count))
                            existing.AvailableAnswers = snapshot.AvailableAnswers;
                        existing.Message = snapshot.Message;
                        existing.CleanMessage = snapshot.CleanMessage;
                        existing.Language = snapshot.Language;
                        existing.WindowTitle = snapshot.WindowTitle;
                        existing.ButtonSignature = snapshot.ButtonSignature;
                        existing.MainInstruction = snapshot.MainInstruction;
                        existing.MainContent = snapshot.MainContent;
                        existing.ExpandedContent = snapshot.ExpandedContent;
                        existing.FooterText = snapshot.FooterText;
                        ApplyStoredOverrideToSnapshot(existing);
                    }
                    else
                    {
                        ApplyStoredOverrideToSnapshot(snapshot);
                    }

                    SaveDialogSnapshots();
                    return wasAdded;
                }
                finally
                {
                    DialogSnapshotFileMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Checks the fingerprint once without the mutex and again after taking it, so callers that
        /// waited do not load the same file again. A failed load keeps the current set, or starts
        /// an empty one if none was loaded, and leaves the fingerprint unchanged so a changed file
        /// is retried on the next call.
        /// </summary>
        private static void EnsureDialogSnapshotsLoaded()
        {
            lock (DialogSnapshotLock)
            {
                var feedInfo = new FileInfo(DialogSnapshotFilePath);
                feedInfo.Refresh();
                var feedLastWriteUtc = feedInfo.Exists ? feedInfo.LastWriteTimeUtc : DateTime.MinValue;
                var feedLength = feedInfo.Exists ? feedInfo.Length : -1;

                if (dialogSnapshotsLoaded && feedLastWriteUtc == dialogSnapshotsLastWriteUtc && feedLength == dialogSnapshotsLastLength)
                    return;

                EnterDialogSnapshotFileLock();
                try
                {
                    feedInfo.Refresh();
                    feedLastWriteUtc = feedInfo.Exists ? feedInfo.LastWriteTimeUtc : DateTime.MinValue;
                    feedLength = feedInfo.Exists ? feedInfo.Length : -1;
                    if (dialogSnapshotsLoaded && feedLastWriteUtc == dialogSnapshotsLastWriteUtc && feedLength == dialogSnapshotsLastLength)
                        return;

                    var loaded = LoadDialogSnapshots();
                    if (loaded != null)
                    {
                        if (dialogSnapshotsLoaded)
                            loaded.UnionWith(dialogSnapshots);
                        dialogSnapshots = loaded;
                        dialogSnapshotsLastWriteUtc = feedLastWriteUtc;
                        dialogSnapshotsLastLength = feedLength;
                        dialogSnapshotsRevision++;
                    }
                    else if (!dialogSnapshotsLoaded)
                    {
                        dialogSnapshots = new HashSet<DialogSnapshot>(DialogSnapshotComparer.Instance);
                    }

                    dialogSnapshotsLoaded = true;
                }
                finally
                {
                    DialogSnapshotFileMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// With an abandoned mutex WaitOne still gives ownership to this thread, so the exception
        /// is ignored and the caller's ReleaseMutex in finally stays balanced.
        /// </summary>
        private static void EnterDialogSnapshotFileLock()
        {
            try
            {
                DialogSnapshotFileMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
            }
        }
        /// <summary>
        /// Returns an empty set for a missing file and null for any other error, which callers
        /// treat as keeping what is in memory. It skips snapshots that are invalid, failure
        /// summaries, API message boxes without an ID, or not displayable.
        /// </summary>
        private static HashSet<DialogSnapshot> LoadDialogSnapshots()
        {
            try
            {
                Directory.CreateDirectory(Globals.ModuleDirectory_DialogHandler);

                var json = TextFileHelper.ReadFile(DialogSnapshotFilePath, true);
                var loaded = JsonConvert.DeserializeObject<List<DialogSnapshot>>(json);
                if (loaded == null)
                    throw new JsonSerializationException("Dialog snapshot file contains no snapshot list.");
                var snapshots = new HashSet<DialogSnapshot>(DialogSnapshotComparer.Instance);
                foreach (var snapshot in loaded)
                {
                    if (!IsValidSnapshot(snapshot))
                        continue;

                    snapshot.EnsureDerivedValues();
                    if (IsFailureSummaryDialog(snapshot) || (snapshot.DialogType == DialogType.MessageBox && !snapshot.NativeWindowOnly && string.IsNullOrWhiteSpace(snapshot.DialogId)) || !snapshot.IsDisplayable)
                        continue;

                    snapshots.Add(snapshot);
                }

                return snapshots;
            }
            catch (FileNotFoundException)
            {
                return new HashSet<DialogSnapshot>(DialogSnapshotComparer.Instance);
            }
            catch (Exception ex)
            {
                if ((DateTime.UtcNow - dialogSnapshotsLastLoadWarningUtc).TotalMinutes >= 1)
                {
                    Logger.Write($"Failed to load dialog snapshots. File: '{DialogSnapshotFilePath}'; existing snapshots will be retained.", LogLevel.Warning);
                    Logger.Write(ex, LogLevel.Warning);
                    dialogSnapshotsLastLoadWarningUtc = DateTime.UtcNow;
                }
                return null;
            }
        }
        /// <summary>
        /// Failures need an ID, a failure GUID or a message. Other dialogs need an ID, a cleaned
        /// message, a window title or a message.
        /// </summary>
        private static bool IsValidSnapshot(DialogSnapshot snapshot)
        {
            if (snapshot == null)
                return false;

            if (snapshot.DialogType == DialogType.Failure)
                return !string.IsNullOrEmpty(snapshot.DialogId)
                       || !string.IsNullOrEmpty(snapshot.FailureGuid)
                       || !string.IsNullOrEmpty(snapshot.Message);

            return !string.IsNullOrEmpty(snapshot.DialogId)
                   || !string.IsNullOrEmpty(snapshot.CleanMessage)
                   || !string.IsNullOrWhiteSpace(snapshot.WindowTitle)
                   || !string.IsNullOrEmpty(snapshot.Message);
        }

        /// <summary>
        /// Sorted by type and identity key so the file content is stable between saves. A failed
        /// write is logged and the in-memory set stays as it is.
        /// </summary>
        private static void SaveDialogSnapshots()
        {
            try
            {
                var directory = Path.GetDirectoryName(DialogSnapshotFilePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                var snapshotsForJson = dialogSnapshots.OrderBy(x => x.DialogType)
                                                      .ThenBy(x => x.IdentityKey)
                                                      .ToList();
                var json = JsonConvert.SerializeObject(snapshotsForJson, Formatting.Indented);
                TextFileHelper.WriteFileAtomically(DialogSnapshotFilePath, json);

                // Record the fingerprint of our own write so the next check does not reload it.
                var feedInfo = new FileInfo(DialogSnapshotFilePath);
                dialogSnapshotsLastWriteUtc = feedInfo.LastWriteTimeUtc;
                dialogSnapshotsLastLength = feedInfo.Length;
                dialogSnapshotsRevision++;
                Logger.Write($"Saved {dialogSnapshots.Count} dialog snapshots.", LogLevel.Debug);
            }
            catch (Exception ex)
            {
                Logger.Write($"Failed to save dialog snapshots. File: '{DialogSnapshotFilePath}'. New observations remain in memory only.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
            }
        }


    }
}
