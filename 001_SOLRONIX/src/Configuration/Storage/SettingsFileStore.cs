/*
 * Writes settings objects as JSON and loads them with a chain of fallbacks. When the file is
 * missing, an embedded default is extracted, or defaults are created in code and saved. When the
 * file cannot be read, or loading throws, read-only defaults are used for the session and the file
 * is left alone. When the content cannot be parsed, the file is backed up and replaced with saved
 * defaults. Reload copies freshly read values onto the existing object, so anything holding that
 * instance keeps it.
 */
using SOLRONIX.Infrastructure.Files;
using SOLRONIX.Infrastructure.Logging;
using System;
using System.IO;

namespace SOLRONIX.Configuration.Storage
{
    internal static class SettingsFileStore
    {
        internal static void Save(SettingsFile settings)
        {
            try
            {
                // Read-only objects come from CreateSessionDefaults, so a file that could not be
                // read is never overwritten with defaults.
                if (settings.IsReadOnly)
                {
                    Logger.Write("Configuration not saved: read-only.", LogLevel.Warning);
                    return;
                }

                var path = settings.GetSettingsFilePath();
                var json = SettingsJsonSerializer.Serialize(settings);
                if (!FileManager.Instance.WriteFile(path, json, true))
                {
                    Logger.Write("Configuration could not be saved.", LogLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException("Save configuration", ex);
            }
        }
        internal static T Load<T>(string filePath) where T : SettingsFile, new()
        {
            Logger.Write("Loading configuration.");
            try
            {
                if (!File.Exists(filePath))
                {
                    Logger.Write("Configuration file not found; using embedded default configuration.", LogLevel.Warning);

                    // After a successful extraction, control falls through and the extracted file
                    // is read like any existing one.
                    if (SettingsResourceProvider.TryExtract(filePath))
                    {
                        Logger.Write("Embedded default configuration extracted.");
                    }
                    else
                    {
                        Logger.Write("No embedded resource found. Creating default values.", LogLevel.Warning);
                        var defaultSettings = new T();
                        // Save logs its own failures, so the defaults are returned even if writing
                        // them fails.
                        defaultSettings.Save();
                        return defaultSettings;
                    }
                }

                // A null result is treated like a failed read: no backup and no overwrite.
                if (!FileManager.Instance.TryReadFile(filePath, out string json) || json == null)
                {
                    return CreateSessionDefaults<T>("the settings file could not be read");
                }

                T result;
                try
                {
                    // Parse errors are caught here so they lead to the backup-and-replace path
                    // rather than the outer read-only fallback.
                    result = SettingsJsonSerializer.Deserialize<T>(json);
                }
                catch (Exception ex)
                {
                    Logger.WriteException("Parse settings file", ex, LogLevel.Error);
                    result = null;
                }

                // Deserialization can also return null without throwing, for example when the file
                // content is the JSON literal null.
                if (result == null)
                {
                    // Content is corrupt, not merely unreadable: replace it with defaults
                    return ReplaceUnreadable<T>(filePath);
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteException("Load configuration", ex);
            }

            return CreateSessionDefaults<T>("loading failed");
        }
        private static T CreateSessionDefaults<T>(string reason) where T : SettingsFile, new()
        {
            Logger.Write($"Settings use defaults for this session and will not be saved because {reason}. The settings file stays unchanged.", LogLevel.Error);

            T settings = new T();
            settings.IsReadOnly = true;
            return settings;
        }
        private static T ReplaceUnreadable<T>(string filePath) where T : SettingsFile, new()
        {
            var backup = FileManager.Instance.BackupUnreadableFile(filePath);
            // Without a backup the original file is never overwritten; the session falls back to
            // read-only defaults instead.
            if (backup == null)
            {
                return CreateSessionDefaults<T>("the unreadable settings file could not be backed up");
            }

            Logger.Write($"Settings file content is invalid; defaults were created. The previous file was kept as '{Path.GetFileName(backup)}'.", LogLevel.Error);

            var defaults = new T();
            // Overwrites the original path now that its old content is kept in the backup.
            defaults.Save();
            return defaults;
        }
        internal static void Reload(SettingsFile settings)
        {
            try
            {
                var filePath = settings.GetSettingsFilePath();

                Logger.Write("Reloading configuration.");

                SettingsFile diskSettings = null;
                try
                {
                    if (FileManager.Instance.TryReadFile(filePath, out string json) && json != null)
                    {
                        // Parsed as the object's runtime type, so subclass properties are read as
                        // well.
                        diskSettings = SettingsJsonSerializer.Deserialize(json, settings.GetType());
                    }
                    else
                    {
                        Logger.Write("Settings were not reloaded because the file could not be read; current values stay active.", LogLevel.Warning);
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteException("Read configuration for reload", ex, LogLevel.Error);
                }

                if (diskSettings != null)
                {
                    // Values go through the public setters, so change notifications and setter
                    // side effects, such as template loading, fire as each value is copied. If
                    // reading fails, nothing is copied and the current values stay.
                    foreach (var prop in settings.GetType().GetProperties())
                    {
                        if (prop.CanWrite)
                            prop.SetValue(settings, prop.GetValue(diskSettings));
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.WriteException("Reload configuration", ex);
            }
        }
    }
}
