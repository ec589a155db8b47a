/*
 * Keeps a string-to-string map (FamilyCache) in memory, mirrored by a JSON file, and keyed by a
 * string built from an element's type. InitializeCache fills the map from the file. SaveCache puts
 * one entry into the map and then passes it to MergeIntoCacheFile, which rereads the file, applies
 * the changes, writes it back and adopts the merged result as the new map. Export copies the file
 * to a place picked in a save dialog. Import reads another JSON map, compares each entry with the
 * in-memory map, asks about every conflicting value in a task dialog, and merges all accepted
 * entries in a single file update.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using SOLRONIX.Application.Integration;
using SOLRONIX.Infrastructure.Files;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Context;
using SOLRONIX.Revit.Parameters;
using SOLRONIX.UI.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SOLRONIX.Features.ElementEditor.Services
{
    /// <summary>
    /// Local storage for Element Editor values.
    /// </summary>
    internal static class FamilyCacheHelper
    {
        /// <summary>
        /// Shared by every method and replaced wholesale by InitializeCache and by each successful
        /// merge, so a reference taken earlier can go stale.
        /// </summary>
        public static Dictionary<string, string> FamilyCache { get; set; } = new();
        /// <summary>
        /// Computed once, on first use of the class, from the directory AddinPaths returns for
        /// RevitApplicationContext.VersionNumber plus a "configs" folder.
        /// </summary>
        private static readonly string filePath = Path.Combine(AddinPaths.GetVersionDirectory(RevitApplicationContext.VersionNumber), "configs", "Cache.json");

        /// <summary>
        /// Call before any lookup; until it runs, ContainsCache and LoadCache see only entries
        /// saved in this session. A missing file, a failed read or bad JSON each leave FamilyCache
        /// as it was.
        /// </summary>
        public static void InitializeCache()
        {
            if (!File.Exists(filePath))
            {
                Logger.Write("Local family cache does not exist yet.");
                return;
            }

            if (!FileManager.Instance.TryReadFile(filePath, out var json))
            {
                Logger.Write("Family cache could not be read; entries saved in this session are merged into the existing file.", LogLevel.Warning);
                return;
            }

            // On a parse failure TryParseCache has already logged the error, and the existing map
            // is kept.
            if (TryParseCache(json, out var loadedCache))
            {
                FamilyCache = loadedCache;
                Logger.Write($"Cache loaded with {loadedCache.Count} entries.");
            }
        }

        /// <summary>
        /// Null or whitespace text counts as a valid empty cache and returns true, and the JSON
        /// literal null also yields an empty map. Only a JsonException gives false, and even then
        /// cache is an empty map, never null.
        /// </summary>
        private static bool TryParseCache(string? json, out Dictionary<string, string> cache)
        {
            cache = new Dictionary<string, string>();

            if (string.IsNullOrWhiteSpace(json))
                return true;

            try
            {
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
        /// Performs a read-merge-write update of the cache file.
        /// </summary>
        private static bool MergeIntoCacheFile(IDictionary<string, string> changes)
        {
            // Assigned inside the callback, so it stays null if UpdateFile never runs it; the
            // check further down then leaves FamilyCache untouched.
            Dictionary<string, string>? merged = null;

            // UpdateFile passes the callback the current file text and writes whatever string it
            // returns; its bool result tells whether the write happened. The text goes through
            // TryParseCache, so null or blank text starts from an empty map.
            var written = FileManager.Instance.UpdateFile(filePath, current =>
            {
                // A corrupt file is never replaced silently: it is backed up first, and only then
                // rebuilt.
                if (!TryParseCache(current, out merged))
                {
                    var backupPath = FileManager.Instance.BackupUnreadableFile(filePath);
                    if (backupPath == null)
                    {
                        // Refuse to overwrite what we cannot back up.
                        throw new IOException("The unreadable family cache could not be backed up.");
                    }

                    Logger.Write($"Family cache file was unreadable and was kept as '{Path.GetFileName(backupPath)}'.", LogLevel.Error);
                    // Rebuilding from a copy of FamilyCache keeps this session's entries in the
                    // new file, and the copy leaves the in-memory map unchanged until the write
                    // succeeds.
                    merged = new Dictionary<string, string>(FamilyCache);
                }

                // Changes override the file key by key. For example, file {A:1, B:2} merged with
                // changes {B:3, C:4} gives {A:1, B:3, C:4}. Because the file is reread here,
                // entries written to it elsewhere since loading are kept.
                foreach (var change in changes)
                {
                    merged[change.Key] = change.Value;
                }

                return JsonConvert.SerializeObject(merged, Formatting.Indented);
            });

            // Adopting the merged map also brings in entries that were in the file but not in
            // memory. When the write fails, FamilyCache keeps whatever the caller already put into
            // it.
            if (written && merged != null)
            {
                FamilyCache = merged;
            }

            return written;
        }

        /// <summary>
        /// For an MEPCurve the key is the runtime class name of its type, then "::", then the type
        /// name; a PipeType named "Standard" gives "PipeType::Standard". Any other element uses its
        /// type's family name, so all types of one family share a single entry. A null element, or
        /// one without an ElementType, gives an empty key, which every caller treats as "no entry".
        /// </summary>
        public static string GetCacheKey(Element element)
        {
            if (element is null) return string.Empty;

            var type = element.Document.GetElement(element.GetTypeId()) as ElementType;
            if (type == null) return string.Empty;

            if (element is MEPCurve) return type.GetType().Name + "::" + type.Name;
            else return type.FamilyName;
        }

        /// <summary>
        /// A blank key always gives false, even when the map itself holds a blank key.
        /// </summary>
        public static bool ContainsCache(Element element)
        {
            var key = GetCacheKey(element);
            return !string.IsNullOrWhiteSpace(key) && FamilyCache.ContainsKey(key);
        }

        /// <summary>
        /// The public overloads only resolve the key and hand off to the private overloads of the
        /// same name.
        /// </summary>
        public static void LoadCache(Element element, IElementEditorHost host)
        {
            LoadCache(GetCacheKey(element), host);
        }
        public static string LoadCache(Element element)
        {
            return LoadCache(GetCacheKey(element));
        }
        public static void SaveCache(Dictionary<string, string> dict, Element element)
        {
            SaveCache(dict, GetCacheKey(element));
        }

        /// <summary>
        /// When there is no entry the method does nothing and the editor keeps its current values.
        /// Otherwise ParameterHelper turns the stored text back into a dictionary, which is pushed
        /// into the host model.
        /// </summary>
        private static void LoadCache(string cacheKey, IElementEditorHost host)
        {
            if (string.IsNullOrWhiteSpace(cacheKey) || !FamilyCache.TryGetValue(cacheKey, out var cachedValue))
                return;

            var dict = ParameterHelper.ParseStringToDictionary(cachedValue);
            host.ReadDictionaryToModel(dict);
            Logger.Write("Family cache entry loaded.", LogLevel.Debug);
        }

        /// <summary>
        /// Returns the stored text unchanged. An empty result covers both a missing entry and an
        /// empty stored value, which import can add.
        /// </summary>
        private static string LoadCache(string cacheKey)
        {
            if (string.IsNullOrWhiteSpace(cacheKey) || !FamilyCache.TryGetValue(cacheKey, out var cachedValue))
                return string.Empty;

            return cachedValue;
        }

        /// <summary>
        /// The checks run in this order, so nothing is written for an empty dictionary, empty
        /// combined text or an empty key.
        /// </summary>
        private static void SaveCache(Dictionary<string, string> dict, string cacheKey)
        {
            if (dict is null || dict.Count == 0)
            {
                Logger.Write("Empty dictionary - nothing to save.", LogLevel.Warning);
                return;
            }

            var combinedText = ParameterHelper.CreateStringFromDict(dict);
            if (string.IsNullOrEmpty(combinedText))
            {
                Logger.Write("Combined text from dictionary is empty - nothing saved.", LogLevel.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(cacheKey))
            {
                Logger.Write("Empty cache key - nothing saved.", LogLevel.Warning);
                return;
            }

            // The entry is set in memory before the file write, so it lasts for the session even
            // if the write fails. On success the merged map that replaces FamilyCache contains it
            // as well.
            FamilyCache[cacheKey] = combinedText;
            var persisted = MergeIntoCacheFile(new Dictionary<string, string> { [cacheKey] = combinedText });
            if (persisted)
            {
                Logger.Write($"Family cache entry saved. Values={dict.Count}.");
            }
            else
            {
                Logger.Write("Family cache entry is kept for this session only because the cache file could not be updated.", LogLevel.Error);
            }
        }

        /// <summary>
        /// Returns false without any dialog when SOLRONIXAccess.Enter gives no scope. The scope is held
        /// until the method returns.
        /// </summary>
        public static bool SaveCurrentCacheFileAs()
        {
            using var scope = SOLRONIXAccess.Enter(true);
            if (scope == null) return false;

            // Only the file on disk is copied, so entries held only in memory after a failed write
            // are not exported.
            if (!File.Exists(filePath))
            {
                Logger.Write("Cache export canceled: local cache file is missing.", LogLevel.Warning);
                return false;
            }

            var initialDir = FileDialogPathHistory.GetInitialDirectory(FileDialogPurpose.FamilyCacheExport, null, filePath);

            var dlg = new SaveFileDialog
            {
                Title = LocalizationService.GetString("ExportCacheDialogTitle"),
                FileName = Path.GetFileName(filePath),
                DefaultExt = ".json",
                Filter = LocalizationService.GetString("FileFilter_JsonAndAll"),
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = initialDir
            };

            if (dlg.ShowDialog() != true)
            {
                Logger.Write("Cache file export canceled.");
                return false;
            }

            // The folder is remembered before the copy, so the next dialog opens there even if the
            // copy fails.
            FileDialogPathHistory.Remember(FileDialogPurpose.FamilyCacheExport, dlg.FileName);

            try
            {
                var sourcePath = Path.GetFullPath(filePath);
                var targetPath = Path.GetFullPath(dlg.FileName);

                // Comparing full paths while ignoring case catches the same file reached through
                // relative segments or different casing; in that case a warning is logged instead
                // of copying.
                if (string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Write("Source and target cache file are identical. No file was copied.", LogLevel.Warning);
                    return false;
                }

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

        public static bool ImportCacheFileAndMerge()
        {
            using var scope = SOLRONIXAccess.Enter(true);
            if (scope == null) return false;

            var initialDir = FileDialogPathHistory.GetInitialDirectory(FileDialogPurpose.FamilyCacheImport, null, filePath);

            var dlg = new OpenFileDialog
            {
                Title = LocalizationService.GetString("ImportCacheDialogTitle"),
                DefaultExt = ".json",
                Filter = LocalizationService.GetString("FileFilter_JsonAndAll"),
                CheckFileExists = true,
                Multiselect = false,
                InitialDirectory = initialDir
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
                // Read errors surface as exceptions and are handled by the filter below.
                var text = FileManager.Instance.ReadFile(dlg.FileName);
                if (string.IsNullOrWhiteSpace(text))
                {
                    Logger.Write("Selected cache file is empty.", LogLevel.Warning);
                    return false;
                }

                // JSON that is not an object, such as an array, throws a JsonException, which the
                // catch below handles.
                var importedCache = JsonConvert.DeserializeObject<Dictionary<string, string>>(text);
                if (importedCache is null || importedCache.Count == 0)
                {
                    Logger.Write("Selected cache file does not contain valid cache entries.", LogLevel.Warning);
                    return false;
                }

                // Conflicts are counted first so that each dialog can show its position as
                // "n/total". A conflict is a non-blank key already in FamilyCache whose value
                // differs by ordinal comparison.
                var totalConflictCount = importedCache.Count(item =>
                    !string.IsNullOrWhiteSpace(item.Key) &&
                    FamilyCache.TryGetValue(item.Key, out var existingValue) &&
                    !string.Equals(existingValue, item.Value, StringComparison.Ordinal));

                var addedCount = 0;
                var updatedCount = 0;
                var unchangedCount = 0;
                var skippedCount = 0;
                var conflictIndex = 0;

                // Collect the accepted values first so that the whole import is
                // merged (and saved) in one file update.
                var acceptedChanges = new Dictionary<string, string>();

                // Entries are compared with FamilyCache, not the file, so keys that exist only on
                // disk count as added.
                foreach (var item in importedCache)
                {
                    if (string.IsNullOrWhiteSpace(item.Key))
                    {
                        skippedCount++;
                        Logger.Write("Imported cache entry skipped because the key is empty.", LogLevel.Warning);
                        continue;
                    }

                    // Lookup uses the dictionary's default comparer, which is case-sensitive, so
                    // "Pipe" and "pipe" are separate entries.
                    if (!FamilyCache.TryGetValue(item.Key, out var existingValue))
                    {
                        acceptedChanges[item.Key] = item.Value;
                        addedCount++;
                        continue;
                    }

                    if (string.Equals(existingValue, item.Value, StringComparison.Ordinal))
                    {
                        unchangedCount++;
                        continue;
                    }

                    conflictIndex++;
                    var dialogResult = ShowCacheConflictDialog(item.Key, existingValue, item.Value, conflictIndex, totalConflictCount);

                    // CommandLink1 keeps the current value and counts it as unchanged;
                    // CommandLink2 takes the imported value.
                    if (dialogResult == TaskDialogResult.CommandLink1)
                    {
                        unchangedCount++;
                        continue;
                    }

                    if (dialogResult == TaskDialogResult.CommandLink2)
                    {
                        acceptedChanges[item.Key] = item.Value;
                        updatedCount++;
                        continue;
                    }

                    // Any other result, such as closing the dialog, stops the whole import.
                    // Accepted values have only been collected so far, so nothing is written.
                    Logger.Write("Cache import canceled during conflict resolution.");
                    return false;
                }

                // When nothing was accepted the file is left alone, yet the import still reports
                // success and shows the summary.
                if (acceptedChanges.Count > 0 && !MergeIntoCacheFile(acceptedChanges))
                {
                    // Nothing persisted - report that instead of claiming success below.
                    Logger.Write("Cache import was not saved because the cache file could not be updated.", LogLevel.Error);
                    return false;
                }

                Logger.Write($"Cache import finished. Added: {addedCount}, Updated: {updatedCount}, Unchanged: {unchangedCount}, Skipped: {skippedCount}.");

                // The total is taken after the merge, so it includes entries that came in from the
                // reread file.
                ShowImportResultDialog(addedCount, updatedCount, unchangedCount, skippedCount, totalConflictCount, FamilyCache.Count);

                return true;
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                Logger.Write(ex, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// CommandLink1, the existing value, is the default, so pressing Enter keeps the current
        /// entry.
        /// </summary>
        private static TaskDialogResult ShowCacheConflictDialog(string key, string existingValue, string importedValue, int conflictIndex, int conflictTotal)
        {
            var dlg = new Autodesk.Revit.UI.TaskDialog(LocalizationService.GetString("CacheImportConflictTitle"))
            {
                MainInstruction = $"{LocalizationService.GetString("CacheImportConflictMainInstruction")} {conflictIndex}/{conflictTotal}",
                MainContent = key ?? "",
                AllowCancellation = true
            };

            dlg.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink1,
                LocalizationService.GetString("CacheImportConflictCommandLink1"),
                FormatCommandLinkValue(existingValue));

            dlg.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink2,
                LocalizationService.GetString("CacheImportConflictCommandLink2"),
                FormatCommandLinkValue(importedValue));

            dlg.DefaultButton = TaskDialogResult.CommandLink1;
            dlg.MainIcon = Autodesk.Revit.UI.TaskDialogIcon.TaskDialogIconWarning;

            return dlg.Show();
        }

        /// <summary>
        /// Shows the import counts, each after its localized label, one per line, and the resulting
        /// cache size after a blank line.
        /// </summary>
        private static void ShowImportResultDialog(int addedCount, int updatedCount, int unchangedCount, int skippedCount, int conflictTotal, int totalCacheCount)
        {
            var dlg = new Autodesk.Revit.UI.TaskDialog(LocalizationService.GetString("CacheImportFinishedTitle"))
            {
                MainInstruction = LocalizationService.GetString("CacheImportFinishedMainInstruction"),
                MainContent =
                    $"{LocalizationService.GetString("CacheImportFinishedAdded")} {addedCount}\n" +
                    $"{LocalizationService.GetString("CacheImportFinishedUpdated")} {updatedCount}\n" +
                    $"{LocalizationService.GetString("CacheImportFinishedUnchanged")} {unchangedCount}\n" +
                    $"{LocalizationService.GetString("CacheImportFinishedSkipped")} {skippedCount}\n" +
                    $"{LocalizationService.GetString("CacheImportFinishedResolved")} {conflictTotal}\n\n" +
                    $"{LocalizationService.GetString("CacheImportFinishedTotal")} {totalCacheCount}",
                MainIcon = Autodesk.Revit.UI.TaskDialogIcon.TaskDialogIconInformation,
                CommonButtons = TaskDialogCommonButtons.Ok,
                DefaultButton = TaskDialogResult.Ok
            };

            dlg.Show();
        }

        /// <summary>
        /// Builds a one-line summary from the COMPONENTTYPE, SKEY and ITEM-DESCRIPTION fields,
        /// skipping blank ones. For example, "COMPONENTTYPE,Valve;SKEY,VV;ITEM-DESCRIPTION,Gate"
        /// gives "Valve | VV | Gate". If the value is blank or none of these fields is found, it
        /// falls back to the Cache_EmptyValue text; results longer than 800 characters are cut and
        /// end with " ...".
        /// </summary>
        private static string FormatCommandLinkValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return LocalizationService.GetString("Cache_EmptyValue");

            var parts = new List<string>();

            var type = GetCacheValue(value, "COMPONENTTYPE");
            var sKey = GetCacheValue(value, "SKEY");
            var description = GetCacheValue(value, "ITEM-DESCRIPTION");

            if (!string.IsNullOrWhiteSpace(type)) parts.Add(type);
            if (!string.IsNullOrWhiteSpace(sKey)) parts.Add(sKey);
            if (!string.IsNullOrWhiteSpace(description)) parts.Add(description);

            var result = string.Join(" | ", parts);

            if (string.IsNullOrWhiteSpace(result))
                return LocalizationService.GetString("Cache_EmptyValue");

            const int maxLength = 800;

            if (result.Length <= maxLength)
                return result;

            return result.Substring(0, maxLength) + " ...";
        }

        /// <summary>
        /// Splits the source on ';', then splits each trimmed part at its first comma and compares
        /// the trimmed key ignoring case. The first match wins, and its value is everything after
        /// that comma, so "SKEY, A,B" gives "A,B". Parts without a comma are skipped, and when
        /// nothing matches the result is an empty string.
        /// </summary>
        private static string GetCacheValue(string source, string key)
        {
            var parts = source.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var part in parts)
            {
                var trimmedPart = part.Trim();
                var separatorIndex = trimmedPart.IndexOf(',');

                if (separatorIndex >= 0)
                {
                    var partKey = trimmedPart.Substring(0, separatorIndex).Trim();

                    if (string.Equals(partKey, key, StringComparison.OrdinalIgnoreCase))
                        return trimmedPart.Substring(separatorIndex + 1).Trim();
                }
            }

            return string.Empty;
        }
    }
}
