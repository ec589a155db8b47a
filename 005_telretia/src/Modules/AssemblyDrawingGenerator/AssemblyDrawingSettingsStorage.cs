/*
 * Loads and saves one model's assembly drawing settings as a JSON file named after the document's
 * identifier. Load returns the settings with their path and stores on them the raw file text and
 * the settings' own serialized form. Save compares against these two values, so it skips unchanged
 * writes and refuses to write when the file no longer matches what was loaded. A null path means
 * the settings live only in memory, and Save returns false for them.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using telretia.Core;
using telretia.Core.Helper;

namespace telretia.Modules.AssemblyDrawingGenerator
{
    internal static class AssemblyDrawingSettingsStorage
    {
        /// <summary>
        /// Pairs the settings with the file they came from; FilePath is null when the document
        /// cannot be persisted.
        /// </summary>
        internal sealed class LoadedSettings
        {
            internal LoadedSettings(
                string filePath,
                AssemblyDrawingSessionSettings settings)
            {
                FilePath = filePath;
                Settings = settings;
            }

            internal string FilePath { get; }

            internal AssemblyDrawingSessionSettings Settings { get; }
        }

        /// <summary>
        /// Wraps every load failure, including directory errors, empty files and invalid JSON, and
        /// keeps the path for the caller's message.
        /// </summary>
        internal sealed class LoadException : IOException
        {
            internal LoadException(string filePath, Exception inner)
                : base("Assembly drawing settings could not be loaded.", inner)
            {
                FilePath = filePath;
            }

            internal string FilePath { get; }
        }

        internal static LoadedSettings Load(Document document)
        {
            var filePath = GetFilePath(document);
            if (filePath is null)
                return new LoadedSettings(null, new AssemblyDrawingSessionSettings());

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                string json;
                try
                {
                    json = TextFileHelper.ReadFile(filePath, true);
                }
                catch (FileNotFoundException)
                {
                    // A missing file is not an error: defaults come back with the path, so a later
                    // save still has a target.
                    return new LoadedSettings(filePath, new AssemblyDrawingSessionSettings());
                }

                if (string.IsNullOrWhiteSpace(json))
                    throw new InvalidDataException("The assembly drawing settings file is empty.");

                // Replace makes the deserialized list take the place of the default one-entry
                // SheetParameters list instead of being appended to it; ignored nulls keep the
                // property defaults.
                var settings = JsonConvert.DeserializeObject<AssemblyDrawingSessionSettings>(
                    json,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        ObjectCreationHandling = ObjectCreationHandling.Replace
                    });
                // A null list, or a list with any null entry, is rejected rather than repaired.
                if (settings?.SheetParameters is null ||
                    settings.SheetParameters.Exists(input => input is null))
                    throw new InvalidDataException(
                        "The assembly drawing settings file does not contain valid settings.");

                // StoredJson is the exact file text for the conflict check. SavedJson is how these
                // settings serialize now, so saving without edits writes nothing even if the
                // file's formatting differs.
                settings.StoredJson = json;
                settings.SavedJson = JsonConvert.SerializeObject(
                    settings,
                    Formatting.Indented);
                return new LoadedSettings(filePath, settings);
            }
            catch (Exception inner)
            {
                throw new LoadException(filePath, inner);
            }
        }

        internal static bool Save(string path, AssemblyDrawingSessionSettings settings)
        {
            // Saving never replaces an unverified file.
            settings.HasSaveConflict = false;
            try
            {
                if (path is null)
                    return false;

                var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                // Unchanged settings count as saved without touching the file.
                if (json == settings.SavedJson)
                    return true;

                TextFileHelper.UpdateFileAtomically(
                    path,
                    current =>
                    {
                        // If the file text differs from what was last loaded or saved, the flag is
                        // set and the exception ends the save, which the catch below logs as a
                        // warning.
                        if (current != settings.StoredJson)
                        {
                            settings.HasSaveConflict = true;
                            throw new IOException(
                                "Assembly drawing settings changed after loading. Reopen the window before editing again.");
                        }

                        return json;
                    });
                // Both markers move to the new text so the next save compares against what this
                // one wrote.
                settings.StoredJson = settings.SavedJson = json;
                return true;
            }
            catch (Exception ex)
            {
                var level = settings.HasSaveConflict
                    ? LogLevel.Warning
                    : LogLevel.Error;
                Logger.Write(
                    $"Assembly drawing settings save failed. File: '{path}'; concurrent changes: {settings.HasSaveConflict}. Existing data was retained.",
                    level);
                Logger.Write(ex, level);
                return false;
            }
        }

        internal static string GetFilePath(Document document)
        {
            var guid = DocumentIdentifierService.GetOrCreate(document);
            // Callers treat the null path as memory-only settings.
            if (guid is null || string.IsNullOrWhiteSpace(Globals.AddinSettingsDirectory))
            {
                Logger.Write(
                    "Assembly drawing settings cannot be persisted because the document identifier or settings directory is unavailable.",
                    LogLevel.Warning);
                return null;
            }

            // The D format gives the hyphenated 36-character GUID, so each document maps to one
            // file in the module's subfolder.
            return Path.Combine(
                Globals.AddinSettingsDirectory,
                "AssemblyDrawingGenerator",
                guid.Value.ToString("D") + ".json");
        }
    }
}
