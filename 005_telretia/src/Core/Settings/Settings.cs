/*
 * Setting<T> instances declared as static fields register themselves in a shared list, and
 * Settings loads, merges and writes that list plus a dialog-path map to one INI file. Initialize
 * parses the file, applies its values, snapshots them as the saved baseline and writes the file
 * back. After that, every real Value change or new last-used path calls TrySave. TrySave runs a
 * three-way merge inside an atomic file update: locally changed entries overwrite the disk copy
 * unless another writer changed the same entry differently, which aborts the whole save as a
 * conflict. One reentrant lock, StateLock, guards all of this state, including each setting's
 * value.
 */
using telretia.Core.Helper;
using telretia.Core.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace telretia.Core.Settings
{
    public static partial class Settings
    {
        /// <summary>
        /// Guards every static field here and each Setting&lt;T&gt; value. C# lock is reentrant, so
        /// a Value setter that ends in Save under the same lock does not deadlock.
        /// </summary>
        private static readonly object StateLock = new object();
        /// <summary>
        /// Set to true at the start of Initialize and cleared only after the file was read and
        /// applied. A failed load therefore leaves it true, and TrySave, ResetAll and the
        /// persisted-value methods then refuse to touch the file.
        /// </summary>
        public static bool HasLoadFailure { get; private set; }
        /// <summary>
        /// True after the merge rejected a save. Cleared by the next successful save or by a save
        /// that has nothing to write.
        /// </summary>
        public static bool HasSaveConflict { get; private set; }
        /// <summary>
        /// Empty until Initialize runs. TrySave compares it with _loadedPath, so values loaded from
        /// one file are never merged into another.
        /// </summary>
        public static string IniFilePath { get; private set; } = string.Empty;

        /// <summary>
        /// Filled by Setting&lt;T&gt; constructors through Register. It is declared above the
        /// Setting fields in this file, so it exists when their static initializers run.
        /// </summary>
        private static readonly List<ISetting> _allSettings = new List<ISetting>();
        /// <summary>
        /// Baseline for the three-way merge: each setting's value as last loaded or saved. It is
        /// null until the first load, which makes any TrySave before Initialize fail.
        /// </summary>
        private static Dictionary<ISetting, string> _savedValues;
        /// <summary>
        /// Maps a dialog key to a folder. Keys are case-insensitive, so 'Export' and 'export' share
        /// one entry.
        /// </summary>
        private static readonly Dictionary<string, string> _lastUsedPaths =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Baseline copy of _lastUsedPaths, taken together with _savedValues, so added, changed and
        /// removed paths can be told apart.
        /// </summary>
        private static Dictionary<string, string> _savedPaths;
        private static string _loadedPath;
        /// <summary>
        /// Whether the file existed at load. If it did and has since vanished, TrySave treats that
        /// as a conflict instead of recreating the file.
        /// </summary>
        private static bool _loadedFileExists;
        /// <summary>
        /// Set by ResetAll so the next save treats every setting and path as changed and also
        /// clears paths found only on disk. It stays set until a save succeeds.
        /// </summary>
        private static bool _resetRequested;
        /// <summary>
        /// Forces one write even without user changes, so the file is rewritten in normalized form
        /// after loading. It stays set if that first write fails.
        /// </summary>
        private static bool _needsInitializationSave;
        private static bool _isInitialized;
        /// <summary>
        /// True while file values are applied. It suppresses automatic saves triggered by path or
        /// value changes.
        /// </summary>
        private static bool _isLoading;
        /// <summary>
        /// Set only by ApplyChangesWithoutAutoSave, so several changes can be made without a save
        /// after each one.
        /// </summary>
        private static bool _suspendSaving;


        #region General
        /// <summary>
        /// Builds a new list on each call with the settings users may edit. Settings not listed are
        /// still loaded, merged and saved. The list mixes public and internal fields.
        /// </summary>
        public static List<ISetting> GetEditableSettings() =>
                        new List<ISetting>
                        {

                            ModuleStartPageActive,
                            StartPageWatchFolder,
                            ProjectCode,
                            RetryCount,
                            OffsetMm,
                            ExportFolder,
                            ModuleTabColorActive,
                            ModuleTabWidthActive,
                            ModuleAssemblyEditActive,
                            ModuleDwgMaterialCleanupActive,
                            ModuleSuggestionBoxActive,
                            ModuleDocumentEditHistoryActive,
                            PipeFittingWheelRotationEnabled,
                            PipeFittingWheelRotationAngle
                        };


        #endregion



        #region Paths
        /// <summary>
        /// INI section holding the last-used folders. TrySave replaces this section wholesale with
        /// the merged map.
        /// </summary>
        private const string LastUsedPathsGroupName = "LastUsedPaths";

        /// <summary>
        /// Returns an empty string when nothing is stored, and also when the key is blank or holds
        /// a character NormalizeLastUsedPathKey rejects, because that exception is logged and
        /// swallowed here.
        /// </summary>
        public static string GetLastUsedPath(string key)
        {
            lock (StateLock)
            {
                try
                {
                    var normalizedKey = NormalizeLastUsedPathKey(key);

                    if (_lastUsedPaths.TryGetValue(normalizedKey, out var path))
                    {
                        Logger.Write(
                            "Last used path found: " + normalizedKey + " = " + path,
                            LogLevel.Debug);

                        return path;
                    }

                    Logger.Write(
                        "No last used path found for key: " + normalizedKey,
                        LogLevel.Debug);

                    return string.Empty;
                }
                catch (Exception ex)
                {
                    Logger.Write(ex);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Saves at once unless loading or auto-save is suspended. Invalid keys are logged and
        /// ignored. Save discards TrySave's result, so a failed or conflicting save shows only in
        /// the log and in HasSaveConflict.
        /// </summary>
        public static void SetLastUsedPath(string key, string path)
        {
            lock (StateLock)
            {
                try
                {
                    var normalizedKey = NormalizeLastUsedPathKey(key);

                    // An empty or whitespace path is ignored rather than removing the entry, so
                    // entries disappear only through ResetAll or a merge.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        Logger.Write(
                            "Last used path was not saved because the path is empty. Key: " + normalizedKey,
                            LogLevel.Warning);

                        return;
                    }

                    var normalizedPath = path.Trim();

                    // The comparison ignores case, so replacing 'c:\data' with 'C:\Data' counts as
                    // no change: nothing is saved and the old spelling stays.
                    if (_lastUsedPaths.TryGetValue(normalizedKey, out var currentPath) &&
                        string.Equals(currentPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    _lastUsedPaths[normalizedKey] = normalizedPath;

                    Logger.Write(
                        "Last used path changed: " + normalizedKey + " = " + normalizedPath,
                        LogLevel.Debug);

                    if (!_isLoading && !_suspendSaving)
                    {
                        Save();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(ex);
                }
            }
        }

        /// <summary>
        /// Trims the key and rejects characters that would break an INI line. '=' would split key
        /// from value, brackets would read as a section header, and line breaks would end the line.
        /// Throws ArgumentException; each caller decides whether that is fatal.
        /// </summary>
        private static string NormalizeLastUsedPathKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("Path key must not be empty.", nameof(key));
            }

            var normalizedKey = key.Trim();

            if (normalizedKey.IndexOfAny(new[] { '=', '[', ']', '\r', '\n' }) >= 0)
            {
                throw new ArgumentException("Path key contains invalid characters: " + normalizedKey, nameof(key));
            }

            return normalizedKey;
        }

        #endregion

        /// <summary>
        /// Re-reads the file and replaces every in-memory value and path with what it holds, so
        /// unsaved changes are lost. If loading fails, memory stays as it was.
        /// </summary>
        internal static void Reload()
        {
            lock (StateLock)
            {
                _isInitialized = false;
                Initialize();
            }
        }

        #region File Handling

        /// <summary>
        /// Runs once unless Reload clears _isInitialized. Flags are set before reading, so
        /// automatic saves stay off and an exception midway counts as a load failure. The baseline
        /// is taken right after applying values, so the first TrySave sees no user changes, only
        /// the forced initialization write.
        /// </summary>
        public static void Initialize()
        {
            lock (StateLock)
            {
                if (_isInitialized)
                {
                    return;
                }

                try
                {
                    IniFilePath = Path.Combine(Globals.AddinSettingsDirectory, "Settings.ini");
                    Logger.Write("Settings initialization started. Ini path: " + IniFilePath, LogLevel.Info);

                    _isLoading = true;
                    HasLoadFailure = true;
                    HasSaveConflict = false;
                    _resetRequested = false;

                    // Ensures the folder exists, so an absent file can mean "use defaults".
                    Directory.CreateDirectory(Globals.AddinSettingsDirectory);

                    Dictionary<string, Dictionary<string, string>> iniData;
                    var fileExists = true;
                    try
                    {
                        iniData = ReadIniFile(IniFilePath);
                    }
                    catch (FileNotFoundException)
                    {
                        fileExists = false;
                        iniData = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                        Logger.Write(
                            "Ini file does not exist. Default values will be used.",
                            LogLevel.Info);
                    }

                    // ApplyLoadedValues reads and validates everything before assigning anything,
                    // so an invalid value leaves memory untouched.
                    ApplyLoadedValues(iniData);
                    RememberSavedValues(fileExists);
                    _needsInitializationSave = true;
                    _isLoading = false;
                    HasLoadFailure = false;

                    // _isInitialized is set even if this write fails. The values stay in memory,
                    // and later saves retry the write because _needsInitializationSave is still
                    // true.
                    var initializationSaved = TrySave(initializeFile: true);
                    _isInitialized = true;

                    Logger.Write(
                        initializationSaved
                            ? "Settings initialization finished successfully."
                            : "Settings loaded in memory, but could not be saved. Changes will not persist until saving succeeds.",
                        initializationSaved ? LogLevel.Info : LogLevel.Warning);
                }
                catch (Exception ex)
                {
                    // HasLoadFailure stays true, which blocks every save, so a file that could not
                    // be parsed is left as it is.
                    _isLoading = false;
                    HasLoadFailure = true;
                    Logger.Write(
                        "Settings could not be loaded. File: '" + IniFilePath + "'. Existing values remain in memory; saving is blocked until loading succeeds.",
                        LogLevel.Error);
                    Logger.Write(ex);
                }
            }
        }

        /// <summary>
        /// Discards the result. Automatic saves go through here, so their outcome is visible only
        /// through the log and HasSaveConflict.
        /// </summary>
        public static void Save() => TrySave();

        public static bool TrySave()
        {
            return TrySave(initializeFile: false);
        }

        /// <summary>
        /// Three-way merge: base is _savedValues/_savedPaths, local is memory, and theirs is the
        /// file text read inside the update. Local changes overwrite the file's copy. Entries not
        /// changed locally take the file's value, which is copied back into memory, so other
        /// instances' edits arrive with each save. Returns false on load failure, conflict, or any
        /// I/O or format error; memory and baselines are then unchanged.
        /// </summary>
        private static bool TrySave(bool initializeFile)
        {
            lock (StateLock)
            {
                if (HasLoadFailure)
                {
                    return false;
                }

                try
                {
                    // Blocks saving before Initialize, or after IniFilePath changed without a
                    // reload. The exception lands in the generic catch, which returns false.
                    if (_savedValues == null || !string.Equals(_loadedPath, IniFilePath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Settings must be loaded from the target file before saving.");
                    }

                    // Trims and round-trips each value through its string form. A string set to '
                    // abc ' is therefore compared and written as 'abc', which is what ParseIni
                    // would read back.
                    var local = _allSettings.ToDictionary(
                        setting => setting,
                        setting => setting.NormalizeValueFromString(setting.GetValueAsString().Trim()));
                    // Detects changes without touching the file: a pending reset, any changed
                    // value, or any path added, removed or changed since the baseline.
                    var hasUserChanges = _resetRequested ||
                        local.Any(item => item.Value != _savedValues[item.Key]) ||
                        _lastUsedPaths.Count != _savedPaths.Count ||
                        _lastUsedPaths.Any(item =>
                            !_savedPaths.TryGetValue(item.Key, out var savedPath) || item.Value != savedPath);

                    // Nothing to write, so success is reported without reading the file. Other
                    // instances' edits are therefore picked up only when something changes
                    // locally.
                    if (!initializeFile && !_needsInitializationSave && !hasUserChanges)
                    {
                        HasSaveConflict = false;
                        return true;
                    }

                    Dictionary<ISetting, string> merged = null;
                    Dictionary<string, string> mergedPaths = null;

                    // The callback receives the current file text, or null when there is none, and
                    // returns the text to write. The merge runs inside it, so it works on the same
                    // text that gets replaced.
                    TextFileHelper.UpdateFileAtomically(IniFilePath, current =>
                    {
                        // A missing file is acceptable only if it was missing at load too.
                        // Otherwise it counts as a conflict rather than being recreated from
                        // memory.
                        if (current == null && _loadedFileExists)
                        {
                            throw new SaveConflictException("The previously loaded settings file was removed.");
                        }

                        var iniData = current == null ? NewIniData() : ParseIni(current);

                        // merged starts as the file's values, with defaults for missing keys.
                        // Settings not changed locally keep these values.
                        merged = ReadValues(iniData);
                        mergedPaths = ReadPaths(iniData);

                        var conflicts = new List<string>();

                        // A setting conflicts when it changed locally and the file also changed it
                        // to something else. Example with base RetryCount=3 and local 5: file 3
                        // writes 5, file 5 writes 5 without conflict, file 4 is a conflict.
                        foreach (var item in local)
                        {
                            // During a reset every setting counts as changed, so the default is
                            // written even where memory already matched the base.
                            var hasChange = _resetRequested || item.Value != _savedValues[item.Key];

                            if (hasChange)
                            {
                                var currentDiskValue = merged[item.Key];

                                if (currentDiskValue != _savedValues[item.Key] && currentDiskValue != item.Value)
                                {
                                    conflicts.Add("[" + item.Key.GroupName + "] " + item.Key.Key);
                                }

                                merged[item.Key] = item.Value;
                            }
                        }

                        // Takes keys from the baseline and from memory, so locally removed keys
                        // are visited too. A reset also adds keys found only on disk, so they get
                        // deleted.
                        var pathKeys = _savedPaths.Keys
                            .Union(_lastUsedPaths.Keys, StringComparer.OrdinalIgnoreCase);

                        if (_resetRequested)
                        {
                            pathKeys = pathKeys.Union(mergedPaths.Keys, StringComparer.OrdinalIgnoreCase);
                        }

                        foreach (var key in pathKeys.ToList())
                        {
                            _savedPaths.TryGetValue(key, out var savedPath);
                            _lastUsedPaths.TryGetValue(key, out var localPath);

                            // A null stands for a key absent on that side. localPath null with
                            // savedPath set means the path was removed locally.
                            var hasChange = _resetRequested || savedPath != localPath;

                            if (hasChange)
                            {
                                mergedPaths.TryGetValue(key, out var currentDiskPath);

                                // Same three-way rule as for values, with null for "missing". If
                                // another instance removed a key this instance changed,
                                // currentDiskPath is null and differs from both sides, so it
                                // conflicts. A key found only on disk during a reset is deleted
                                // without conflict.
                                if (currentDiskPath != savedPath && currentDiskPath != localPath &&
                                    !(_resetRequested && savedPath == null && localPath == null))
                                {
                                    conflicts.Add("[LastUsedPaths] " + key);
                                }

                                if (localPath == null)
                                {
                                    mergedPaths.Remove(key);
                                }
                                else
                                {
                                    mergedPaths[key] = localPath;
                                }
                            }
                        }

                        // Any conflict aborts the whole save and nothing is written. The message
                        // lists every affected entry.
                        if (conflicts.Count > 0)
                        {
                            throw new SaveConflictException(
                                "Concurrent changes affect: " + string.Join(", ", conflicts));
                        }

                        // Writes merged values into the parsed file and keeps sections and keys
                        // that no registered setting uses.
                        foreach (var item in merged)
                        {
                            if (!iniData.TryGetValue(item.Key.GroupName, out var section))
                            {
                                iniData[item.Key.GroupName] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            }

                            section[item.Key.Key] = item.Value;
                        }

                        // The paths section is replaced outright because mergedPaths already holds
                        // the complete merged set.
                        iniData[LastUsedPathsGroupName] = mergedPaths;

                        // Every save drops the EnableLogging key from the General section,
                        // whatever its value.
                        if (iniData.TryGetValue("General", out var general))
                        {
                            general.Remove("EnableLogging");
                        }

                        var content = BuildIniContent(iniData);

                        // Returns null instead of text identical to the current file.
                        return string.Equals(content, current, StringComparison.Ordinal) ? null : content;
                    });

                    // SetValueFromString raises no change notification, so copying other
                    // instances' values into memory does not trigger another save.
                    foreach(var item in merged)
                    {
                        item.Key.SetValueFromString(item.Value);
                    }

                    _lastUsedPaths.Clear();

                    foreach (var item in mergedPaths)
                    {
                        _lastUsedPaths[item.Key] = item.Value;
                    }

                    // The merged state becomes the new baseline, so the next save compares against
                    // what is now on disk.
                    RememberSavedValues(fileExists: true);

                    HasSaveConflict = false;
                    _resetRequested = false;
                    _needsInitializationSave = false;
                    Logger.Write("Settings saved successfully.", LogLevel.Debug);
                    return true;
                }
                catch (SaveConflictException ex)
                {
                    // On conflict the memory and baselines are kept, so the same entries conflict
                    // again on every later save until Reload reads the file afresh.
                    ReportSaveConflict(ex.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    Logger.Write("Settings save failed. File: '" + IniFilePath + "'. Changes remain in memory only.", LogLevel.Error);
                    Logger.Write(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets HasSaveConflict. It stays set until a later TrySave succeeds or finds nothing to
        /// write.
        /// </summary>
        internal static void ReportSaveConflict(string context)
        {
            lock (StateLock)
            {
                HasSaveConflict = true;
                Logger.Write(
                    "Settings save rejected to preserve concurrent changes. File: '" + IniFilePath + "'. " +
                    context + " Reopen settings to reload before editing again.", LogLevel.Warning);
            }
        }

        /// <summary>
        /// Reads one string setting straight from the file, ignoring memory, and substitutes the
        /// default when the key is missing. Throws IOException before a successful Initialize. A
        /// missing or invalid file makes ReadIniFile or ParseIni throw.
        /// </summary>
        internal static string ReadPersistedValue(Setting<string> setting)
        {
            lock (StateLock)
            {
                if (HasLoadFailure || !_isInitialized)
                {
                    throw new IOException("Settings are not available.");
                }

                var iniData = ReadIniFile(IniFilePath);
                return ReadValues(iniData)[setting];
            }
        }

        /// <summary>
        /// Read-modify-write of one string setting against the file that skips the full merge.
        /// update receives the normalized disk value, and its result is normalized and written.
        /// Memory and the baseline are then set to that result, which replaces any unsaved
        /// in-memory value of this setting.
        /// </summary>
        internal static void UpdatePersistedValue(Setting<string> setting, Func<string, string> update)
        {
            lock (StateLock)
            {
                // Refused while a reset is pending, because only a full TrySave writes the reset.
                // A missing file is an error here and is never recreated.
                if (HasLoadFailure || !_isInitialized || _resetRequested)
                {
                    throw new IOException("Settings are not available for an atomic update.");
                }

                string saved = null;
                TextFileHelper.UpdateFileAtomically(IniFilePath, current =>
                {
                    if (current == null)
                    {
                        throw new IOException("The settings file was removed.");
                    }

                    var iniData = ParseIni(current);
                    var existing = ReadValues(iniData)[setting];
                    saved = setting.NormalizeValueFromString(update(existing));

                    if (!iniData.TryGetValue(setting.GroupName, out var section))
                    {
                        iniData[setting.GroupName] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }

                    section[setting.Key] = saved;

                    // No write when update returned the value already stored; memory is still
                    // aligned below.
                    return string.Equals(saved, existing, StringComparison.Ordinal) ? null : BuildIniContent(iniData);
                });
                ApplyChangesWithoutAutoSave(() => setting.SetValueFromString(saved));
                // Recording the value as saved stops TrySave from seeing it as a local change and
                // writing it again.
                _savedValues[setting] = saved;
            }
        }

        /// <summary>
        /// Snapshots memory as the merge baseline and records the file and whether it existed.
        /// Called after each load and each successful save.
        /// </summary>
        private static void RememberSavedValues(bool fileExists)
        {
            _savedValues = _allSettings.ToDictionary(
                setting => setting,
                setting => setting.GetValueAsString());
            _savedPaths = new Dictionary<string, string>(_lastUsedPaths, StringComparer.OrdinalIgnoreCase);
            _loadedPath = IniFilePath;
            _loadedFileExists = fileExists;
        }

        /// <summary>
        /// Changes values silently through ResetToDefault, then saves once with _resetRequested
        /// set. If saving fails, values stay reset in memory and the next save retries the full
        /// reset. Does nothing after a load failure.
        /// </summary>
        public static void ResetAll()
        {
            lock (StateLock)
            {
                if (HasLoadFailure)
                {
                    return;
                }

                try
                {
                    Logger.Write("Resetting all settings to default values.", LogLevel.Info);

                    foreach (var setting in _allSettings)
                    {
                        setting.ResetToDefault();
                    }

                    _lastUsedPaths.Clear();
                    _resetRequested = true;

                    if (TrySave())
                    {
                        Logger.Write(
                            "All settings were reset to default values and saved.",
                            LogLevel.Info);
                    }
                    else
                    {
                        Logger.Write(
                            "Settings were reset in memory only because saving failed.",
                            LogLevel.Warning);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(ex);
                }
            }
        }

        /// <summary>
        /// ReadValues and ReadPaths both run before any assignment, so either everything from the
        /// file is applied or, on an exception, nothing is.
        /// </summary>
        private static void ApplyLoadedValues(Dictionary<string, Dictionary<string, string>> iniData)
        {
            var values = ReadValues(iniData);
            var paths = ReadPaths(iniData);

            foreach (var item in values)
            {
                item.Key.SetValueFromString(item.Value);
            }

            _lastUsedPaths.Clear();
            foreach (var item in paths)
            {
                _lastUsedPaths[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// Returns one normalized string per registered setting: the stored value, otherwise the
        /// default. File keys that no setting uses are ignored here.
        /// </summary>
        private static Dictionary<ISetting, string> ReadValues(Dictionary<string, Dictionary<string, string>> iniData)
        {
            var values = new Dictionary<ISetting, string>();

            foreach (var setting in _allSettings)
            {
                var value = setting.GetDefaultValueAsString();

                if (iniData.TryGetValue(setting.GroupName, out var section))
                {
                    if (section.TryGetValue(setting.Key, out var stored))
                    {
                        value = stored;
                    }
                    else if (ReferenceEquals(setting, ModuleTabWidthActive) &&
                             section.TryGetValue(ModuleTabColorActive.Key, out var legacyValue))
                    {
                        value = legacyValue;
                    }
                }

                try
                {
                    // Normalizing also validates. A bool stored as 'yes' or an int stored as
                    // '3000000000' throws, and the error becomes an InvalidDataException naming
                    // the setting, which fails the whole load.
                    values[setting] = setting.NormalizeValueFromString(value);
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException(
                        "The setting [" + setting.GroupName + "] " + setting.Key + " could not be read.", ex);
                }
            }

            return values;
        }

        /// <summary>
        /// Returns the paths section with trimmed values and drops empty entries. A key with a
        /// bracket or another rejected character throws ArgumentException, which during Initialize
        /// fails the load.
        /// </summary>
        private static Dictionary<string, string> ReadPaths(Dictionary<string, Dictionary<string, string>> iniData)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (!iniData.TryGetValue(LastUsedPathsGroupName, out var section))
            {
                return result;
            }

            foreach (var item in section)
            {
                var key = NormalizeLastUsedPathKey(item.Key);

                if (!string.IsNullOrWhiteSpace(item.Value))
                {
                    result[key] = item.Value.Trim();
                }
            }

            return result;
        }

        private static Dictionary<string, Dictionary<string, string>> ReadIniFile(string filePath) => ParseIni(TextFileHelper.ReadTextLocked(filePath));

        private static Dictionary<string, Dictionary<string, string>> NewIniData() =>
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Minimal INI parser. Section and key lookups ignore case, a later duplicate key
        /// overwrites the earlier one, and everything after the first '=' is the value, so 'a=b=c'
        /// gives key 'a' and value 'b=c'.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ParseIni(string content)
        {
            var data = NewIniData();
            var currentSection = string.Empty;
            // Splitting on '\r' and '\n' separately turns each CRLF into an extra empty entry,
            // which the blank-line check skips.
            var lines = content.Split(new[] { '\r', '\n' });

            foreach (var rawLine in lines)
            {
                if (string.IsNullOrWhiteSpace(rawLine))
                {
                    continue;
                }

                var line = rawLine.Trim();
                if (line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // A repeated section header reuses the existing dictionary, so the entries of
                    // both headers end up together.
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    if (!data.ContainsKey(currentSection))
                    {
                        data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }

                    continue;
                }

                var index = line.IndexOf('=');
                // A line with no '=' or with '=' first makes the whole file unreadable rather than
                // just dropping that line.
                if (index <= 0)
                {
                    throw new InvalidDataException("The settings file contains an invalid INI entry.");
                }

                var key = line.Substring(0, index).Trim();
                var value = line.Substring(index + 1).Trim();

                // Entries before any section header go to General. currentSection then stays
                // General for the following lines.
                if (string.IsNullOrWhiteSpace(currentSection))
                {
                    currentSection = "General";

                    if (!data.ContainsKey(currentSection))
                    {
                        data[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                }

                data[currentSection][key] = value;
            }

            // A file with no entries, an empty file included, is an error and is not treated as a
            // request for defaults.
            if (!data.Values.Any(section => section.Count > 0))
            {
                throw new InvalidDataException("The settings file contains no settings.");
            }

            return data;
        }

        /// <summary>
        /// Produces deterministic text. Sections of registered settings come first in registration
        /// order, then other sections in dictionary order. Keys are sorted case-insensitively,
        /// empty sections are omitted, and a blank line follows each section. The stable order lets
        /// TrySave compare the result with the current file text.
        /// </summary>
        private static string BuildIniContent(Dictionary<string, Dictionary<string, string>> data)
        {
            var lines = new List<string>();
            var sectionNames = _allSettings
                .Select(x => x.GroupName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Concat(data.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var sectionName in sectionNames)
            {
                if (data.TryGetValue(sectionName, out var section) && section.Count > 0)
                {
                    lines.Add($"[{sectionName}]");

                    foreach (var item in section.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        // A line break would split the entry on reading, so it throws and the
                        // whole save or update fails.
                        if (item.Value.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                        {
                            throw new InvalidDataException("The setting [" + sectionName + "] " + item.Key + " contains a line break.");
                        }

                        lines.Add($"{item.Key}={item.Value}");
                    }

                    lines.Add(string.Empty);
                }
            }

            return string.Join(Environment.NewLine, lines);
        }
        #endregion
        /// <summary>
        /// Called from each Setting&lt;T&gt; constructor. Null is ignored. A second setting with
        /// the same group and key, compared case-insensitively, is logged and left out, so only the
        /// first one is loaded and saved.
        /// </summary>
        internal static void Register(ISetting setting)
        {
            if (setting == null)
            {
                return;
            }

            if (_allSettings.Any(x => string.Equals(x.GroupName, setting.GroupName, StringComparison.OrdinalIgnoreCase) &&
                                      string.Equals(x.Key, setting.Key, StringComparison.OrdinalIgnoreCase)))
            {
                Logger.Write(
                    "Duplicate setting registration detected for [" + setting.GroupName + "] " + setting.Key + ".",
                    LogLevel.Warning);

                return;
            }
            _allSettings.Add(setting);
        }

        #region Interface Methods

        /// <summary>
        /// Reached from the Value setter while it holds StateLock. Each real change writes the file
        /// at once unless loading or inside ApplyChangesWithoutAutoSave.
        /// </summary>
        internal static void OnSettingValueChanged(string groupName, string key)
        {
            Logger.Write(
                "Setting changed: [" + groupName + "] " + key,
                LogLevel.Debug);

            if (_isLoading || _suspendSaving)
            {
                return;
            }

            Save();
        }

        /// <summary>
        /// Restores the previous flag even on exception, so nested calls keep the outer suspension.
        /// Changes made inside are not saved here; they remain local differences that the next save
        /// writes. Exceptions from applyChanges propagate to the caller.
        /// </summary>
        public static void ApplyChangesWithoutAutoSave(Action applyChanges)
        {
            lock (StateLock)
            {
                if (applyChanges == null)
                {
                    return;
                }

                var previousValue = _suspendSaving;

                try
                {
                    _suspendSaving = true;
                    applyChanges();
                }
                finally
                {
                    _suspendSaving = previousValue;
                }
            }
        }
        #endregion

        public sealed partial class Setting<T> : ISetting
        {
            /// <summary>
            /// Read and written only under StateLock.
            /// </summary>
            private T _value;

            public string GroupName { get; }
            public string GroupDisplayName { get; }
            public string Key { get; }
            public string DisplayName { get; }
            public T DefaultValue { get; }

            /// <summary>
            /// Assigning an equal value does nothing, so repeated assignments cause no extra saves.
            /// A different value calls OnSettingValueChanged while still holding the lock.
            /// </summary>
            public T Value
            {
                get
                {
                    lock (StateLock)
                    {
                        return _value;
                    }
                }
                set
                {
                    lock (StateLock)
                    {
                        if (EqualityComparer<T>.Default.Equals(_value, value))
                        {
                            return;
                        }

                        _value = value;
                        OnSettingValueChanged(GroupName, Key);
                    }
                }
            }

            /// <summary>
            /// Registration happens in the constructor, so constructing a Setting is enough to
            /// persist it. _value holds the default until Initialize applies the file.
            /// </summary>
            public Setting(string groupName, string groupDisplayName, string key, string displayName, T defaultValue)
            {
                GroupName = groupName;
                GroupDisplayName = groupDisplayName;
                Key = key;
                DisplayName = displayName;
                DefaultValue = defaultValue;
                _value = defaultValue;

                Settings.Register(this);
            }

            /// <summary>
            /// No notification and so no save here; ResetAll saves afterwards.
            /// </summary>
            public void ResetToDefault()
            {
                lock (StateLock)
                {
                    _value = DefaultValue;
                }
            }

            /// <summary>
            /// No notification. An unparsable string throws before the assignment, so the old value
            /// stays.
            /// </summary>
            public void SetValueFromString(string value)
            {
                lock (StateLock)
                {
                    _value = ConvertFromString(value);
                }
            }

            /// <summary>
            /// Parses and discards the result: returns normally when the string is valid and throws
            /// otherwise.
            /// </summary>
            public void ValidateValueFromString(string value) => ConvertFromString(value);

            public string GetValueAsString()
            {
                lock (StateLock)
                {
                    return ConvertToString(_value);
                }
            }

            public string GetDefaultValueAsString() => ConvertToString(DefaultValue);

            /// <summary>
            /// Round-trips through T so equal values share one spelling. For a bool, '1' and 'True'
            /// give the same string.
            /// </summary>
            public string NormalizeValueFromString(string value) => ConvertToString(ConvertFromString(value));

            /// <summary>
            /// Parses with invariant culture. For a Nullable&lt;T&gt;, a blank string yields null;
            /// otherwise the underlying type is parsed.
            /// </summary>
            private static T ConvertFromString(string value)
            {
                var type = typeof(T);
                var underlyingType = Nullable.GetUnderlyingType(type);

                if (underlyingType != null)
                {
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return default;
                    }

                    type = underlyingType;
                }

                if (type == typeof(string))
                {
                    // Strings pass through unchanged, including null and surrounding spaces.
                    return (T)(object)value;
                }

                // bool.TryParse accepts 'true' and 'false' in any case, and '0' and '1' are also
                // accepted. Anything else throws FormatException.
                if (type == typeof(bool))
                {
                    if (bool.TryParse(value, out var result))
                    {
                        return (T)(object)result;
                    }

                    if (value == "0")
                    {
                        return (T)(object)false;
                    }

                    if (value == "1")
                    {
                        return (T)(object)true;
                    }

                    throw new FormatException("Invalid boolean value: " + value);
                }

                if (type == typeof(int))
                {
                    return (T)(object)int.Parse(value, CultureInfo.InvariantCulture);
                }

                if (type == typeof(double))
                {
                    return (T)(object)double.Parse(value, CultureInfo.InvariantCulture);
                }

                if (type == typeof(float))
                {
                    return (T)(object)float.Parse(value, CultureInfo.InvariantCulture);
                }

                if (type == typeof(long))
                {
                    return (T)(object)long.Parse(value, CultureInfo.InvariantCulture);
                }

                if (type == typeof(decimal))
                {
                    return (T)(object)decimal.Parse(value, CultureInfo.InvariantCulture);
                }

                if (type == typeof(DateTime))
                {
                    return (T)(object)DateTime.Parse(value, CultureInfo.InvariantCulture);
                }

                // Enum names match case-insensitively, and Enum.Parse also accepts numeric
                // strings.
                if (type.IsEnum)
                {
                    return (T)Enum.Parse(type, value, true);
                }

                // Any other type goes through Convert.ChangeType, which throws when it cannot
                // convert from a string.
                return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Non-generic view, so the registration, merge and file code can handle settings of any T
        /// as strings.
        /// </summary>
        public interface ISetting
        {
            string GroupName { get; }
            string GroupDisplayName { get; }
            string Key { get; }
            string DisplayName { get; }

            void SetValueFromString(string value);

            void ValidateValueFromString(string value);

            string GetValueAsString();

            string GetDefaultValueAsString();

            string NormalizeValueFromString(string value);

            void ResetToDefault();
        }
        /// <summary>
        /// Separates merge conflicts from I/O and format errors, so TrySave reports them through
        /// ReportSaveConflict instead of logging a save failure.
        /// </summary>
        private sealed class SaveConflictException : Exception
        {
            internal SaveConflictException(string message) : base(message) { }
        }

        /// <summary>
        /// Each field below registers itself when the class initializes. The first argument is the
        /// INI section and the third is the key written to the file. Renaming a field keeps stored
        /// values, but changing a key string leaves the old entry in the file unread.
        /// </summary>
        public static readonly Setting<string> ProjectCode = new Setting<string>("General", "General", "ProjectCode", "Project code", "DefaultProject");
        public static readonly Setting<int> RetryCount = new Setting<int>("General", "General", "RetryCount", "Retry count", 3);
        public static readonly Setting<double> OffsetMm = new Setting<double>("Geometry", "Geometry", "OffsetMm", "Offset in mm", 25.0);
        public static readonly Setting<string> ExportFolder = new Setting<string>("Paths", "Paths", "ExportFolder", "Export folder", string.Empty);
        public static readonly Setting<bool> ModuleTabColorActive = new Setting<bool>("Modules", "Modules", "ModuleTabColorActive", "Settings_ColorTabs", true);
        public static readonly Setting<bool> ModuleTabWidthActive = new Setting<bool>("Modules", "Modules", "ModuleTabWidthActive", "Settings_AdjustTabWidth", true);
        /// <summary>
        /// The stored key differs from the field name; the file keeps using this string.
        /// </summary>
        public static readonly Setting<bool> ModuleAssemblyEditActive = new Setting<bool>("Modules", "Modules", "ModuleAssemblyEditTestActive", "Settings_AssemblyEditTestActive", true);
        public static readonly Setting<bool> ModuleDwgMaterialCleanupActive = new Setting<bool>("Modules", "Modules", "ModuleDwgMaterialCleanupActive", "Settings_DwgMaterialCleanupActive", true);
        public static readonly Setting<bool> ModuleSuggestionBoxActive = new Setting<bool>("Modules", "Modules", "ModuleSuggestionBoxActive", "Settings_SuggestionBoxActive", true);
        public static readonly Setting<bool> ModuleDocumentEditHistoryActive = new Setting<bool>("Modules", "Modules", "ModuleDocumentEditHistoryActive", "Settings_DocumentEditHistoryActive", true);
        public static readonly Setting<bool> PipeFittingWheelRotationEnabled =
            new Setting<bool>(
                "Piping",
                "Settings_Piping",
                "PipeFittingWheelRotationEnabled",
                "Settings_PipeFittingWheelRotationEnabled",
                true);

        public static readonly Setting<double> PipeFittingWheelRotationAngle =
            new Setting<double>(
                "Piping",
                "Settings_Piping",
                "PipeFittingWheelRotationAngle",
                "Settings_PipeFittingWheelRotationAngle",
                45.0);

        /// <summary>
        /// Section and key strings are written to the file as given. GroupDisplayName and
        /// DisplayName are not read by anything here.
        /// </summary>
        public static readonly Setting<bool> DialogHandlerShowAnswerToasts = new Setting<bool>("DialogHandler", "DialogHandler_Window_Title", "ShowAnswerToasts", "DialogHandler_ShowAnswerToasts", true);
        public static readonly Setting<bool> DynamoVaultPreheat =
            new Setting<bool>(
                "DynamoVault",
                "RibbonTab_DynamoVault",
                "PreheatDynamo",
                "DynamoVault.Preheat",
                true);
        /// <summary>
        /// Internal, but stored in the DynamoVault section like the public settings.
        /// </summary>
        internal static readonly Setting<string> DynamoVaultTools =
            new Setting<string>(
                "DynamoVault",
                "RibbonTab_DynamoVault",
                "PersonalTools",
                "DynamoVault.Tools.Title",
                "");
        public static readonly Setting<bool> CheckForUpdatesOnStartup = new Setting<bool>(
            "General",
            "General",
            "CheckForUpdatesOnStartup",
            "Check for Updates on Startup",
            true);

        public static readonly Setting<bool> LrpsExportEmptyParameters = new Setting<bool>(
            "LRPS",
            "LRPS",
            "ExportEmptyParameters",
            "Export empty parameters",
            false);

        /// <summary>
        /// Parsed with invariant culture, so the file must use a dot, as in '1.5'.
        /// </summary>
        public static readonly Setting<double> DocumentEditHistoryCompareToleranceMm = new Setting<double>(
            "DocumentEditHistory",
            "Document edit history",
            "CompareToleranceMm",
            "Compare tolerance in mm",
            1.0);

        public static readonly Setting<bool> DocumentEditHistoryCompareToCurrentDocument = new Setting<bool>(
            "DocumentEditHistory",
            "Document edit history",
            "CompareToCurrentDocument",
            "Compare to current document",
            true);

        /// <summary>
        /// Colour channels are plain ints, and nothing here limits them to 0–255, so a stored 300
        /// loads as 300.
        /// </summary>
        public static readonly Setting<int> DocumentEditHistoryCompareChangedColorRed = new Setting<int>(
            "DocumentEditHistory",
            "Document edit history",
            "CompareChangedColorRed",
            "Changed color red",
            255);

        public static readonly Setting<int> DocumentEditHistoryCompareChangedColorGreen = new Setting<int>(
            "DocumentEditHistory",
            "Document edit history",
            "CompareChangedColorGreen",
            "Changed color green",
            170);

        public static readonly Setting<int> DocumentEditHistoryCompareChangedColorBlue = new Setting<int>(
            "DocumentEditHistory",
            "Document edit history",
            "CompareChangedColorBlue",
            "Changed color blue",
            0);

        public static readonly Setting<int> DocumentEditHistoryCompareNewColorRed = new Setting<int>(
            "DocumentEditHistory",
            "Document edit history",
            "CompareNewColorRed",
            "New color red",
            0);

        public static readonly Setting<int> DocumentEditHistoryCompareNewColorGreen = new Setting<int>(
            "DocumentEditHistory",
            "Document edit history",
            "CompareNewColorGreen",
            "New color green",
            170);

        public static readonly Setting<int> DocumentEditHistoryCompareNewColorBlue = new Setting<int>(
            "DocumentEditHistory",
            "Document edit history",
            "CompareNewColorBlue",
            "New color blue",
            255);
        public static readonly Setting<bool> DocumentEditHistoryCompareColorUnchangedElements =
            new Setting<bool>(
                "DocumentEditHistory",
                "Document edit history",
                "CompareColorUnchangedElements",
                "Color unchanged elements",
                false);

        public static readonly Setting<bool> DocumentEditHistoryCompareShowEditedElements =
            new Setting<bool>(
                "DocumentEditHistory",
                "Document edit history",
                "CompareShowEditedElements",
                "Show edited elements",
                true);

        public static readonly Setting<bool> DocumentEditHistoryCompareShowMovedElements =
            new Setting<bool>(
                "DocumentEditHistory",
                "Document edit history",
                "CompareShowMovedElements",
                "Show moved elements",
                true);

        public static readonly Setting<int> DocumentEditHistoryCompareFreezeColorRed =
            new Setting<int>(
                "DocumentEditHistory",
                "Document edit history",
                "CompareFreezeColorRed",
                "Freeze deviation color red",
                220);

        public static readonly Setting<int> DocumentEditHistoryCompareFreezeColorGreen =
            new Setting<int>(
                "DocumentEditHistory",
                "Document edit history",
                "CompareFreezeColorGreen",
                "Freeze deviation color green",
                50);

        public static readonly Setting<int> DocumentEditHistoryCompareFreezeColorBlue =
            new Setting<int>(
                "DocumentEditHistory",
                "Document edit history",
                "CompareFreezeColorBlue",
                "Freeze deviation color blue",
                80);

        public static readonly Setting<int> DocumentEditHistoryCompareUnchangedColorRed =
            new Setting<int>(
                "DocumentEditHistory",
                "Document edit history",
                "CompareUnchangedColorRed",
                "Unchanged color red",
                160);

        public static readonly Setting<int> DocumentEditHistoryCompareUnchangedColorGreen =
            new Setting<int>(
                "DocumentEditHistory",
                "Document edit history",
                "CompareUnchangedColorGreen",
                "Unchanged color green",
                160);

        public static readonly Setting<int> DocumentEditHistoryCompareUnchangedColorBlue =
            new Setting<int>(
                "DocumentEditHistory",
                "Document edit history",
                "CompareUnchangedColorBlue",
                "Unchanged color blue",
                160);

        /// <summary>
        /// Every registered setting, defaults included, is written on each save, so this entry
        /// appears even while it is empty.
        /// </summary>
        public static readonly Setting<string> PcfExportLastProfileId =
            new Setting<string>(
                "PcfExport",
                "PCF export",
                "LastProfileId",
                "Last profile id",
                string.Empty);

        /// <summary>
        /// Internal, yet listed by GetEditableSettings.
        /// </summary>
        internal static readonly Setting<bool> ModuleStartPageActive =
            new Setting<bool>("Modules", "Modules", "ModuleStartPageActive",
                "Settings_StartPageActive", false); // Default: inactive

        /// <summary>
        /// Stored as a single INI line, and ParseIni trims it. A value containing a line break
        /// makes every save fail in BuildIniContent.
        /// </summary>
        internal static readonly Setting<string> StartPageFolders =
            new Setting<string>("StartPage", "StartPage_Title", "Folders",
                "StartPage_Folders", string.Empty);

        internal static readonly Setting<string> StartPageFavorites =
            new Setting<string>("StartPage", "StartPage_Title", "Favorites",
                "StartPage_Favorites", string.Empty);

        internal static readonly Setting<bool> StartPageWatchFolder =
            new Setting<bool>("StartPage", "StartPage_Title", "WatchFolder",
                "StartPage_WatchFolder", true);

        internal static readonly Setting<bool> StartPageCreateCollapsed =
            new Setting<bool>("StartPage", "StartPage_Title", "CreateCollapsed",
                "StartPage_CreateSection", false);
    }
}
