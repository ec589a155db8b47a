/*
 * Builds serializable records of Revit dialogs and failures, each with an identity key, a list of
 * possible answers and a screenshot path. Snapshots come from dialog-showing events, from observed
 * native windows, from failure accessors, or from catalog and placeholder entries through static
 * factories that all finish in Create. Every path sets Language, derives CleanMessage from Message
 * and only then computes the screenshot path, because the file name and the identity key both read
 * CleanMessage, ButtonSignature and WindowTitle. EnsureDerivedValues repairs a snapshot whose
 * fields may be null or stale, such as one read from JSON, by filling nulls, restoring default
 * answers and recomputing derived text.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using telretia.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace telretia.Modules.DialogHandler
{
    /// <summary>
    /// Represents a snapshot of a Revit dialog with serializable properties
    /// </summary> 
    internal class DialogSnapshot
    {
        /// <summary>
        /// Upper bound for the full screenshot path; LimitScreenshotFileName shortens the name so
        /// that directory, separator and name fit within it.
        /// </summary>
        [JsonIgnore]
        private const int MaxScreenshotPathLength = 240;
        /// <summary>
        /// Upper bound for the file name alone, applied even when the directory is short.
        /// </summary>
        [JsonIgnore]
        private const int MaxScreenshotFileNameLength = 180;

        /// <summary>
        /// Gets the locale-independent identity used to suppress a dialog completely.
        /// </summary>
        [JsonIgnore]
        internal string IdentityKey
        {
            // Cases are tried in order and the first match wins: native windows, then failures,
            // then dialogs with a real id, then message boxes, then plain message text. Failure
            // keys omit Language because the GUID and severity are the same in every locale, e.g.
            // "Failure|<guid>|Warning".
            get
            {
                if(NativeWindowOnly)
                {
                    // A native window without a title falls back to LegacyNativeIdentityKey, which
                    // is built from the cleaned message and the button signature.
                    if(string.IsNullOrWhiteSpace(WindowTitle))
                        return LegacyNativeIdentityKey;
                    // The title is whitespace-normalized, so line breaks or doubled spaces in it
                    // do not split one dialog into two keys.
                    return $"NativeWindow|{Language}|{NormalizedWindowTitle}";
                }
                if(DialogType == DialogType.Failure)
                    return $"{DialogType}|{FailureGuid}|{Severity}";
                // An id of "0" is treated like an empty id, matching HasStableDialogId and the
                // screenshot naming.
                if(!string.IsNullOrWhiteSpace(DialogId) && DialogId != "0")
                    return $"{DialogType}|{Language}|{DialogId}";
                // A message box without an id is told apart by its button style as well as its
                // text, so the same text shown with OK and with Yes/No gives two keys.
                if(DialogType == DialogType.MessageBox)
                    return $"{DialogType}|{Language}|{WindowsDialogType}|{CleanMessage}";
                // When cleaning leaves nothing, the raw message keeps the key from collapsing to
                // one value shared by every such dialog.
                return string.IsNullOrEmpty(CleanMessage)
                    ? $"{DialogType}|{Language}|{Message}"
                    : $"{DialogType}|{Language}|{CleanMessage}";
            }
        }

        // Properties with JSON serialization attributes
        [JsonProperty("screenshotVerified")]
        internal bool ScreenshotVerified { get; set; }

        /// <summary>
        /// True when the snapshot came from watching a native window rather than from an event; it
        /// switches the identity key, the screenshot hashing and the message normalization.
        /// </summary>
        [JsonProperty("nativeWindowOnly")]
        internal bool NativeWindowOnly { get; set; }

        [JsonProperty("dialogType")]
        [JsonConverter(typeof(StringEnumConverter))]
        internal DialogType DialogType { get; set; }

        [JsonIgnore]
        internal string[] DiagnosticDialogFields { get; set; }

        [JsonProperty("desiredAnswer")]
        internal DialogAnswerSnapshot DesiredAnswer { get; set; }

        /// <summary>
        /// Defaults to the current Revit language; every constructor and Create set it again
        /// explicitly.
        /// </summary>
        [JsonProperty("language")]
        [JsonConverter(typeof(StringEnumConverter))]
        internal LanguageType Language { get; set; } = Globals.RevitLanguage;

        /// <summary>
        /// Message reduced by StringHelper.CleanMessageForMatching, or by NormalizeNativeMessage
        /// for native windows; it feeds identity keys and screenshot names.
        /// </summary>
        [JsonProperty("cleanMessage")]
        internal string CleanMessage { get; set; } = string.Empty;

        [JsonProperty("screenshotFilePath")]
        internal string ScreenshotFilePath { get; set; } = string.Empty;

        /// <summary>
        /// For failures this holds the failure GUID, and DialogId and FailureGuid are kept equal.
        /// </summary>
        [JsonProperty("dialogId")]
        internal string DialogId { get; set; } = string.Empty;

        [JsonProperty("message")]
        internal string Message { get; set; } = string.Empty;

        [JsonProperty("mainInstruction")]
        internal string MainInstruction { get; set; } = string.Empty;

        [JsonProperty("mainContent")]
        internal string MainContent { get; set; } = string.Empty;

        [JsonProperty("expandedContent")]
        internal string ExpandedContent { get; set; } = string.Empty;

        [JsonProperty("footerText")]
        internal string FooterText { get; set; } = string.Empty;

        [JsonProperty("windowTitle")]
        internal string WindowTitle { get; set; } = string.Empty;

        /// <summary>
        /// Sorted, comma-joined button identifiers filled by ApplyWindowObservation; it stays empty
        /// for snapshots built from events or failures.
        /// </summary>
        [JsonProperty("buttonSignature")]
        internal string ButtonSignature { get; set; } = string.Empty;

        /// <summary>
        /// The message box's DialogType value as an int, and -1 for every other dialog type; only
        /// its low four bits choose the answers.
        /// </summary>
        [JsonProperty("windowsDialogType")]
        internal int WindowsDialogType { get; set; } = -1;

        [JsonProperty("failureGuid")]
        internal string FailureGuid { get; set; } = string.Empty;

        /// <summary>
        /// Text of the FailureSeverity value, e.g. "Warning"; the catalog factory compares against
        /// that exact literal.
        /// </summary>
        [JsonProperty("severity")]
        internal string Severity { get; set; } = string.Empty;

        [JsonProperty("transactionName")]
        internal string TransactionName { get; set; } = string.Empty;

        /// <summary>
        /// Lists built in this class start with a DialogNone answer; the remaining entries depend
        /// on the source.
        /// </summary>
        [JsonProperty("availableAnswers")]
        internal List<DialogAnswerSnapshot> AvailableAnswers { get; set; } = new List<DialogAnswerSnapshot>();

        /// <summary>
        /// Set by EnsureDerivedValues to the native key the snapshot had before its message was
        /// re-normalized.
        /// </summary>
        [JsonIgnore]
        internal string LegacyOverrideKey { get; set; } = string.Empty;


        // Default constructor required for JSON deserialization
        [JsonConstructor]
        private DialogSnapshot()
        {
        }

        /// <summary>
        /// Creates a new snapshot from event arguments
        /// </summary>
        /// <param name="e">Revit dialog event arguments</param>
        internal DialogSnapshot(DialogBoxShowingEventArgs e)
        {
            Language = Globals.RevitLanguage;

            // Determine dialog type based on event args type
            switch (e)
            {
                // Task dialogs and message boxes carry text; any other dialog contributes only its
                // id, so its identity rests on DialogId.
                case TaskDialogShowingEventArgs taskDialog:
                    DialogType = DialogType.TaskDialog;
                    DialogId = taskDialog.DialogId;
                    Message = taskDialog.Message;
                    WindowsDialogType = -1;
                    break;
                case MessageBoxShowingEventArgs messageBox:
                    DialogType = DialogType.MessageBox;
                    DialogId = messageBox.DialogId;
                    Message = messageBox.Message;
                    // The style value is stored as an int so that GetDialogAnswers can read the
                    // button set from it.
                    WindowsDialogType = messageBox.DialogType;
                    break;
                default:
                    DialogType = DialogType.DialogBox;
                    DialogId = e.DialogId;
                    Message = string.Empty;
                    WindowsDialogType = -1;
                    break;
            }

            // A task dialog known to the catalog gets the catalog answers after a DialogNone
            // entry. Otherwise GetDialogAnswers supplies DialogNone alone for task dialogs and
            // plain boxes, or DialogNone plus the buttons of the message-box style.
            AvailableAnswers = DialogType == DialogType.TaskDialog && DialogCatalog.TryGetTaskDialog(DialogId, out var catalogDialog)
                ? WithNoneAnswer(catalogDialog.Answers)
                : GetDialogAnswers(DialogType, WindowsDialogType);


            // CleanMessage must be set before the screenshot name, because the fallback name is
            // built from it.
            CleanMessage = StringHelper.CleanMessageForMatching(Message);
            GetScreenshotFileName();
        }

        internal static DialogSnapshot FromCatalog(DialogCatalog.CatalogTaskDialog dialog)
        {
            // All task-dialog text fields come from the catalog, and Message takes the main
            // instruction, so Create derives CleanMessage from it.
            return Create(new DialogSnapshot
            {
                DialogType = DialogType.TaskDialog,
                DialogId = dialog.Id,
                WindowTitle = dialog.WindowTitle,
                Message = dialog.MainInstruction,
                MainInstruction = dialog.MainInstruction,
                MainContent = dialog.ContentText,
                ExpandedContent = dialog.ExpandedText,
                FooterText = dialog.FooterText,
                AvailableAnswers = WithNoneAnswer(dialog.Answers)
            });
        }

        internal static DialogSnapshot FromCatalog(DialogCatalog.CatalogFailure failure)
        {
            // The catalog severity is a string, so only an exact "Warning" adds the DeleteWarning
            // answer.
            return Create(new DialogSnapshot
            {
                DialogType = DialogType.Failure,
                DialogId = failure.Guid,
                FailureGuid = failure.Guid,
                Severity = failure.Severity,
                Message = failure.Description,
                AvailableAnswers = CreateFailureAnswers(
                    failure.Severity == "Warning",
                    failure.Resolutions.Select(x => x.Copy()))
            });
        }

        internal static DialogSnapshot FromUnavailableAnswer(DialogType dialogType, string dialogId, string severity, DialogAnswerId answerId)
        {
            // Builds a placeholder holding only DialogNone and the given answer, flagged by
            // IsUnavailable. Failure answers get ApiValue -1 like the other fixed failure answers,
            // while dialog answers reuse the numeric answer id; the caption is looked up under
            // DialogHandler_Answer_ plus the enum name.
            return Create(new DialogSnapshot
            {
                DialogType = dialogType,
                DialogId = dialogId,
                FailureGuid = dialogType == DialogType.Failure ? dialogId : string.Empty,
                Severity = severity,
                IsUnavailable = true,
                AvailableAnswers = new List<DialogAnswerSnapshot>
                {
                    CreateDialogAnswer(DialogAnswerId.DialogNone, 0),
                    new DialogAnswerSnapshot
                    {
                        AnswerId = answerId,
                        ApiValue = dialogType == DialogType.Failure ? -1 : (int)answerId,
                        Caption = telretia.Core.i18n.GetString($"DialogHandler_Answer_{answerId}"),
                        IsPermitted = true
                    }
                }
            });
        }

        private static DialogSnapshot Create(DialogSnapshot snapshot)
        {
            // Shared finish for the static factories: Language, then CleanMessage, then the
            // screenshot path, which depends on the cleaned message.
            snapshot.Language = Globals.RevitLanguage;
            snapshot.CleanMessage = StringHelper.CleanMessageForMatching(snapshot.Message);
            snapshot.GetScreenshotFileName();
            return snapshot;
        }

        private static List<DialogAnswerSnapshot> WithNoneAnswer(IEnumerable<DialogAnswerSnapshot> answers)
        {
            // DialogNone with ApiValue 0 always comes first, and the given answers follow in their
            // order, each mapped through Copy().
            return new[] { CreateDialogAnswer(DialogAnswerId.DialogNone, 0) }.Concat(answers.Select(x => x.Copy())).ToList();
        }

        [JsonIgnore]
        internal bool IsUnavailable { get; private set; }

        /// <summary>
        /// True only for task dialogs not taken from a native window whose DialogId the catalog
        /// knows.
        /// </summary>
        [JsonIgnore]
        internal bool HasCatalogPreview => DialogType == DialogType.TaskDialog && !NativeWindowOnly
            && DialogCatalog.TryGetTaskDialog(DialogId, out _);

        /// <summary>
        /// Failures are always displayable; other dialogs need an existing screenshot file, or must
        /// be a non-native task dialog with a stable id and at least one answer whose AnswerId is
        /// non-zero.
        /// </summary>
        [JsonIgnore]
        internal bool IsDisplayable => DialogType == DialogType.Failure || File.Exists(ScreenshotFilePath)
            || (DialogType == DialogType.TaskDialog && !NativeWindowOnly && HasStableDialogId && AvailableAnswers.Any(x => (int)x.AnswerId != 0));

        [JsonIgnore]
        internal string LegacyNativeIdentityKey
        {
            get
            {
                // Task dialog keys always carry the button signature, even when it is empty; other
                // dialogs add it only when present, e.g. "NativeDialog|<lang>|<text>" when there
                // are no buttons.
                return DialogType == DialogType.TaskDialog
                    ? $"NativeTaskDialog|{Language}|{CleanMessage}|{ButtonSignature}"
                    : string.IsNullOrEmpty(ButtonSignature)
                        ? $"NativeDialog|{Language}|{CleanMessage}"
                        : $"NativeDialog|{Language}|{CleanMessage}|{ButtonSignature}";
            }
        }

        /// <summary>
        /// Failures never count as having a stable id, because their identity comes from
        /// FailureGuid instead.
        /// </summary>
        [JsonIgnore]
        internal bool HasStableDialogId => DialogType != DialogType.Failure
            && !string.IsNullOrWhiteSpace(DialogId)
            && DialogId != "0";

        /// <summary>
        /// Collapses every whitespace run to one space and trims, e.g. " Save\r\n  changes? "
        /// becomes "Save changes?"; null counts as empty.
        /// </summary>
        [JsonIgnore]
        internal string NormalizedWindowTitle => Regex.Replace(WindowTitle ?? string.Empty, @"\s+", " ").Trim();

        /// <summary>
        /// Matches a native, untitled dialog without an id whose button signature starts with
        /// digits, a colon, any text, a colon and a 0 or 1, followed by a pipe or the end.
        /// </summary>
        [JsonIgnore]
        internal bool IsNativeFailureDialog => NativeWindowOnly
            && DialogType == DialogType.Dialog
            && string.IsNullOrWhiteSpace(DialogId)
            && string.IsNullOrWhiteSpace(WindowTitle)
            && Regex.IsMatch(ButtonSignature ?? string.Empty, @"\A\d+:.*:[01](?:\||\z)");

        /// <summary>
        /// Creates a snapshot of Revit's native message window. The dialog (TaskDialog or MessageBox)
        /// appears later but fakes its ShowingEventArgs, so this is our only early signal.
        /// </summary>
        internal DialogSnapshot(DialogWindowObservation observation)
        {
            Language = Globals.RevitLanguage;
            // Task dialog windows keep that type; every other native window is recorded as a
            // generic Dialog.
            DialogType = observation.IsTaskDialog ? DialogType.TaskDialog : DialogType.Dialog;
            NativeWindowOnly = true;
            Message = observation.Message;
            // The window details and button signature must be in place before the screenshot name
            // is built, because that name hashes them.
            ApplyWindowObservation(observation);
            // Paths and quoted values are masked first, so the same dialog about different files
            // produces one CleanMessage.
            CleanMessage = StringHelper.CleanMessageForMatching(NormalizeNativeMessage(Message));
            GetScreenshotFileName();
        }

        internal void ApplyWindowObservation(DialogWindowObservation observation)
        {
            // A null observation leaves every field unchanged.
            if(observation == null)
                return;
            WindowTitle = observation.Title;
            MainInstruction = observation.MainInstruction;
            MainContent = observation.MainContent;
            ExpandedContent = observation.ExpandedContent;
            FooterText = observation.FooterText;
            // Task dialogs keep only command button and command link ids, while message boxes use
            // the automation id or, when that is empty, the caption. Ordinal sorting makes the
            // signature independent of button order, e.g. CommandButton_1002 and
            // CommandButton_1001 always join as "CommandButton_1001,CommandButton_1002".
            ButtonSignature = observation.IsTaskDialog
                ? string.Join(",", observation.Buttons.Select(x => x.AutomationId)
                    .Where(x => x.StartsWith("CommandButton_", StringComparison.Ordinal)
                        || x.StartsWith("CommandLink_", StringComparison.Ordinal)).OrderBy(x => x, StringComparer.Ordinal))
                : string.Join(",", observation.Buttons.Select(x => string.IsNullOrWhiteSpace(x.AutomationId) ? x.Caption : x.AutomationId)
                    .OrderBy(x => x, StringComparer.Ordinal));

            // Starts from DialogNone so that a parsed button list has the same first entry as
            // every other answer list.
            var answers = new List<DialogAnswerSnapshot> { CreateDialogAnswer(DialogAnswerId.DialogNone, 0) };
            foreach(var button in observation.Buttons)
            {
                // Task Dialog AutomationIds are command ids and can be reliably correlated with later TaskDialogShowingEventArgs.
                // Native message boxes have no command ids, so their buttons must be resolved through the CommonMessageBox window.
                var raw = button.AutomationId.StartsWith("CommandButton_", StringComparison.Ordinal)
                    ? button.AutomationId.Substring("CommandButton_".Length)
                    : button.AutomationId.StartsWith("CommandLink_", StringComparison.Ordinal)
                        ? button.AutomationId.Substring("CommandLink_".Length)
                        : button.AutomationId;
                // Only numeric ids that name a DialogAnswerId below 2000000 become answers; e.g.
                // "CommandLink_1001" yields 1001 and is kept only if the enum defines that value.
                if(!int.TryParse(raw, out var value) || !Enum.IsDefined(typeof(DialogAnswerId), value) || value >= 2000000)
                    continue;
                // The button that had keyboard focus at capture becomes the default, and a
                // disabled button is recorded as not permitted.
                answers.Add(new DialogAnswerSnapshot
                {
                    AnswerId = (DialogAnswerId)value,
                    ApiValue = value,
                    AutomationId = button.AutomationId,
                    Caption = button.Caption,
                    SupportingText = button.SupportingText,
                    IsDefault = button.HasKeyboardFocus,
                    IsPermitted = button.IsEnabled
                });
            }
            // When no button is usable the previous answers stay, so a later observation never
            // replaces them with a list holding only DialogNone.
            if(answers.Count > 1)
                AvailableAnswers = answers;
        }

        /// <summary>
        /// Creates a new snapshot from a Revit failure message
        /// </summary>
        /// <param name="failure">Revit failure message accessor</param>
        internal DialogSnapshot(FailuresAccessor accessor, FailureMessageAccessor failure)
        {
            Language = Globals.RevitLanguage;

            DialogType = DialogType.Failure;
            var severity = failure.GetSeverity();
            var failureDefinitionId = failure.GetFailureDefinitionId();
            // A failure without a definition id gets an empty FailureGuid and DialogId, which
            // gives an identity key such as "Failure||Warning".
            FailureGuid = failureDefinitionId?.Guid.ToString() ?? string.Empty;
            DialogId = FailureGuid;
            Severity = severity.ToString();
            // The accessor may be null; TransactionName is then empty and every resolution is
            // marked not permitted.
            TransactionName = accessor?.GetTransactionName() ?? string.Empty;
            Message = failure.GetDescriptionText() ?? string.Empty;
            WindowsDialogType = -1;
                 
            AvailableAnswers = GetFailureAnswers(accessor, failure, failureDefinitionId, severity);
          

            CleanMessage = StringHelper.CleanMessageForMatching(Message);
            GetScreenshotFileName();
        }

        /// <summary>
        /// Brings a snapshot whose fields may be null or stale back to the state the constructors
        /// leave. The null checks come first because every later step and the identity key read
        /// these strings.
        /// </summary>
        internal void EnsureDerivedValues()
        {
            DialogId ??= string.Empty;
            Message ??= string.Empty;
            CleanMessage ??= string.Empty;
            ScreenshotFilePath ??= string.Empty;
            FailureGuid ??= string.Empty;
            Severity ??= string.Empty;
            TransactionName ??= string.Empty;
            MainInstruction ??= string.Empty;
            MainContent ??= string.Empty;
            ExpandedContent ??= string.Empty;
            FooterText ??= string.Empty;
            WindowTitle ??= string.Empty;
            ButtonSignature ??= string.Empty;

            if(AvailableAnswers == null)
                AvailableAnswers = new List<DialogAnswerSnapshot>();

            // Only task dialogs and message boxes get regenerated defaults when their list is
            // empty; native Dialog entries keep an empty list.
            if((DialogType == DialogType.TaskDialog || DialogType == DialogType.MessageBox) && AvailableAnswers.Count == 0)
            {
                AvailableAnswers = GetDialogAnswers(DialogType, WindowsDialogType);
            }

            // Either of FailureGuid and DialogId restores the other, since failure identity is
            // read from FailureGuid and the screenshot name from DialogId.
            if(DialogType == DialogType.Failure)
            {
                if(string.IsNullOrEmpty(FailureGuid))
                    FailureGuid = DialogId;
                if(string.IsNullOrEmpty(DialogId))
                    DialogId = FailureGuid;

                EnsureFailureDefaultAnswers();
            }

            // An untitled native Dialog without instruction or content is identified by its
            // message alone, so its CleanMessage is rebuilt with the current native normalization.
            if(NativeWindowOnly && DialogType == DialogType.Dialog && string.IsNullOrWhiteSpace(WindowTitle)
                && string.IsNullOrWhiteSpace(MainInstruction) && string.IsNullOrWhiteSpace(MainContent))
            {
                var normalized = StringHelper.CleanMessageForMatching(NormalizeNativeMessage(Message));
                // The legacy key is read before CleanMessage is replaced, so it still holds the
                // old cleaned text; an empty or unchanged value sets no legacy key.
                if(!string.IsNullOrEmpty(CleanMessage) && !string.Equals(CleanMessage, normalized, StringComparison.Ordinal))
                    LegacyOverrideKey = LegacyNativeIdentityKey;
                CleanMessage = normalized;
            }
            else if(string.IsNullOrEmpty(CleanMessage))
            {
                CleanMessage = StringHelper.CleanMessageForMatching(Message);
            }

            // A stored path is kept as it is, and only a missing one is rebuilt from the repaired
            // fields.
            if(string.IsNullOrEmpty(ScreenshotFilePath))
                GetScreenshotFileName();
        }

        /// <summary>
        /// Masks Windows drive or UNC paths that end in a Revit file extension, e.g. C:\Work\a.rvt.
        /// </summary>
        private static readonly Regex NativePathPattern = new Regex(
            @"(?:(?<!\w)[A-Za-z]:[\\/]|\\\\)[^\r\n""<>|]*?\.(?:rvt|rfa|rte|rft)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Masks the first quoted value after a prefix of at least five unquoted characters, but
        /// only when another quoted value follows later in the text.
        /// </summary>
        private static readonly Regex NativeLeadingQuotedValuePattern = new Regex(
            @"\A(?<prefix>[^""\r\n]{5,})""[^""\r\n]+""(?=[\s\S]*""[^""\r\n]+"")",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Masks any quoted text that follows a letter or digit and one whitespace character.
        /// </summary>
        private static readonly Regex NativeQuotedArgumentPattern = new Regex(
            @"(?<=[\p{L}\p{N}]\s)""[^""\r\n]+""",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        internal static string NormalizeNativeMessage(string message)
        {
            // Trace: 'Cannot open "C:\Temp\A.RFA".' first becomes 'Cannot open "[…].rfa".'; the
            // leading-value pattern skips it because no second quoted value follows, and the
            // argument pattern then gives 'Cannot open "[…]".'.
            var normalized = NativePathPattern.Replace(message ?? string.Empty, match =>
                "[…]" + Path.GetExtension(match.Value).ToLowerInvariant());
            normalized = NativeLeadingQuotedValuePattern.Replace(normalized, match =>
                match.Groups["prefix"].Value + "\"[…]\"");
            normalized = NativeQuotedArgumentPattern.Replace(normalized, "\"[…]\"");
            // Whitespace is collapsed last, so messages that differ only in line breaks compare
            // equal.
            return Regex.Replace(normalized, @"\s+", " ").Trim();
        }

        private void EnsureFailureDefaultAnswers()
        {
            if(!AvailableAnswers.Any(x => x.AnswerId == DialogAnswerId.DialogNone))
                AvailableAnswers.Insert(0, CreateDialogAnswer(DialogAnswerId.DialogNone, 0));

            if(!AvailableAnswers.Any(x => x.AnswerId == DialogAnswerId.DialogCancel))
            {
                // Cancel goes right after DialogNone when that exists, which keeps the order that
                // CreateFailureAnswers produces.
                var insertIndex = AvailableAnswers.Any(x => x.AnswerId == DialogAnswerId.DialogNone) ? 1 : 0;
                AvailableAnswers.Insert(insertIndex, CreateFailureCancelAnswer());
            }
        }

        /// <summary>
        /// Generates a unique filename for the screenshot based on dialog properties
        /// </summary>
        private void GetScreenshotFileName()
        {
            var screenshotsPath = Path.Combine(
                telretia.Core.Globals.ModuleDirectory_DialogHandler, "Screenshots");

            string fileName;
            // Native windows have no stable id, so their file name uses a hash.
            if(NativeWindowOnly)
            {
                using var sha256 = SHA256.Create();
                // Prefer the locale-independent key - buttons alone are locale-dependent.
                var hashInput = string.IsNullOrWhiteSpace(WindowTitle)
                    ? (!string.IsNullOrWhiteSpace(ButtonSignature) ? CleanMessage + "|" + ButtonSignature : CleanMessage ?? string.Empty)
                    : IdentityKey;
                // The SHA-256 digest is written as hex and cut to 24 characters (12 bytes), which
                // keeps names short while the same input always gives the same name.
                var hash = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(hashInput))).Replace("-", string.Empty).Substring(0, 24);
                fileName = $"{Language}_{(DialogType == DialogType.TaskDialog ? "NativeTaskDialog" : "NativeDialog")}_{hash}.png";
            }
            else if(!string.IsNullOrEmpty(DialogId) && DialogId != "0")
            {
                // A real id gives a readable name made of language, dialog type and sanitized id.
                fileName = $"{Language}_{DialogType}_{StringHelper.SanitizeFileName(DialogId)}.png";
            }
            else
            {
                // Without an id, the style and the cleaned text are combined; long messages are
                // cut later by LimitScreenshotFileName.
                string fileNameToSanitize = $"{Language}_{DialogType}_{WindowsDialogType}_{CleanMessage}";
                fileName = StringHelper.SanitizeFileName(fileNameToSanitize) + ".png";
            }

            ScreenshotFilePath = Path.Combine(screenshotsPath, LimitScreenshotFileName(screenshotsPath, fileName));
        }

        private static string LimitScreenshotFileName(string directory, string fileName)
        {
            var extension = Path.GetExtension(fileName);
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            // Example: a 100-character directory gives min(180, 240 - 100 - 1) = 139, leaving 135
            // characters for the base name before ".png"; a 237-character directory gives 2, which
            // is not more than the extension length, so the name becomes "screenshot.png".
            var maxNameLength = Math.Min(MaxScreenshotFileNameLength, MaxScreenshotPathLength - directory.Length - 1);
            if(maxNameLength <= extension.Length)
                return "screenshot" + extension;
            var maxBaseLength = maxNameLength - extension.Length;
            if(baseName.Length > maxBaseLength)
                baseName = baseName.Substring(0, maxBaseLength).TrimEnd();
            // A base name that is empty also falls back to "screenshot".
            if(string.IsNullOrEmpty(baseName))
                baseName = "screenshot";
            return baseName + extension;
        }

        private static List<DialogAnswerSnapshot> GetDialogAnswers(DialogType dialogType, int windowsDialogType)
        {
            var answers = new List<DialogAnswerSnapshot> { CreateDialogAnswer(DialogAnswerId.DialogNone, 0) };
            if(dialogType != DialogType.MessageBox)
                return answers;

            // Only the low four bits of the style select the buttons, e.g. 0x24 & 0x0F = 4 gives
            // Yes and No. ApiValues are fixed per button (OK 1, Cancel 2, Abort 3, Retry 4, Ignore
            // 5, Yes 6, No 7), and any other value leaves DialogNone alone.
            switch(windowsDialogType & 0x0F)
            {
                case 0:
                    answers.Add(CreateDialogAnswer(DialogAnswerId.DialogOk, 1));
                    break;
                case 1:
                    answers.Add(CreateDialogAnswer(DialogAnswerId.DialogOk, 1));
                    answers.Add(CreateDialogAnswer(DialogAnswerId.DialogCancel, 2));
                    break;
                case 2:
                    answers.Add(CreateDialogAnswer(DialogAnswerId.DialogAbort, 3));
                    answers.Add(CreateDialogAnswer(DialogAnswerId.DialogRetry, 4));
                    answers.Add(CreateDialogAnswer(DialogAnswerId.DialogIgnore, 5));
                    break;
                case 3:
                    answers.Add(CreateDialogAnswer(DialogAnswerId.DialogYes, 6));
                    answers.Add(CreateDialogAnswer(DialogAnswerId.DialogNo, 7));
                    answers.Add(CreateDialogAnswer(DialogAnswerId.DialogCancel, 2));
                    break;
                case 4:
                    answers.Add(CreateDialogAnswer(DialogAnswerId.DialogYes, 6));
                    answers.Add(CreateDialogAnswer(DialogAnswerId.DialogNo, 7));
                    break;
                case 5:
                    answers.Add(CreateDialogAnswer(DialogAnswerId.DialogRetry, 4));
                    answers.Add(CreateDialogAnswer(DialogAnswerId.DialogCancel, 2));
                    break;
            }
            return answers;
        }

        private static DialogAnswerSnapshot CreateDialogAnswer(DialogAnswerId answerId, int apiValue)
        {
            // Captions are the enum names, not localized text.
            return new DialogAnswerSnapshot
            {
                AnswerId = answerId,
                ApiValue = apiValue,
                Caption = answerId.ToString(),
                IsPermitted = true
            };
        }

        private static List<DialogAnswerSnapshot> GetFailureAnswers(FailuresAccessor accessor, FailureMessageAccessor failure, FailureDefinitionId failureDefinitionId, FailureSeverity severity)
        {
            var resolutions = new List<DialogAnswerSnapshot>();
            // Any exception while reading the definition is logged as a warning and leaves the
            // resolution list empty, so the failure still gets its fixed answers.
            if(failureDefinitionId != null)
            {
                try
                {
                    // The definition accessor is disposed when the try block ends.
                    using var definition = Application.GetFailureDefinitionRegistry().FindFailureDefinition(failureDefinitionId);
                    if(definition != null)
                    {
                        // Permission is checked per resolution type; without an accessor every
                        // type is marked not permitted.
                        resolutions = GetResolutionAnswers(definition, resolutionType =>
                            accessor != null && accessor.IsFailureResolutionPermitted(failure, resolutionType));
                    }
                }
                catch(Exception ex)
                {
                    telretia.Core.Logger.Write(ex, telretia.Core.LogLevel.Warning);
                }
            }

            return CreateFailureAnswers(severity == FailureSeverity.Warning, resolutions);
        }

        private static List<DialogAnswerSnapshot> CreateFailureAnswers(bool isWarning, IEnumerable<DialogAnswerSnapshot> resolutions)
        {
            // The order is DialogNone, Cancel, DeleteWarning for warnings only, then the
            // resolutions; the fixed answers use ApiValue -1 because they are not resolution
            // types.
            var answers = new List<DialogAnswerSnapshot>
            {
                CreateDialogAnswer(DialogAnswerId.DialogNone, 0),
                CreateFailureCancelAnswer()
            };

            if(isWarning)
            {
                answers.Add(new DialogAnswerSnapshot
                {
                    AnswerId = DialogAnswerId.FailureDeleteWarning,
                    ApiValue = -1,
                    Caption = "DeleteWarning",
                    IsPermitted = true
                });
            }

            answers.AddRange(resolutions);
            return answers;
        }

        internal static List<DialogAnswerSnapshot> GetResolutionAnswers(FailureDefinitionAccessor definition, Func<FailureResolutionType, bool> isPermitted)
        {
            // A definition without resolutions returns an empty list before any other resolution
            // call is made.
            if(!definition.HasResolutions())
                return new List<DialogAnswerSnapshot>();

            // The default type is read once, outside the projection; each applicable type keeps
            // its enum value as ApiValue.
            var defaultResolutionType = GetDefaultResolutionType(definition);
            return definition.GetApplicableResolutionTypes()
                .Select(resolutionType => new DialogAnswerSnapshot
                {
                    AnswerId = GetFailureAnswerId(resolutionType),
                    ApiValue = (int)resolutionType,
                    Caption = GetResolutionCaption(definition, resolutionType),
                    IsDefault = resolutionType == defaultResolutionType,
                    IsPermitted = isPermitted(resolutionType)
                })
                .ToList();
        }

        private static DialogAnswerSnapshot CreateFailureCancelAnswer()
        {
            return new DialogAnswerSnapshot
            {
                AnswerId = DialogAnswerId.DialogCancel,
                ApiValue = -1,
                Caption = DialogAnswerId.DialogCancel.ToString(),
                IsPermitted = true
            };
        }

        private static DialogAnswerId GetFailureAnswerId(FailureResolutionType resolutionType)
        {
            // Invalid, and any type without a case, map to FailureInvalid.
            switch(resolutionType)
            {
                case FailureResolutionType.Invalid: return DialogAnswerId.FailureInvalid;
                case FailureResolutionType.Default: return DialogAnswerId.FailureDefault;
                case FailureResolutionType.CreateElements: return DialogAnswerId.FailureCreateElements;
                case FailureResolutionType.DeleteElements: return DialogAnswerId.FailureDeleteElements;
                case FailureResolutionType.SkipElements: return DialogAnswerId.FailureSkipElements;
                case FailureResolutionType.MoveElements: return DialogAnswerId.FailureMoveElements;
                case FailureResolutionType.FixElements: return DialogAnswerId.FailureFixElements;
                case FailureResolutionType.DetachElements: return DialogAnswerId.FailureDetachElements;
                case FailureResolutionType.QuitEditMode: return DialogAnswerId.FailureQuitEditMode;
                case FailureResolutionType.UnlockConstraints: return DialogAnswerId.FailureUnlockConstraints;
                case FailureResolutionType.SetValue: return DialogAnswerId.FailureSetValue;
                case FailureResolutionType.SaveDocument: return DialogAnswerId.FailureSaveDocument;
                case FailureResolutionType.ShowElements: return DialogAnswerId.FailureShowElements;
                case FailureResolutionType.Others: return DialogAnswerId.FailureOthers;
                default: return DialogAnswerId.FailureInvalid;
            }
        }

        private static FailureResolutionType GetDefaultResolutionType(FailureDefinitionAccessor definition)
        {
            // Any exception yields Invalid, so an answer is then flagged as default only if
            // Invalid itself is listed.
            try { return definition.GetDefaultResolutionType(); }
            catch { return FailureResolutionType.Invalid; }
        }

        private static string GetResolutionCaption(FailureDefinitionAccessor definition, FailureResolutionType resolutionType)
        {
            // A null or failing caption lookup gives an empty caption instead of an exception.
            try { return definition.GetResolutionCaption(resolutionType) ?? string.Empty; }
            catch { return string.Empty; }
        }

    }
}
