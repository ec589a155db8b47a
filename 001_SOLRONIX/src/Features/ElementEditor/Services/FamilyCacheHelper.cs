/*
 * Keeps a per-Revit-version dictionary of cached parameter text, keyed by family name or by MEP
 * curve type, in memory and in a JSON file. InitializeCache fills the dictionary at startup.
 * LoadCache serves entries to an editor host or as text, and SaveCache stores one entry. Every
 * write goes through MergeIntoCacheFile, which re-reads the file, applies only the given keys and
 * then takes the merged result as the new in-memory state. Export copies the file through a save
 * dialog. Import compares each entry with the in-memory cache, asks the user about each differing
 * value, and then merges the accepted entries in a single write.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using SOLRONIX.Application.Integration;
using SOLRONIX.UI.Dialogs;
using SOLRONIX.Infrastructure.Files;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Context;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Revit.Parameters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SOLRONIX.Features.ElementEditor.Services
{
    /// <summary>
    /// Static and stateful: FamilyCache is shared by every caller in the process and is replaced
    /// wholesale after loading and after each successful file merge.
    /// </summary>
    internal static class FamilyCacheHelper
    {
        /// <summary>
        /// Der Cache liegt in SOLRONIX-AppData (siehe <see cref="AddinPaths.GetVersionDirectory"/>),
        /// nicht im Installationsordner der Addin-Dateien. So sind manuelle Bearbeitungen, Abgleich und Backup-Pfad
        /// stabil pro Revit-Version: AppData\SOLRONIX\&lt;Revit-Version&gt;\configs\Cache.json
        /// </summary>
        private static readonly string filePath = Path.Combine(AddinPaths.GetVersionDirectory(RevitApplicationContext.VersionNumber), "configs", "Cache.json");

        /// <summary>
        /// Cache für FamilyParameter.
        /// Key: FamilyName bzw. MEPCurve::TypeName
        /// Value: Dictionary&lt;string,string&gt; als Text gespeichert
        /// </summary>
        public static Dictionary<string, string> FamilyCache { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Lädt den Cache-JSON beim Start in eine Dictionary um.
        /// </summary>
        public static void InitializeCache()
        {
            // With no file the in-memory cache stays as it is, normally empty; the first SaveCache
            // creates the file through the merge.
            if (!File.Exists(filePath))
            {
                Logger.Write("Local family cache does not exist yet.");
                return;
            }

            // A read failure leaves FamilyCache untouched rather than clearing it, so values saved
            // later still go through the merge instead of replacing the file blindly.
            if (!FileManager.Instance.TryReadFile(filePath, out string json))
            {
                Logger.Write("Family cache could not be read; entries saved in this session are merged into the existing file.", LogLevel.Warning);
                return;
            }

            // On a parse error TryParseCache has already logged it and FamilyCache keeps its
            // previous contents.
            if (TryParseCache(json, out Dictionary<string, string> cache))
            {
                FamilyCache = cache;
                Logger.Write($"Cache loaded with {cache.Count} entries.");
            }
        }

        /// <summary>
        /// Returns true with an empty dictionary for blank text, true with the parsed entries for
        /// valid JSON, and false only when Json.NET throws. The out value is never null.
        /// </summary>
        private static bool TryParseCache(string json, out Dictionary<string, string> cache)
        {
            cache = new Dictionary<string, string>();
            // Blank file content counts as a valid empty cache, so an empty file is overwritten by
            // a merge instead of being backed up as unreadable.
            if (string.IsNullOrWhiteSpace(json))
            {
                return true;
            }

            try
            {
                // The JSON literal null deserializes to null and is mapped to an empty dictionary
                // so that callers can index into it.
                cache = JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
                return true;
            }
            catch (JsonException ex)
            {
                Logger.WriteException("Parse family cache", ex, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Schreibt ausschließlich die Daten dieser Bearbeitung. Bearbeitungen mehrerer Instanzen werden so nicht übereinander geschrieben;
        /// der aktuelle Stand der Datei wird gelesen und mit den eigenen Werten zusammengeführt.
        /// </summary>
        private static bool MergeIntoCacheFile(IDictionary<string, string> changes)
        {
            // Assigned inside the callback so that the merged state can be adopted after the file
            // write returns.
            Dictionary<string, string> merged = null;
            // UpdateFile hands the callback the file's current text and writes the string it
            // returns; the bool reports whether the update succeeded.
            bool fileUpdated = FileManager.Instance.UpdateFile(filePath, current =>
            {
                // On failure, merged already holds the empty dictionary set at the start of
                // TryParseCache, and it is replaced below.
                if (!TryParseCache(current, out merged))
                {
                    string backupPath = FileManager.Instance.BackupUnreadableFile(filePath);
                    if (backupPath == null)
                    {
                        // Throwing here stops the callback from returning content that would
                        // overwrite an unreadable file which has no backup.
                        throw new IOException("The unreadable family cache could not be backed up.");
                    }

                    Logger.Write($"Family cache file was unreadable and was kept as '{Path.GetFileName(backupPath)}'.", LogLevel.Error);
                    // Ohne gültiges Original wird der Bestand dieser Instanz fortgeschrieben, damit der letzte Stand nicht verlorengeht.
                    merged = new Dictionary<string, string>(FamilyCache);
                }

                // Only the keys passed in are overwritten; every other key read from the file,
                // including entries written by other instances, survives. Example: file {A,B},
                // changes {B',C} gives {A,B',C}.
                foreach (KeyValuePair<string, string> item in changes)
                {
                    merged[item.Key] = item.Value;
                }

                return JsonConvert.SerializeObject(merged, Formatting.Indented);
            });

            // merged stays null if the callback never ran. Adopting the merged dictionary also
            // pulls other instances' entries into this session.
            if (fileUpdated && merged != null)
            {
                FamilyCache = merged;
            }

            return fileUpdated;
        }

        /// <summary>
        /// Erstellt einen normalisierten Cache-Schlüssel
        /// </summary>
        public static string GetCacheKey(Element element)
        {
            // An empty key is the shared "no key" signal; every caller checks for it with
            // IsNullOrWhiteSpace before using the key.
            if (element is null)
            {
                return string.Empty;
            }

            // Elements without a type resolve to no ElementType here, for example an invalid type
            // id whose lookup returns null, and so get no key.
            if (element.Document.GetElement(element.GetTypeId()) is not ElementType sym)
            {
                return string.Empty;
            }

            if (element is MEPCurve)
            {
                // MEP curves are keyed per type, not per family. The runtime class name of the
                // type is the prefix, so a pipe whose type is named "Standard" gives
                // "PipeType::Standard".
                return sym.GetType().Name + "::" + sym.Name;
            }

            // All other elements share one entry per family, so every type of the same family
            // reads and writes the same cached values.
            return sym.FamilyName;
        }

        /// <summary>
        /// Prüft, ob ein Cache-Eintrag für das Element existiert
        /// </summary>
        public static bool ContainsCache(Element element)
        {
            string cacheKey = GetCacheKey(element);
            // The key is computed first, so elements without a usable type always report no entry.
            return !string.IsNullOrWhiteSpace(cacheKey) && FamilyCache.ContainsKey(cacheKey);
        }

        /// <summary>
        /// Lädt den Cache-Eintrag zu einem Element in ein Editor-Host-Fenster.
        /// </summary>
        public static void LoadCache(Element element, IElementEditorHost el) => LoadCache(GetCacheKey(element), el);

        /// <summary>
        /// Gibt den Cache-Text eines Elements zurück.
        /// Bleibt leer, wenn kein Eintrag vorhanden ist.
        /// </summary>
        public static string LoadCache(Element element) => LoadCache(GetCacheKey(element));

        /// <summary>
        /// Speichert einen Dictionary als Text im Cache
        /// </summary>
        public static void SaveCache(Dictionary<string, string> dict, Element element) => SaveCache(dict, GetCacheKey(element));

        /// <summary>
        /// Lädt anhand eines normalisierten Cache-Schlüssels die Parameter in ein Editor-Host-Fenster.
        /// </summary>
        private static void LoadCache(string cacheKey, IElementEditorHost el)
        {
            // A missing key or a missing entry leaves the host's model unchanged; nothing is
            // cleared.
            if (string.IsNullOrWhiteSpace(cacheKey) || !FamilyCache.TryGetValue(cacheKey, out string json))
            {
                return;
            }

            // The stored text is converted back into a dictionary before it is handed to the host,
            // which mirrors the CreateStringFromDict call in SaveCache.
            Dictionary<string, string> dict = ParameterHelper.ParseStringToDictionary(json);
            el.ReadDictionaryToModel(dict);
            Logger.Write("Family cache entry loaded.", LogLevel.Debug);
        }

        /// <summary>
        /// Gibt anhand eines normalisierten Cache-Schlüssels den gecachten Text zurück.
        /// </summary>
        private static string LoadCache(string cacheKey)
        {
            // Empty string stands for "no entry", so callers cannot tell a missing entry apart
            // from an invalid element.
            return string.IsNullOrWhiteSpace(cacheKey) || !FamilyCache.TryGetValue(cacheKey, out string json) ? string.Empty : json;
        }

        /// <summary>
        /// Speichert anhand eines normalisierten Cache-Schlüssels den aktuellen Stand.
        /// </summary>
        private static void SaveCache(Dictionary<string, string> dict, string cacheKey)
        {
            // The checks run in order: empty input, empty serialized text, empty key. Any of them
            // returns before either the memory cache or the file is touched.
            if (dict == null || dict.Count == 0)
            {
                Logger.Write("Empty dictionary - nothing to save.", LogLevel.Warning);
                return;
            }

            string newJson = ParameterHelper.CreateStringFromDict(dict);
            if (string.IsNullOrEmpty(newJson))
            {
                Logger.Write("Combined text from dictionary is empty - nothing saved.", LogLevel.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(cacheKey))
            {
                Logger.Write("Empty cache key - nothing saved.", LogLevel.Warning);
                return;
            }

            // Memory is updated before the file write, so the value stays available for this
            // session even if the merge below fails.
            FamilyCache[cacheKey] = newJson;

            // Fremde Einträge der Datei werden übernommen und nur der geänderte Schlüssel ersetzt.
            if (MergeIntoCacheFile(new Dictionary<string, string> { [cacheKey] = newJson }))
            {
                // On success MergeIntoCacheFile has also replaced FamilyCache with the merged file
                // content, so the dictionary may now hold entries from other instances.
                Logger.Write($"Family cache entry saved. Values={dict.Count}.", LogLevel.Info);
            }
            else
            {
                Logger.Write("Family cache entry is kept for this session only because the cache file could not be updated.", LogLevel.Error);
            }
        }

        /// <summary>
        /// Exportiert die aktuelle Cache-Datei über einen Speichern-unter-Dialog.
        /// Gibt true zurück, wenn die Datei erfolgreich exportiert wurde.
        /// </summary>
        public static bool SaveCurrentCacheFileAs()
        {
            using IDisposable traceContext = SOLRONIXAccess.Enter(true);
            // A null context ends the export before any dialog is shown; the using statement
            // disposes a non-null context on every return path.
            if (traceContext == null)
            {
                return false;
            }

            // Export copies the file itself, not the in-memory dictionary, so entries kept only
            // for this session are not included.
            if (!File.Exists(filePath))
            {
                Logger.Write("Cache export canceled: local cache file is missing.", LogLevel.Warning);
                return false;
            }

            // The dialog starts in the last export folder and falls back to the folder of the
            // cache file.
            string initialDirectory = FileDialogPathHistory.GetInitialDirectory(
                FileDialogPurpose.FamilyCacheExport,
                fallbackExampleFilePath: filePath);

            SaveFileDialog dlg = new SaveFileDialog
            {
                Title = LocalizationService.GetString("ExportCacheDialogTitle"),
                FileName = Path.GetFileName(filePath),
                DefaultExt = ".json",
                Filter = LocalizationService.GetString("FileFilter_JsonAndAll"),
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = initialDirectory
            };

            if (dlg.ShowDialog() != true)
            {
                Logger.Write("Cache file export canceled.");
                return false;
            }

            // The chosen path is remembered before the copy, so a failed copy still updates the
            // starting folder for next time.
            FileDialogPathHistory.Remember(FileDialogPurpose.FamilyCacheExport, dlg.FileName);

            try
            {
                string sourcePath = Path.GetFullPath(filePath);
                string targetPath = Path.GetFullPath(dlg.FileName);

                // Paths are compared case-insensitively after normalization, so choosing the live
                // cache file itself is refused instead of copying the file onto itself.
                if (string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Write("Source and target cache file are identical. No file was copied.", LogLevel.Warning);
                    return false;
                }

                // Overwrite is allowed because the dialog already asked for confirmation through
                // OverwritePrompt.
                File.Copy(sourcePath, targetPath, true);

                Logger.Write("Cache export completed.");
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                Logger.Write(ex, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Liest eine teilbare Cache-JSON-Datei ein und merged sie in den Cache.
        /// Vorhandene Einträge können
        /// einzeln überschrieben oder übersprungen werden.
        /// </summary>
        public static bool ImportCacheFileAndMerge()
        {
            using IDisposable traceContext = SOLRONIXAccess.Enter(true);
            // Same guard as in export: a null context returns false before any dialog or file
            // access.
            if (traceContext == null)
            {
                return false;
            }

            string initialDirectory = FileDialogPathHistory.GetInitialDirectory(
                FileDialogPurpose.FamilyCacheImport,
                fallbackExampleFilePath: filePath);

            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = LocalizationService.GetString("ImportCacheDialogTitle"),
                DefaultExt = ".json",
                Filter = LocalizationService.GetString("FileFilter_JsonAndAll"),
                CheckFileExists = true,
                Multiselect = false,
                InitialDirectory = initialDirectory
            };

            if (dlg.ShowDialog() != true)
            {
                Logger.Write("Cache import canceled.");
                return false;
            }

            FileDialogPathHistory.Remember(FileDialogPurpose.FamilyCacheImport, dlg.FileName);

            Logger.Write("Cache import started.");

            try
            {
                // The selected file is read as a whole; read failures surface as the exceptions
                // filtered below.
                string importJson = FileManager.Instance.ReadFile(dlg.FileName);

                if (string.IsNullOrWhiteSpace(importJson))
                {
                    Logger.Write("Selected cache file is empty.", LogLevel.Warning);
                    return false;
                }

                Dictionary<string, string> importedCache =
                    JsonConvert.DeserializeObject<Dictionary<string, string>>(importJson);

                // Null comes from a file containing the JSON literal null. A file with an empty
                // object is also rejected, and neither case writes anything.
                if (importedCache == null || importedCache.Count == 0)
                {
                    Logger.Write("Selected cache file does not contain valid cache entries.", LogLevel.Warning);
                    return false;
                }

                // Conflicts are counted before the loop so that each dialog can show its position.
                // Example: 5 entries, 2 new, 1 identical, 2 different gives conflictTotal 2 and
                // dialogs showing 1/2 and 2/2.
                int conflictTotal = importedCache.Count(item => !string.IsNullOrWhiteSpace(item.Key)
                    && FamilyCache.TryGetValue(item.Key, out string existing) && !string.Equals(existing, item.Value, StringComparison.Ordinal));
                int addedCount = 0;
                int updatedCount = 0;
                int unchangedCount = 0;
                int skippedCount = 0;
                int conflictIndex = 0;
                // Nothing is written during the loop. Accepted values are collected here so that a
                // cancel part way through leaves both the file and the memory cache untouched.
                Dictionary<string, string> acceptedChanges = new Dictionary<string, string>();

                foreach (KeyValuePair<string, string> item in importedCache)
                {
                    string key = item.Key;
                    string importedValue = item.Value;

                    if (string.IsNullOrWhiteSpace(key))
                    {
                        skippedCount++;
                        Logger.Write("Imported cache entry skipped because the key is empty.", LogLevel.Warning);
                        continue;
                    }

                    // Comparison is against the in-memory cache, not the file, so entries that
                    // another instance added after loading count as new.
                    if (!FamilyCache.TryGetValue(key, out string currentValue))
                    {
                        // New keys are accepted without asking. Later duplicates cannot occur
                        // because the imported keys come from one dictionary.
                        acceptedChanges[key] = importedValue;
                        addedCount++;
                        continue;
                    }

                    // Values are compared ordinally, so any difference in case or whitespace
                    // counts as a conflict.
                    if (string.Equals(currentValue, importedValue, StringComparison.Ordinal))
                    {
                        unchangedCount++;
                        continue;
                    }

                    conflictIndex++;
                    TaskDialogResult conflictResult = ShowCacheConflictDialog(key, currentValue, importedValue, conflictIndex, conflictTotal);

                    if (conflictResult == TaskDialogResult.CommandLink1)
                    {
                        // Vorhandenen Wert behalten, ohne Schreibzugriff.
                        unchangedCount++;
                    }
                    else if (conflictResult == TaskDialogResult.CommandLink2)
                    {
                        // Importierten Wert vormerken; geschrieben wird nach der Konfliktauflösung.
                        acceptedChanges[key] = importedValue;
                        // Counted as updated even though the write happens later; if the merge
                        // fails the method returns false before the counts are shown.
                        updatedCount++;
                    }
                    else
                    {
                        // Any result other than the two command links, including closing the
                        // dialog, aborts the whole import and discards the choices made so far.
                        Logger.Write("Cache import canceled during conflict resolution.", LogLevel.Info);
                        return false;
                    }
                }

                // When there are no changes, for example all entries are identical or kept, no
                // write happens and the import still succeeds.
                if (acceptedChanges.Count > 0 && !MergeIntoCacheFile(acceptedChanges))
                {
                    Logger.Write("Cache import was not saved because the cache file could not be updated.", LogLevel.Error);
                    return false;
                }

                Logger.Write($"Cache import finished. Added: {addedCount}, Updated: {updatedCount}, Unchanged: {unchangedCount}, Skipped: {skippedCount}.");

                // The total is read after the merge, so it includes entries picked up from the
                // file, not only imported ones.
                ShowImportResultDialog(addedCount, updatedCount, unchangedCount, skippedCount, conflictTotal, FamilyCache.Count);

                return true;
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                Logger.Write(ex, LogLevel.Error);
                return false;
            }
        }

        private static TaskDialogResult ShowCacheConflictDialog(string key, string existingValue, string importedValue, int conflictIndex, int conflictTotal)
        {
            // The key is shown as the body text and the position as "n/m" after the main
            // instruction.
            TaskDialog dialog = new TaskDialog(LocalizationService.GetString("CacheImportConflictTitle"))
            {
                MainInstruction = $"{LocalizationService.GetString("CacheImportConflictMainInstruction")} {conflictIndex}/{conflictTotal}",
                MainContent = key ?? "",
                AllowCancellation = true
            };

            // Link 1 carries the existing value and link 2 the imported one; the import loop
            // relies on these ids to decide what to keep.
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                LocalizationService.GetString("CacheImportConflictCommandLink1"),
                FormatCommandLinkValue(existingValue));

            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                LocalizationService.GetString("CacheImportConflictCommandLink2"),
                FormatCommandLinkValue(importedValue));

            // Pressing Enter keeps the existing value, so accepting the default never overwrites
            // anything.
            dialog.DefaultButton = TaskDialogResult.CommandLink1;
            dialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;

            // With AllowCancellation set, closing the dialog returns a result that matches neither
            // command link, which the caller treats as cancel.
            return dialog.Show();
        }

        private static void ShowImportResultDialog(int addedCount, int updatedCount, int unchangedCount, int skippedCount, int conflictTotal, int totalCacheCount)
        {
            // The conflict count is shown under the resolved label whatever each conflict's
            // outcome was; kept values are already counted as unchanged.
            TaskDialog resultDialog = new TaskDialog(LocalizationService.GetString("CacheImportFinishedTitle"))
            {
                MainInstruction = LocalizationService.GetString("CacheImportFinishedMainInstruction"),
                MainContent =
                    $"{LocalizationService.GetString("CacheImportFinishedAdded")} {addedCount}\n" +
                    $"{LocalizationService.GetString("CacheImportFinishedUpdated")} {updatedCount}\n" +
                    $"{LocalizationService.GetString("CacheImportFinishedUnchanged")} {unchangedCount}\n" +
                    $"{LocalizationService.GetString("CacheImportFinishedSkipped")} {skippedCount}\n" +
                    $"{LocalizationService.GetString("CacheImportFinishedResolved")} {conflictTotal}\n\n" +
                    $"{LocalizationService.GetString("CacheImportFinishedTotal")} {totalCacheCount}",
                MainIcon = TaskDialogIcon.TaskDialogIconInformation,
                CommonButtons = TaskDialogCommonButtons.Ok,
                DefaultButton = TaskDialogResult.Ok
            };

            resultDialog.Show();
        }

        /// <summary>
        /// Builds a short preview from up to three fields of the cached text. For example
        /// "COMPONENTTYPE,X;SKEY,Y" gives "X | Y".
        /// </summary>
        private static string FormatCommandLinkValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return LocalizationService.GetString("Cache_EmptyValue");
            }

            var lines = new List<string>();

            string type = GetCacheValue(value, "COMPONENTTYPE");
            string skey = GetCacheValue(value, "SKEY");
            string description = GetCacheValue(value, "ITEM-DESCRIPTION");

            if (!string.IsNullOrWhiteSpace(type))
            {
                lines.Add(type);
            }

            if (!string.IsNullOrWhiteSpace(skey))
            {
                lines.Add(skey);
            }

            if (!string.IsNullOrWhiteSpace(description))
            {
                lines.Add(description);
            }

            // Missing fields are left out rather than shown as blanks, so the separators only join
            // fields that are present.
            string preview = string.Join(" | ", lines);

            // The preview is capped at 800 characters plus " ..." to keep the command link text
            // bounded; a preview with no fields falls back to the empty-value text.
            return string.IsNullOrWhiteSpace(preview)
                ? LocalizationService.GetString("Cache_EmptyValue")
                : preview.Length <= 800 ? preview : preview.Substring(0, 800) + " ...";
        }

        private static string GetCacheValue(string source, string key)
        {
            // The text is read as semicolon-separated "key,value" pairs; empty segments are
            // dropped.
            string[] entries = source.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string entry in entries)
            {
                string trimmed = entry.Trim();

                // Only the first comma separates key and value, so values may contain commas.
                // Example: " SKEY , a,b " yields "a,b".
                int commaIndex = trimmed.IndexOf(',');

                // Segments without a comma carry no key and are ignored.
                if (commaIndex < 0)
                {
                    continue;
                }

                string currentKey = trimmed.Substring(0, commaIndex).Trim();

                // Keys match case-insensitively and the first match wins, so a repeated key later
                // in the text is never read.
                if (string.Equals(currentKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed.Substring(commaIndex + 1).Trim();
                }
            }

            // Empty means "not found", which FormatCommandLinkValue treats the same as an empty
            // value.
            return string.Empty;
        }
    }
}
