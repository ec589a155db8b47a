/*
 * Turns Revit dialog, failure-processing and screenshot events into diagnostic files in the dialog
 * handler module directory. WriteDialog builds a nine-column CSV row for a shown dialog and stores
 * it on the snapshot. WriteDialogAnswers later writes the same row with its answers column filled,
 * and that row replaces the earlier answer-less one. WriteFailures writes one CSV row per failure
 * message. Every CSV write goes through WriteCsv, which holds a named mutex, rereads the whole
 * file, upgrades older headers, drops duplicates and rebuilds the content. Screenshot events go to
 * a per-session JSON lines file, with writes serialized by an in-process lock.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using telretia.Core;
using telretia.Core.Helper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace telretia.Modules.DialogHandler
{
    internal static class DialogDiagnostics
    {
        /// <summary>
        /// Column order must match the fields array in WriteDialog. The first eight columns
        /// identify a dialog, and the ninth, AvailableAnswers, is filled only by
        /// WriteDialogAnswers.
        /// </summary>
        private const string DialogCsvHeader =
            "Language;EventArgsType;DialogId;Cancellable;IsValidObject;IsCancelled;Message;DialogType;AvailableAnswers";

        /// <summary>
        /// Twenty-eight columns: the sixteen transaction fields plus the twelve per-failure fields
        /// built in WriteFailures. A file whose header lacks only the last column,
        /// FailureDefinitionId, is upgraded by WriteCsv.
        /// </summary>
        private const string FailuresCsvHeader =
            "Language;EventArgsType;Cancellable;IsValidObject;IsCancelled;ProcessingResult;TransactionName;TransactionSeverity;AccessorIsValidObject;IsActive;IsPending;IsTransactionBeingCommitted;DocumentIsFamily;ForcedModalHandling;DelayedMiniWarnings;ClearAfterRollback;FailureIsValidObject;FailureDefinitionGuid;Severity;DescriptionText;HasResolutions;NumberOfResolutions;CurrentResolutionType;DefaultResolutionCaption;ResolutionTypes;AttemptedResolutionTypes;MergeWithFailureDefinitionGuids;FailureDefinitionId";

        /// <summary>
        /// Serializes the JSON lines writes within this process and guards the shared
        /// screenshotFilePath.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Named mutexes in the Local namespace are shared by every process in the same session, so
        /// two Revit instances writing the same CSV wait for each other. Each file has its own
        /// mutex, so dialog and failure writes do not block one another.
        /// </summary>
        private static readonly Mutex DialogCsvMutex = new Mutex(
            false,
            @"Local\telretia.DialogHandler.DialogBoxShowingCsv");
        private static readonly Mutex FailuresCsvMutex = new Mutex(
            false,
            @"Local\telretia.DialogHandler.FailuresProcessingCsv");
        /// <summary>
        /// Built once on first lookup, so the reflection scan in GetBuiltInFailureNames runs at
        /// most once.
        /// </summary>
        private static readonly Lazy<Dictionary<Guid, string>> BuiltInFailureNames =
            new Lazy<Dictionary<Guid, string>>(GetBuiltInFailureNames);
        /// <summary>
        /// Stays the same for as long as this class is loaded. It appears in the JSON lines file
        /// name and in every record, so lines from one session can be grouped.
        /// </summary>
        private static readonly string SessionId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Path of the screenshot JSON lines file. It is read and written only while SyncRoot is
        /// held, and stays null until the first write computes it.
        /// </summary>
        private static string screenshotFilePath;

        /// <summary>
        /// Returns 32 hex digits without hyphens, the same format as SessionId.
        /// </summary>
        internal static string NewCorrelationId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The row written here always has an empty AvailableAnswers column. WriteDialogAnswers
        /// reuses these fields to write the filled version.
        /// </summary>
        internal static void WriteDialog(
            DialogBoxShowingEventArgs e,
            DialogSnapshot snapshot)
        {
            try
            {
                // Message comes from whichever of the two event-argument subtypes e is. For any
                // other subtype, Message and DialogType stay null and are written as empty quoted
                // fields.
                string[] fields =
                {
                    Globals.RevitLanguage.ToString(),
                    e.GetType().Name,
                    e.DialogId,
                    e.Cancellable.ToString(),
                    e.IsValidObject.ToString(),
                    e.IsCancelled().ToString(),
                    (e as TaskDialogShowingEventArgs)?.Message ??
                    (e as MessageBoxShowingEventArgs)?.Message,
                    (e as MessageBoxShowingEventArgs)?.DialogType.ToString(CultureInfo.InvariantCulture),
                    string.Empty
                };

                // Stored before the write, so WriteDialogAnswers has the fields even if this CSV
                // write fails.
                snapshot.DiagnosticDialogFields = fields;
                // identityFieldCount 8 makes the first eight columns the dialog identity. Once any
                // row for the same dialog exists, an answer-less row for it is not written again.
                WriteCsv(
                    "DialogBoxShowing.csv",
                    DialogCsvHeader,
                    fields,
                    DialogCsvMutex,
                    identityFieldCount: 8);
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
            }
        }

        /// <summary>
        /// Does nothing unless WriteDialog stored fields on this snapshot, or when no answer
        /// survives the filter.
        /// </summary>
        internal static void WriteDialogAnswers(DialogSnapshot snapshot)
        {
            if (snapshot?.DiagnosticDialogFields == null)
            {
                return;
            }

            // Keeps answers that have a real result and an automation id, sorted by ApiValue and
            // then caption, so the same dialog always yields the same text and deduplicates in the
            // CSV. For example, answer Ok with ApiValue 1, caption OK and permission true becomes
            // "Ok (1): OK [enabled=True]", plus an indented second line when supporting text
            // exists. The newlines stay inside the quoted field written by FormatCsvRow.
            var answerValues = string.Join(
                "\n",
                snapshot.AvailableAnswers
                    .Where(answer =>
                        answer.AnswerId != DialogAnswerId.None &&
                        !string.IsNullOrWhiteSpace(answer.AutomationId))
                    .OrderBy(answer => answer.ApiValue)
                    .ThenBy(answer => answer.Caption, StringComparer.Ordinal)
                    .Select(answer =>
                        string.Format(
                            "{0} ({1}): {2} [enabled={3}]",
                            answer.AnswerId,
                            answer.ApiValue.ToString(CultureInfo.InvariantCulture),
                            answer.Caption,
                            answer.IsPermitted) +
                        (string.IsNullOrWhiteSpace(answer.SupportingText)
                            ? string.Empty
                            : "\n  " + answer.SupportingText))
                    .Distinct());
            if (string.IsNullOrWhiteSpace(answerValues))
            {
                return;
            }

            // Cloned so the snapshot keeps its answer-less fields and a repeated call starts from
            // the same base.
            var fields = (string[])snapshot.DiagnosticDialogFields.Clone();
            // Index 8 is the AvailableAnswers column. The eight identity columns stay unchanged,
            // which lets WriteCsv find and replace the earlier empty-answer row.
            fields[8] = answerValues;
            WriteCsv("DialogBoxShowing.csv", DialogCsvHeader, fields, DialogCsvMutex, identityFieldCount: 8);
        }

        /// <summary>
        /// Adds one row to a semicolon-separated, fully quoted CSV unless an equal row is already
        /// stored. It rebuilds the whole content, so the header appears once and duplicate stored
        /// rows collapse. When identityFieldCount is above zero, the leading columns identify a
        /// record: a row with an empty tail is skipped if any row with that identity exists, and a
        /// stored empty-tail row is replaced by a filled one.
        /// </summary>
        private static void WriteCsv(
            string fileName,
            string header,
            string[] fields,
            Mutex mutex,
            int identityFieldCount = 0)
        {
            var row = FormatCsvRow(fields);
            var mutexAcquired = false;
            string filePath = null;

            try
            {
                try
                {
                    // Waits at most two seconds. On timeout the row is dropped with a warning
                    // instead of blocking the caller.
                    mutexAcquired = mutex.WaitOne(TimeSpan.FromSeconds(2));
                }
                catch (AbandonedMutexException)
                {
                    // After this exception the abandoned mutex is owned by this thread, so the
                    // write proceeds and the finally block must still release it.
                    mutexAcquired = true;
                    Logger.Write(
                        "Abandoned dialog diagnostics CSV lock acquired. File: '" + fileName + "'.",
                        LogLevel.Warning);
                }

                if (!mutexAcquired)
                {
                    Logger.Write(
                        "Diagnostics CSV mutex could not be acquired: " + fileName + ".",
                        LogLevel.Warning);
                    return;
                }

                // CreateDirectory returns without error when the directory already exists, so
                // calling it on every write is fine.
                Directory.CreateDirectory(Globals.ModuleDirectory_DialogHandler);
                filePath = Path.Combine(Globals.ModuleDirectory_DialogHandler, fileName);

                // The lambda receives the current text (null or empty for a new file). It returns
                // the complete new text, or null when the row is already present and nothing needs
                // rewriting. The text is encoded as UTF-8 with a byte order mark, throwing on
                // invalid bytes.
                TextFileHelper.UpdateFileAtomically(filePath, content =>
                {
                    var isNewFile = string.IsNullOrEmpty(content);
                    bool rewriteRequired = false;
                    bool rowExists = false;
                    // True when every field after the identity columns is empty, as for a dialog
                    // row written before its answers. Such a row is redundant whenever any row
                    // with the same identity exists.
                    var hasIdentity = identityFieldCount > 0 &&
                        fields.Skip(identityFieldCount).All(string.IsNullOrEmpty);
                    // The first identityFieldCount quoted fields followed by ';', which matches
                    // the start of any stored row for the same dialog.
                    var identityPrefix = identityFieldCount > 0
                        ? FormatCsvRow(fields.Take(identityFieldCount)) + ";"
                        : null;
                    var rows = new List<string>();
                    var uniqueRows = new HashSet<string>(StringComparer.Ordinal);

                    using (var reader = new StringReader(content ?? string.Empty))
                    {
                        // A new file is treated as if it already had the current header, so
                        // neither the upgrade nor the header check applies to it.
                        var existingHeader = isNewFile ? header : reader.ReadLine();
                        // A dialog header with only the first eight columns is the older layout
                        // without AvailableAnswers. Each of its rows gets an empty ninth field
                        // appended.
                        var upgradesDialogHeader =
                            fileName == "DialogBoxShowing.csv" &&
                            existingHeader == string.Join(";", header.Split(';').Take(8));
                        // A failures header that lacks only the final FailureDefinitionId column
                        // is the older layout. Each of its rows gets that name computed from its
                        // Guid.
                        var upgradesFailuresHeader =
                            fileName == "FailuresProcessing.csv" &&
                            existingHeader == header.Substring(0, header.LastIndexOf(';'));
                        // Any other header is refused: the callback throws and the outer catch
                        // logs it.
                        if (existingHeader != header &&
                            !upgradesDialogHeader &&
                            !upgradesFailuresHeader)
                        {
                            throw new InvalidDataException(
                                "Unexpected diagnostics CSV header: " + fileName + ".");
                        }
                        // An upgrade forces a rewrite even if the new row is a duplicate, so the
                        // rebuilt content always starts with the current header.
                        rewriteRequired = upgradesDialogHeader || upgradesFailuresHeader;

                        var record = new StringBuilder();
                        var insideQuotedField = false;
                        string line;
                        // Joins physical lines with '\n' into one record until the quote count is
                        // even, because FormatCsvRow keeps embedded newlines inside quoted fields.
                        // Doubled quotes toggle the state twice and leave it unchanged.
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (record.Length > 0)
                            {
                                record.Append('\n');
                            }
                            record.Append(line);

                            foreach (char character in line)
                            {
                                if (character == '"')
                                {
                                    insideQuotedField = !insideQuotedField;
                                }
                            }

                            if (insideQuotedField)
                            {
                                continue;
                            }

                            var storedRow = record.ToString();
                            if (upgradesDialogHeader)
                            {
                                // Appends an empty quoted AvailableAnswers field, so upgraded rows
                                // compare equal to new answer-less rows.
                                storedRow = storedRow + ";\"\"";
                            }
                            if (upgradesFailuresHeader)
                            {
                                // Each match is one quoted field ending at a separator or at the
                                // end of the record, with doubled quotes allowed inside. An old
                                // row must yield exactly 27 values, one fewer than the current
                                // field count.
                                var values = Regex.Matches(storedRow, "\"((?:[^\"]|\"\")*)\"(?:;|$)");
                                if (values.Count != fields.Length - 1)
                                {
                                    throw new InvalidDataException(
                                        "Unexpected diagnostics CSV field count: " + fileName + ".");
                                }

                                Guid failureGuid;
                                // Value 17 is the FailureDefinitionGuid column. An unparsable
                                // Guid, or one not found among the built-in failures, yields an
                                // empty name.
                                var builtInName = Guid.TryParse(values[17].Groups[1].Value, out failureGuid)
                                    ? GetBuiltInFailureName(failureGuid)
                                    : string.Empty;
                                storedRow = storedRow + ";" + FormatCsvRow(new[] { builtInName });
                            }
                            // An exact match means the new row is already stored. Otherwise, a
                            // stored row that shares the identity prefix is checked for the two
                            // answer cases.
                            if (string.Equals(storedRow, row, StringComparison.Ordinal))
                            {
                                rowExists = true;
                            }
                            else if (identityPrefix != null && storedRow.StartsWith(identityPrefix, StringComparison.Ordinal))
                            {
                                // The incoming row has no answers, so any stored row for this
                                // dialog, answered or not, already covers it.
                                if (hasIdentity)
                                {
                                    rowExists = true;
                                }
                                else if (storedRow == identityPrefix + "\"\"")
                                {
                                    // The stored row is the same dialog with an empty answers
                                    // column, and the new row carries answers. It is replaced in
                                    // place and keeps its position in the file.
                                    storedRow = row;
                                    rowExists = true;
                                    rewriteRequired = true;
                                }
                            }
                            // Duplicate stored rows, including those produced by an upgrade or by
                            // the replacement above, are kept once and force a rewrite that drops
                            // the extras.
                            if (uniqueRows.Add(storedRow))
                            {
                                rows.Add(storedRow);
                            }
                            else
                            {
                                rewriteRequired = true;
                            }
                            record.Clear();
                        }

                        // An odd quote count at the end means the last record is cut off. Throwing
                        // means no new content is returned for this file.
                        if (insideQuotedField)
                        {
                            throw new InvalidDataException(
                                "Incomplete diagnostics CSV record: " + fileName + ".");
                        }
                    }

                    // Nothing changed, so null is returned and no new content is produced.
                    if (rowExists && !rewriteRequired)
                    {
                        return null;
                    }

                    // A row that matched nothing is appended after all existing rows, so file
                    // order follows first appearance.
                    if (!rowExists)
                    {
                        rows.Add(row);
                    }

                    // The current header is always written first, which completes any layout
                    // upgrade.
                    var builder = new StringBuilder().AppendLine(header);
                    foreach (var rowToWrite in rows)
                    {
                        builder.AppendLine(rowToWrite);
                    }
                    return builder.ToString();
                },
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, true));
            }
            catch (Exception ex)
            {
                // Logs the full path once it has been computed, otherwise only the file name,
                // followed by the exception itself.
                Logger.Write(
                    "Dialog diagnostics CSV could not be saved. File: '" +
                    (filePath ?? fileName) +
                    "'. Existing data or its recovery files were retained.",
                    LogLevel.Warning);
                Logger.Write(ex, LogLevel.Warning);
            }
            finally
            {
                // Released only when owned, since ReleaseMutex throws for a mutex the thread does
                // not hold.
                if (mutexAcquired)
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Quotes every value, turns null into an empty field, normalizes CRLF and lone CR to LF,
        /// and doubles embedded quotes. For example, null and a"b become "" and "a""b" joined by
        /// ';'.
        /// </summary>
        private static string FormatCsvRow(IEnumerable<string> fields)
        {
            return string.Join(";", fields.Select(value =>
                "\"" + (value ?? string.Empty)
                    .Replace("\r\n", "\n")
                    .Replace("\r", "\n")
                    .Replace("\"", "\"\"") +
                "\""));
        }

        /// <summary>
        /// Returns an empty string for any Guid not found among the BuiltInFailures properties.
        /// </summary>
        private static string GetBuiltInFailureName(Guid guid)
        {
            string builtInFailureName;
            return BuiltInFailureNames.Value.TryGetValue(guid, out builtInFailureName)
                ? builtInFailureName
                : string.Empty;
        }

        /// <summary>
        /// Scans nested types and their properties in ordinal name order, so when two properties
        /// share a Guid, the first name in that order is always the one kept. Names take the form
        /// BuiltInFailures.Type.Property, and a property that throws when read is logged and
        /// skipped.
        /// </summary>
        private static Dictionary<Guid, string> GetBuiltInFailureNames()
        {
            var result = new Dictionary<Guid, string>();
            foreach (var failureType in typeof(BuiltInFailures)
                .GetNestedTypes(BindingFlags.Public)
                .OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                foreach (var property in failureType
                    .GetProperties(BindingFlags.Static | BindingFlags.Public)
                    .Where(x => x.PropertyType == typeof(FailureDefinitionId))
                    .OrderBy(x => x.Name, StringComparer.Ordinal))
                {
                    try
                    {
                        if (property.GetValue(null) is FailureDefinitionId failureDefinitionId &&
                            !result.ContainsKey(failureDefinitionId.Guid))
                        {
                            result.Add(
                                failureDefinitionId.Guid,
                                "BuiltInFailures." +
                                failureType.Name + "." +
                                property.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(ex, LogLevel.Warning);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes one row per failure message, each repeating the sixteen transaction-level fields.
        /// An exception on one failure is logged and the loop moves on to the next; an exception
        /// while collecting the transaction fields skips every row.
        /// </summary>
        internal static void WriteFailures(
            FailuresProcessingEventArgs e,
            FailuresAccessor accessor,
            IList<FailureMessageAccessor> failures)
        {
            try
            {
                // The failure handling options are disposed at the end of this block, after all
                // rows are written.
                using (var failureHandlingOptions = accessor.GetFailureHandlingOptions())
                {
                    var document = accessor.GetDocument();
                    // The document can be null, in which case DocumentIsFamily is written as an
                    // empty field.
                    var transactionFields = new[]
                    {
                        Globals.RevitLanguage.ToString(),
                        e.GetType().Name,
                        e.Cancellable.ToString(),
                        e.IsValidObject.ToString(),
                        e.IsCancelled().ToString(),
                        e.GetProcessingResult().ToString(),
                        accessor.GetTransactionName(),
                        accessor.GetSeverity().ToString(),
                        accessor.IsValidObject.ToString(),
                        accessor.IsActive().ToString(),
                        accessor.IsPending().ToString(),
                        accessor.IsTransactionBeingCommitted().ToString(),
                        document?.IsFamilyDocument.ToString(),
                        failureHandlingOptions.GetForcedModalHandling().ToString(),
                        failureHandlingOptions.GetDelayedMiniWarnings().ToString(),
                        failureHandlingOptions.GetClearAfterRollback().ToString()
                    };

                    for (var failureIndex = 0; failureIndex < failures.Count; failureIndex++)
                    {
                        try
                        {
                            var failure = failures[failureIndex];
                            var hasResolutions = failure.HasResolutions();
                            var failureDefinitionId = failure.GetFailureDefinitionId();
                            var mergeWithFailureDefinitionGuids = new List<string>();
                            // Compares this failure with every other failure in the list, so the
                            // cost grows with the square of the count. A comparison that throws is
                            // logged and drops only that candidate.
                            for (var candidateIndex = 0; candidateIndex < failures.Count; candidateIndex++)
                            {
                                if (candidateIndex == failureIndex)
                                {
                                    continue;
                                }

                                try
                                {
                                    // Records the candidate's Guid, or null when it has no
                                    // definition id. The Distinct and ordinal sort below make the
                                    // column independent of list order.
                                    if (failure.ShouldMergeWithMessage(failures[candidateIndex]))
                                    {
                                        mergeWithFailureDefinitionGuids.Add(
                                            failures[candidateIndex].GetFailureDefinitionId()?.Guid.ToString());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Write(ex, LogLevel.Warning);
                                }
                            }

                            var resolutionTypes = new List<string>();
                            if (hasResolutions)
                            {
                                // Tests every enum value in numeric order, with Distinct removing
                                // names that share a value. Each type the failure has is written
                                // together with whether the accessor permits it.
                                foreach (var resolutionType in Enum.GetValues(typeof(FailureResolutionType))
                                    .Cast<FailureResolutionType>()
                                    .Distinct()
                                    .OrderBy(x => (int)x))
                                {
                                    if (failure.HasResolutionOfType(resolutionType))
                                    {
                                        resolutionTypes.Add(
                                            string.Format(
                                                "{0} (permitted={1})",
                                                resolutionType,
                                                accessor.IsFailureResolutionPermitted(failure, resolutionType)));
                                    }
                                }
                            }

                            // This order must match the last twelve columns of FailuresCsvHeader.
                            // Multi-valued columns are joined with " | " and sorted ordinally, so
                            // equal failures produce equal rows and deduplicate.
                            var fields = transactionFields.Concat(new[]
                            {
                                failure.IsValidObject.ToString(),
                                failureDefinitionId?.Guid.ToString(),
                                failure.GetSeverity().ToString(),
                                failure.GetDescriptionText(),
                                hasResolutions.ToString(),
                                failure.GetNumberOfResolutions().ToString(CultureInfo.InvariantCulture),
                                hasResolutions ? failure.GetCurrentResolutionType().ToString() : null,
                                hasResolutions ? failure.GetDefaultResolutionCaption() : null,
                                string.Join(
                                    " | ",
                                    resolutionTypes
                                        .OrderBy(x => x, StringComparer.Ordinal)),
                                string.Join(
                                    " | ",
                                    accessor.GetAttemptedResolutionTypes(failure)
                                        .Select(x => x.ToString())
                                        .Distinct()
                                        .OrderBy(x => x, StringComparer.Ordinal)),
                                string.Join(" | ", mergeWithFailureDefinitionGuids
                                    .Distinct()
                                    .OrderBy(x => x, StringComparer.Ordinal)),
                                failureDefinitionId == null
                                    ? string.Empty
                                    : GetBuiltInFailureName(failureDefinitionId.Guid)
                            }).ToArray();

                            // No identityFieldCount is passed, so only exact duplicate rows are
                            // skipped.
                            WriteCsv(
                                "FailuresProcessing.csv",
                                FailuresCsvHeader,
                                fields,
                                FailuresCsvMutex);
                        }
                        catch (Exception ex)
                        {
                            Logger.Write(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
            }
        }

        /// <summary>
        /// Appends a record to the session's screenshot file. The ref argument lets the first call
        /// store the computed path in screenshotFilePath for later calls.
        /// </summary>
        internal static void WriteScreenshot(
            string eventName,
            string correlationId,
            object details)
        {
            WriteLine(
                ref screenshotFilePath,
                "ScreenshotAttempts",
                eventName,
                correlationId,
                details);
        }

        private static void WriteLine(
            ref string filePath,
            string filePrefix,
            string eventName,
            string correlationId,
            object details)
        {
            // Holding the lock makes path creation and appending one step within the process, so
            // concurrent callers neither compute two files nor interleave their lines.
            lock (SyncRoot)
            {
                WriteLineLocked(
                    ref filePath,
                    filePrefix,
                    eventName,
                    correlationId,
                    details);
            }
        }

        private static void WriteLineLocked(
            ref string filePath,
            string filePrefix,
            string eventName,
            string correlationId,
            object details)
        {
            try
            {
                // The file name is set on first use from the UTC time, the process id and
                // SessionId, then reused for the rest of the session.
                if (filePath == null)
                {
                    Directory.CreateDirectory(Globals.ModuleDirectory_DialogHandler);
                    filePath = Path.Combine(
                        Globals.ModuleDirectory_DialogHandler,
                        string.Format(
                            "{0}_{1:yyyyMMdd_HHmmss}_{2}_{3}.jsonl",
                            filePrefix,
                            DateTime.UtcNow,
                            Process.GetCurrentProcess().Id,
                            SessionId));
                }

                // The anonymous type's property names become the JSON keys. The timestamp uses the
                // round-trip "O" format, and details is serialized in whatever shape the caller
                // passes.
                var record = new
                {
                    timestampUtc = DateTime.UtcNow.ToString("O"),
                    sessionId = SessionId,
                    processId = Process.GetCurrentProcess().Id,
                    revitVersion = Globals.RevitVersionNumber,
                    revitBuild = Globals.RevitVersionBuild,
                    language = Globals.RevitLanguage.ToString(),
                    eventName,
                    correlationId,
                    details
                };

                var line = JsonConvert.SerializeObject(record);
                // Append mode creates the file if needed, and FileShare.Read lets others read it
                // during the write. UTF-8 without a byte order mark keeps every line plain JSON.
                using (var stream = new FileStream(
                    filePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.WriteLine(line);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged. filePath may still be null here if creating the
                // directory or building the path failed.
                Logger.Write(
                    "Dialog diagnostics could not be written. File: '" +
                    filePath + "'; Event: " + eventName +
                    "; CorrelationId: " + correlationId + ".",
                    LogLevel.Warning);
                Logger.Write(ex, LogLevel.Warning);
            }
        }
    }
}
