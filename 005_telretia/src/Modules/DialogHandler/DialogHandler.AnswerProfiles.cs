/*
 * Keeps named answer profiles for dialogs in one JSON file and offers create, select, import,
 * export, delete and save-answer operations. Every public operation first calls
 * EnsureDialogAnswerProfilesLoaded, which re-reads the file when its write time or length changed,
 * then works on the in-memory store under DialogAnswerOverrideLock and persists through
 * SaveDialogAnswerProfiles. Saving compares the file with the text read at load and refuses to
 * overwrite changes made elsewhere. dialogAnswerOverrides is a key lookup over the active
 * profile's overrides, holding the same objects, and must be rebuilt whenever the store or the
 * active profile changes. A failed load blocks every edit until a later load succeeds.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ScreenCapture = telretia.Core.ScreenCapture;

namespace telretia.Modules.DialogHandler
{
    internal static partial class DialogHandler
    {
        private const string DefaultDialogAnswerProfileName = "Default";
        private static DialogAnswerProfileStore dialogAnswerProfiles;
        /// <summary>
        /// Ordinal key lookup over the active profile's overrides. It is rebuilt from
        /// GetActiveProfileOverrideDictionary after any change of store or active profile, and
        /// SaveDialogAnswer updates it in step with profile.Overrides.
        /// </summary>
        private static Dictionary<string, DialogAnswerOverride> dialogAnswerOverrides;
        private static bool dialogAnswerProfilesLoaded;
        private static bool dialogAnswerProfilesLoadFailed;
        /// <summary>
        /// Raw file text as read at the last successful load or written at the last save, or null
        /// when the file did not exist. SaveDialogAnswerProfiles treats any other current content
        /// as a change made elsewhere.
        /// </summary>
        private static string dialogAnswerProfilesBaseline;
        /// <summary>
        /// Indented JSON of the store as last loaded or saved, used to restore the in-memory store
        /// when a save fails.
        /// </summary>
        private static string dialogAnswerProfilesSavedJson;
        /// <summary>
        /// Write time and length of the file at the last load. A missing file reads as
        /// DateTime.MinValue and -1, so setting the length to -1 forces a reload only while the
        /// file exists.
        /// </summary>
        private static DateTime dialogAnswerProfilesLastWriteUtc = DateTime.MinValue;
        private static long dialogAnswerProfilesLastLength = -1;
        /// <summary>
        /// Fingerprint of the file when a load failure was last logged, so each broken file version
        /// is logged once rather than on every call.
        /// </summary>
        private static DateTime dialogAnswerProfilesFailedWriteUtc = DateTime.MinValue;
        private static long dialogAnswerProfilesFailedLength = -1;
        /// <summary>
        /// Localized message of the last failed save, cleared by the next successful one.
        /// </summary>
        private static string dialogAnswerProfilesSaveError = string.Empty;

        /// <summary>
        /// True once the store has loaded without error. Reading it re-checks the file, so a
        /// repaired file unblocks editing on the next read.
        /// </summary>
        internal static bool CanEditDialogAnswerProfiles
        {
            get
            {
                EnsureDialogAnswerProfilesLoaded();
                return !dialogAnswerProfilesLoadFailed;
            }
        }

        /// <summary>
        /// Load failures take priority. Otherwise the last save error is returned, which is empty
        /// after a successful save.
        /// </summary>
        internal static string DialogAnswerProfilesLoadError
        {
            get
            {
                if (!dialogAnswerProfilesLoadFailed)
                    return dialogAnswerProfilesSaveError;
                return telretia.Core.i18n.GetString("DialogHandler_ProfilesLoadBlocked", [DialogAnswerProfilesFilePath]);
            }
        }

        /// <summary>
        /// The answer must be one of the snapshot's own available answers and must be permitted.
        /// Choosing DialogAnswerId.None clears every stored entry for the dialog without adding a
        /// new one. Returns false when loading failed or the save was rejected.
        /// </summary>
        internal static bool SaveDialogAnswer(DialogSnapshot snapshot, DialogAnswerSnapshot answer)
        {
            if (snapshot == null || answer == null || !snapshot.AvailableAnswers.Contains(answer) || !answer.IsPermitted)
                return false;

            snapshot.EnsureDerivedValues();
            EnsureDialogAnswerProfilesLoaded();
            lock (DialogAnswerOverrideLock)
            {
                if (dialogAnswerProfilesLoadFailed)
                    return false;

                var profile = GetActiveDialogAnswerProfile();
                var key = GetAnswerOverrideKey(snapshot);
                var languageKey = $"{snapshot.IdentityKey}|{snapshot.Language}";
                var legacyNativeKey = string.IsNullOrWhiteSpace(snapshot.LegacyOverrideKey)
                    ? snapshot.LegacyNativeIdentityKey
                    : snapshot.LegacyOverrideKey;
                // All keys that TryGetAnswerOverride may fall back to are cleared, so after a
                // change or a reset to None no older per-language, identity or legacy entry is
                // still found for this dialog.
                var keysToRemove = new List<string> { key, languageKey, snapshot.IdentityKey };
                if (snapshot.NativeWindowOnly)
                    keysToRemove.Add(legacyNativeKey);
                if (snapshot.HasStableDialogId)
                    keysToRemove.AddRange(GetLanguageStableIdKeys(snapshot));

                foreach (var k in keysToRemove)
                    dialogAnswerOverrides.Remove(k);
                // The profile list is pruned as well as the lookup, because the saved JSON is
                // written from profile.Overrides.
                profile.Overrides.RemoveAll(x => keysToRemove.Contains(x.Key));

                if (answer.AnswerId != DialogAnswerId.None)
                {
                    // Failures and stable-ID dialogs are matched by answer ID alone, so the
                    // caption is kept only for other dialogs, where GetStoredButtonText returns it
                    // for matching by visible text.
                    var item = new DialogAnswerOverride
                    {
                        Key = key,
                        Answer = answer.AnswerId,
                        ButtonText = snapshot.DialogType == DialogType.Failure || snapshot.HasStableDialogId ? string.Empty : answer.Caption,
                        ButtonSignature = snapshot.ButtonSignature
                    };
                    // The same instance goes into the lookup and into the profile, so both stay in
                    // step until the next rebuild.
                    dialogAnswerOverrides[key] = item;
                    profile.Overrides.Add(item);
                }

                snapshot.DesiredAnswer = answer.AnswerId == DialogAnswerId.None ? null : answer;
                var saved = SaveDialogAnswerProfiles();
                if (!saved)
                    return false;

                Logger.Write($"Saved dialog answer for {snapshot.IdentityKey} in profile {profile.Name}.");
                return true;
            }
        }
        /// <summary>
        /// Default comes first, then the rest by name, and only Default is marked as not deletable.
        /// The active flag is an ordinal compare, which works because normalization stores the
        /// active name in the profile's own spelling.
        /// </summary>
        internal static List<DialogAnswerProfileSummary> GetDialogAnswerProfilesForUi()
        {
            EnsureDialogAnswerProfilesLoaded();
            lock (DialogAnswerOverrideLock)
            {
                return dialogAnswerProfiles.Profiles
                                           .OrderBy(x => !string.Equals(x.Name, DefaultDialogAnswerProfileName, StringComparison.Ordinal))
                                           .ThenBy(x => x.Name)
                                           .Select(x => new DialogAnswerProfileSummary
                                           {
                                               Name = x.Name,
                                               IsDefault = string.Equals(x.Name, DefaultDialogAnswerProfileName, StringComparison.Ordinal),
                                               IsActive = string.Equals(x.Name, dialogAnswerProfiles.ActiveProfileName, StringComparison.Ordinal),
                                               CanDelete = !string.Equals(x.Name, DefaultDialogAnswerProfileName, StringComparison.Ordinal)
                                           })
                                           .ToList();
            }
        }

        internal static string GetActiveDialogAnswerProfileName()
        {
            EnsureDialogAnswerProfilesLoaded();
            lock (DialogAnswerOverrideLock)
            {
                // GetActiveDialogAnswerProfile can repair an unknown active name by falling back
                // to the first profile, which changes the in-memory store.
                return GetActiveDialogAnswerProfile().Name;
            }
        }
        /// <summary>
        /// Names are trimmed and compared ignoring case, so " site " is refused when "Site" exists.
        /// The new profile starts empty and becomes active at once.
        /// </summary>
        internal static bool CreateDialogAnswerProfile(string profileName)
        {
            profileName = NormalizeProfileName(profileName);
            if (string.IsNullOrEmpty(profileName))
                return false;

            EnsureDialogAnswerProfilesLoaded();
            lock (DialogAnswerOverrideLock)
            {
                if (dialogAnswerProfilesLoadFailed)
                    return false;

                if (GetDialogAnswerProfile(profileName) != null)
                    return false;

                dialogAnswerProfiles.Profiles.Add(new DialogAnswerProfile { Name = profileName });
                dialogAnswerProfiles.ActiveProfileName = profileName;
                dialogAnswerOverrides = GetActiveProfileOverrideDictionary();
                var saved = SaveDialogAnswerProfiles();
                if (!saved)
                    return false;

                Logger.Write($"Created dialog answer profile: {profileName}.");
                return true;
            }
        }

        /// <summary>
        /// The lookup ignores case and the stored active name takes the profile's own spelling, so
        /// "site" selects "Site".
        /// </summary>
        internal static bool SetActiveDialogAnswerProfile(string profileName)
        {
            profileName = NormalizeProfileName(profileName);
            if (string.IsNullOrEmpty(profileName))
                return false;

            EnsureDialogAnswerProfilesLoaded();
            lock (DialogAnswerOverrideLock)
            {
                if (dialogAnswerProfilesLoadFailed)
                    return false;

                var profile = GetDialogAnswerProfile(profileName);
                if (profile == null)
                    return false;

                dialogAnswerProfiles.ActiveProfileName = profile.Name;
                // The lookup must follow the new active profile before anything reads answers from
                // it.
                dialogAnswerOverrides = GetActiveProfileOverrideDictionary();
                var saved = SaveDialogAnswerProfiles();
                if (!saved)
                    return false;

                Logger.Write($"Selected dialog answer profile: {profile.Name}.");
                return true;
            }
        }

        /// <summary>
        /// Writes only the profile's valid overrides, sorted by key, as one indented profile
        /// object. The name is matched ignoring case but is not trimmed. Returns false on any
        /// error, including a target that resolves to one of the handler's own files.
        /// </summary>
        internal static bool ExportDialogAnswerProfile(string profileName, string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return false;

            EnsureDialogAnswerProfilesLoaded();
            lock (DialogAnswerOverrideLock)
            {
                if (dialogAnswerProfilesLoadFailed)
                    return false;

                var profile = GetDialogAnswerProfile(profileName);
                if (profile == null)
                    return false;

                try
                {
                    var target = Path.GetFullPath(filePath);
                    var protectedFiles = new[]
                    {
                        DialogAnswerProfilesFilePath,
                        LegacyDialogAnswerOverrideFilePath,
                        DialogSnapshotFilePath
                    };
                    // Paths are compared after full resolution and ignoring case, so a relative
                    // path or different letter case that points at a backing file is still
                    // refused.
                    if (protectedFiles.Any(path => string.Equals(Path.GetFullPath(path), target, StringComparison.OrdinalIgnoreCase)))
                        throw new IOException("Dialog profiles cannot be exported over the dialog handler's backing files.");

                    var export = new DialogAnswerProfile
                    {
                        Name = profile.Name,
                        Overrides = profile.Overrides.Where(IsValidDialogAnswerOverride)
                                                     .OrderBy(x => x.Key)
                                                     .ToList()
                    };
                    var json = JsonConvert.SerializeObject(export, Formatting.Indented);
                    TextFileHelper.WriteFileAtomically(filePath, json);
                    Logger.Write($"Exported dialog answer profile {profile.Name} to {filePath}.");
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the name the profile was stored under, or null on any failure. The imported
        /// profile becomes the active one.
        /// </summary>
        internal static string ImportDialogAnswerProfile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return null;

            EnsureDialogAnswerProfilesLoaded();
            lock (DialogAnswerOverrideLock)
            {
                if (dialogAnswerProfilesLoadFailed)
                    return null;

                try
                {
                    var json = File.ReadAllText(filePath);
                    var imported = JsonConvert.DeserializeObject<DialogAnswerProfile>(json);
                    if (imported == null)
                        return null;

                    // A nameless profile takes the file name, so "Office.json" gives "Office";
                    // GetUniqueDialogAnswerProfileName then adds a suffix if that name is taken.
                    if (string.IsNullOrWhiteSpace(imported.Name))
                        imported.Name = Path.GetFileNameWithoutExtension(filePath);
                    imported.Name = GetUniqueDialogAnswerProfileName(imported.Name);
                    // Drops invalid overrides and keeps the last entry for each duplicate key, so
                    // the import meets the same rules the loader checks.
                    NormalizeDialogAnswerProfile(imported);

                    dialogAnswerProfiles.Profiles.Add(imported);
                    dialogAnswerProfiles.ActiveProfileName = imported.Name;
                    dialogAnswerOverrides = GetActiveProfileOverrideDictionary();
                    var saved = SaveDialogAnswerProfiles();
                    if (!saved)
                        return null;

                    Logger.Write($"Imported dialog answer profile {imported.Name} from {filePath}.");
                    return imported.Name;
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                    return null;
                }
            }
        }
        /// <summary>
        /// Default cannot be deleted in any letter case. Deleting the active profile moves
        /// activation to Default, or to the first profile if Default is absent.
        /// </summary>
        internal static bool DeleteDialogAnswerProfile(string profileName)
        {
            profileName = NormalizeProfileName(profileName);
            if (string.IsNullOrEmpty(profileName))
                return false;

            if (string.Equals(profileName, DefaultDialogAnswerProfileName, StringComparison.OrdinalIgnoreCase))
                return false;

            EnsureDialogAnswerProfilesLoaded();
            lock (DialogAnswerOverrideLock)
            {
                if (dialogAnswerProfilesLoadFailed)
                    return false;

                var profile = GetDialogAnswerProfile(profileName);
                if (profile == null)
                    return false;

                var wasActive = string.Equals(profile.Name, dialogAnswerProfiles.ActiveProfileName, StringComparison.OrdinalIgnoreCase);
                dialogAnswerProfiles.Profiles.Remove(profile);
                if (dialogAnswerProfiles.Profiles.Count == 0)
                    dialogAnswerProfiles.Profiles.Add(new DialogAnswerProfile { Name = DefaultDialogAnswerProfileName });

                if (wasActive)
                {
                    var active = GetDialogAnswerProfile(DefaultDialogAnswerProfileName) ?? dialogAnswerProfiles.Profiles.First();
                    dialogAnswerProfiles.ActiveProfileName = active.Name;
                    dialogAnswerOverrides = GetActiveProfileOverrideDictionary();
                }

                var saved = SaveDialogAnswerProfiles();
                if (!saved)
                    return false;

                Logger.Write($"Deleted dialog answer profile: {profile.Name}.");
                return true;
            }
        }

        /// <summary>
        /// Reloads only when nothing is loaded yet, the last load failed, or the file's write time
        /// or length differs from the last load.
        /// </summary>
        private static void EnsureDialogAnswerProfilesLoaded()
        {
            lock (DialogAnswerOverrideLock)
            {
                var feedLastWriteUtc = DateTime.MinValue;
                var feedLength = -1L;
                try
                {
                    var feedInfo = new FileInfo(DialogAnswerProfilesFilePath);
                    feedInfo.Refresh();
                    feedLastWriteUtc = feedInfo.Exists ? feedInfo.LastWriteTimeUtc : DateTime.MinValue;
                    feedLength = feedInfo.Exists ? feedInfo.Length : -1;
                    if (dialogAnswerProfilesLoaded && !dialogAnswerProfilesLoadFailed && feedLastWriteUtc == dialogAnswerProfilesLastWriteUtc && feedLength == dialogAnswerProfilesLastLength)
                        return;

                    var profiles = LoadDialogAnswerProfiles(out var loadedFromFile, out var content);
                    // Reading the fingerprint again catches a write that landed during the load.
                    // The loaded text would then not match the file, so it is treated as a failed
                    // load. This check applies only when the data came from the profile file and
                    // not from the legacy migration.
                    feedInfo.Refresh();
                    if (loadedFromFile && (!feedInfo.Exists || feedInfo.LastWriteTimeUtc != feedLastWriteUtc || feedInfo.Length != feedLength))
                        throw new IOException("Dialog answer profiles changed while loading. Saving is blocked until loading succeeds.");
                    dialogAnswerProfiles = profiles;
                    // The raw text becomes the baseline that SaveDialogAnswerProfiles compares
                    // against; it is null when the profile file was missing.
                    dialogAnswerProfilesBaseline = content;
                    dialogAnswerProfilesSavedJson = JsonConvert.SerializeObject(profiles, Formatting.Indented);
                    dialogAnswerOverrides = GetActiveProfileOverrideDictionary();
                    dialogAnswerProfilesLoaded = true;
                    dialogAnswerProfilesLoadFailed = false;
                    dialogAnswerProfilesLastWriteUtc = feedLastWriteUtc;
                    dialogAnswerProfilesLastLength = feedLength;
                    Logger.Write($"Loaded {profiles.Profiles.Count} dialog answer profiles. Active profile: {profiles.ActiveProfileName}.");
                }
                catch (Exception ex)
                {
                    // Logs only when the failure is new or the file changed since the last logged
                    // failure, so a broken file does not fill the log on every call.
                    if (!dialogAnswerProfilesLoadFailed
                        || feedLastWriteUtc != dialogAnswerProfilesFailedWriteUtc
                        || feedLength != dialogAnswerProfilesFailedLength)
                    {
                        Logger.Write($"Failed to load dialog answer profiles. File: '{DialogAnswerProfilesFilePath}'; existing profiles are retained and editing is blocked until loading succeeds.", LogLevel.Warning);
                        Logger.Write(ex, LogLevel.Warning);
                        dialogAnswerProfilesFailedWriteUtc = feedLastWriteUtc;
                        dialogAnswerProfilesFailedLength = feedLength;
                    }
                    dialogAnswerProfilesLoadFailed = true;
                    // The previous store stays in use for answering dialogs. Only a first load
                    // that fails falls back to an empty store with a Default profile.
                    if (dialogAnswerProfiles == null)
                    {
                        dialogAnswerProfiles = new DialogAnswerProfileStore();
                        NormalizeDialogAnswerProfileStore(dialogAnswerProfiles);
                        dialogAnswerOverrides = GetActiveProfileOverrideDictionary();
                    }
                }
            }
        }
        /// <summary>
        /// Reads and checks the profile file. A missing file starts a Default profile from the
        /// legacy override file. Any other read or parse error, and any invalid content, is passed
        /// to the caller. loadedFromFile reports whether the profile file supplied the data.
        /// </summary>
        private static DialogAnswerProfileStore LoadDialogAnswerProfiles(out bool loadedFromFile, out string content)
        {
            DialogAnswerProfileStore profiles = null;
            content = null;
            Directory.CreateDirectory(Globals.ModuleDirectory_DialogHandler);

            try
            {
                var json = TextFileHelper.ReadFile(DialogAnswerProfilesFilePath, true);
                content = json;
                profiles = JsonConvert.DeserializeObject<DialogAnswerProfileStore>(json);
                // The whole file is rejected rather than repaired when there are no profiles, a
                // null or nameless profile, a null override list, an invalid override, or two
                // names that are equal after trimming and ignoring case, such as "Site" and "
                // site".
                if (profiles == null
                    || profiles.Profiles == null
                    || profiles.Profiles.Count == 0
                    || profiles.Profiles.Any(profile => profile == null
                                                      || string.IsNullOrWhiteSpace(profile.Name)
                                                      || profile.Overrides == null
                                                      || profile.Overrides.Any(item => !IsValidDialogAnswerOverride(item)))
                    || profiles.Profiles.GroupBy(profile => profile.Name.Trim(), StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
                    throw new InvalidDataException("The dialog answer profile store is invalid.");
            }
            catch (FileNotFoundException)
            {
            }

            loadedFromFile = profiles != null;
            if (profiles == null)
            {
                profiles = new DialogAnswerProfileStore();
                var legacyOverrides = LoadLegacyDialogAnswerOverrides();
                profiles.ActiveProfileName = DefaultDialogAnswerProfileName;
                profiles.Profiles.Add(new DialogAnswerProfile
                {
                    Name = DefaultDialogAnswerProfileName,
                    Overrides = legacyOverrides
                });

                if (legacyOverrides.Count > 0)
                    Logger.Write($"Migrated {legacyOverrides.Count} legacy dialog answer overrides to the default profile.");
            }

            NormalizeDialogAnswerProfileStore(profiles);
            return profiles;
        }

        /// <summary>
        /// A missing legacy file gives an empty list, and any invalid entry rejects the whole file
        /// by throwing. For duplicate keys the last entry is kept, and the result is sorted by key.
        /// </summary>
        private static List<DialogAnswerOverride> LoadLegacyDialogAnswerOverrides()
        {
            try
            {
                var json = TextFileHelper.ReadFile(LegacyDialogAnswerOverrideFilePath, true);
                var loaded = JsonConvert.DeserializeObject<List<DialogAnswerOverride>>(json);
                if (loaded == null || loaded.Any(item => !IsValidDialogAnswerOverride(item)))
                    throw new InvalidDataException("The legacy dialog answer overrides are invalid.");

                return loaded.Where(IsValidDialogAnswerOverride)
                             .GroupBy(x => x.Key, StringComparer.Ordinal)
                             .Select(x => x.Last())
                             .OrderBy(x => x.Key)
                             .ToList();
            }
            catch (FileNotFoundException)
            {
                return [];
            }
        }
        /// <summary>
        /// Writes the store only if the file still holds the baseline text from the last load or
        /// save. On a conflict or any error, the in-memory store is rolled back to the last saved
        /// JSON and the file is reloaded, so the caller's change is discarded and false is
        /// returned.
        /// </summary>
        private static bool SaveDialogAnswerProfiles()
        {
            if (dialogAnswerProfilesLoadFailed)
                return false;

            var conflict = false;
            try
            {
                var directory = Path.GetDirectoryName(DialogAnswerProfilesFilePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                // Normalizing first means the written JSON and the new baseline come from the same
                // canonical form.
                NormalizeDialogAnswerProfileStore(dialogAnswerProfiles);
                var json = JsonConvert.SerializeObject(dialogAnswerProfiles, Formatting.Indented);
                TextFileHelper.UpdateFileAtomically(DialogAnswerProfilesFilePath, current =>
                {
                    // When the file was absent at load and is still absent, the store a fresh load
                    // would build from the legacy file must still equal the last saved JSON. A
                    // difference there also counts as a conflict.
                    var legacyStoreChanged = current == null && dialogAnswerProfilesBaseline == null && JsonConvert.SerializeObject(LoadDialogAnswerProfiles(out _, out _), Formatting.Indented) != dialogAnswerProfilesSavedJson;
                    if (current != dialogAnswerProfilesBaseline || legacyStoreChanged)
                    {
                        conflict = true;
                        throw new IOException("Dialog profiles changed after loading. Existing changes were retained; the current store must be reloaded.");
                    }
                    return json;
                });
                // The written text becomes the new baseline. The length of -1 makes the next
                // EnsureDialogAnswerProfilesLoaded re-read the file just written instead of
                // trusting the old fingerprint.
                dialogAnswerProfilesBaseline = dialogAnswerProfilesSavedJson = json;
                dialogAnswerProfilesLastLength = -1;
                dialogAnswerProfilesSaveError = string.Empty;
                Logger.Write($"Saved {dialogAnswerProfiles.Profiles.Count} dialog answer profiles.", LogLevel.Debug);
                return true;
            }
            catch (Exception ex)
            {
                var level = conflict ? LogLevel.Warning : LogLevel.Error;
                Logger.Write($"Failed to save dialog answer profiles. File: '{DialogAnswerProfilesFilePath}'; concurrent changes: {conflict}. Stored profiles will be reloaded before further changes.", level);
                Logger.Write(ex, level);
                dialogAnswerProfilesSaveError = telretia.Core.i18n.GetString(conflict ? "DialogHandler_ProfileConflict" : "DialogHandler_ProfileSaveFailed", [DialogAnswerProfilesFilePath]);
                // Restoring the last saved JSON discards the unsaved edit, and the reload below
                // then picks up the file's current content.
                if (dialogAnswerProfilesSavedJson != null)
                {
                    dialogAnswerProfiles = JsonConvert.DeserializeObject<DialogAnswerProfileStore>(dialogAnswerProfilesSavedJson);
                    dialogAnswerOverrides = GetActiveProfileOverrideDictionary();
                }
                dialogAnswerProfilesLastLength = -1;
                dialogAnswerProfilesLoaded = false;
                EnsureDialogAnswerProfilesLoaded();
                return false;
            }
        }

        /// <summary>
        /// Profile names are matched ignoring case. Normalization drops later names that are equal
        /// in that sense, so at most one profile matches.
        /// </summary>
        private static DialogAnswerProfile GetDialogAnswerProfile(string profileName)
        {
            return dialogAnswerProfiles.Profiles.FirstOrDefault(x => string.Equals(x.Name, profileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Falls back to the first profile, or creates Default if the list is empty, and stores
        /// that name as active.
        /// </summary>
        private static DialogAnswerProfile GetActiveDialogAnswerProfile()
        {
            var profile = GetDialogAnswerProfile(dialogAnswerProfiles.ActiveProfileName);
            if (profile != null)
                return profile;

            profile = dialogAnswerProfiles.Profiles.FirstOrDefault();
            if (profile == null)
            {
                profile = new DialogAnswerProfile { Name = DefaultDialogAnswerProfileName };
                dialogAnswerProfiles.Profiles.Add(profile);
            }
            dialogAnswerProfiles.ActiveProfileName = profile.Name;
            return profile;
        }

        private static Dictionary<string, DialogAnswerOverride> GetActiveProfileOverrideDictionary()
        {
            var profile = GetActiveDialogAnswerProfile();
            return GetDialogAnswerOverrideDictionary(profile.Overrides);
        }

        /// <summary>
        /// Invalid entries are skipped, and a later entry with the same key replaces an earlier
        /// one. A null list gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, DialogAnswerOverride> GetDialogAnswerOverrideDictionary(IEnumerable<DialogAnswerOverride> overrides)
        {
            var result = new Dictionary<string, DialogAnswerOverride>(StringComparer.Ordinal);
            foreach (var item in overrides ?? Enumerable.Empty<DialogAnswerOverride>())
            {
                if (IsValidDialogAnswerOverride(item))
                    result[item.Key] = item;
            }
            return result;
        }

        /// <summary>
        /// Drops null profiles, trims names, keeps the first of any names that are equal ignoring
        /// case, and guarantees at least one profile. Sorting puts Default first and the rest by
        /// name. The active name is mapped to its stored spelling or, if it is unknown, to the
        /// first profile.
        /// </summary>
        private static void NormalizeDialogAnswerProfileStore(DialogAnswerProfileStore store)
        {
            if (store.Profiles == null)
                store.Profiles = [];

            var normalizedProfiles = new List<DialogAnswerProfile>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var profile in store.Profiles)
            {
                if (profile == null)
                    continue;

                NormalizeDialogAnswerProfile(profile);
                if (string.IsNullOrEmpty(profile.Name) || names.Contains(profile.Name))
                    continue;

                names.Add(profile.Name);
                normalizedProfiles.Add(profile);
            }

            if (normalizedProfiles.Count == 0)
                normalizedProfiles.Add(new DialogAnswerProfile { Name = DefaultDialogAnswerProfileName });

            store.Profiles = normalizedProfiles.OrderBy(x => !string.Equals(x.Name, DefaultDialogAnswerProfileName, StringComparison.Ordinal))
                                               .ThenBy(x => x.Name)
                                               .ToList();
            var active = store.Profiles.FirstOrDefault(x => string.Equals(x.Name, store.ActiveProfileName, StringComparison.OrdinalIgnoreCase));
            store.ActiveProfileName = active?.Name ?? store.Profiles[0].Name;
        }

        /// <summary>
        /// A blank name becomes Default. It may then collide with an existing Default and be
        /// dropped by NormalizeDialogAnswerProfileStore.
        /// </summary>
        private static void NormalizeDialogAnswerProfile(DialogAnswerProfile profile)
        {
            profile.Name = NormalizeProfileName(profile.Name);
            if (string.IsNullOrEmpty(profile.Name))
                profile.Name = DefaultDialogAnswerProfileName;

            profile.Overrides = GetDialogAnswerOverrideDictionary(profile.Overrides)
                                .Values
                                .OrderBy(x => x.Key)
                                .ToList();
        }

        private static string NormalizeProfileName(string profileName)
        {
            return profileName?.Trim() ?? string.Empty;
        }
        /// <summary>
        /// Adds " (2)", " (3)" and so on until no profile matches ignoring case. Importing "Site"
        /// when "Site" and "Site (2)" exist gives "Site (3)".
        /// </summary>
        private static string GetUniqueDialogAnswerProfileName(string profileName)
        {
            var baseName = NormalizeProfileName(profileName);
            if (string.IsNullOrEmpty(baseName))
                baseName = DefaultDialogAnswerProfileName;
            if (GetDialogAnswerProfile(baseName) == null)
                return baseName;

            var index = 2;
            while (true)
            {
                var candidate = $"{baseName} ({index})";
                if (GetDialogAnswerProfile(candidate) == null)
                    return candidate;
                index++;
            }
        }
        /// <summary>
        /// An override needs a key and either an answer ID or a button caption to match by.
        /// </summary>
        private static bool IsValidDialogAnswerOverride(DialogAnswerOverride item)
        {
            return item != null
                   && !string.IsNullOrEmpty(item.Key)
                   && (item.Answer != DialogAnswerId.None || !string.IsNullOrWhiteSpace(item.ButtonText));
        }
    }
}
