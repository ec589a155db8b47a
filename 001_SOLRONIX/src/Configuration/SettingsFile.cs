/*
 * Base for settings stored as JSON files: subclasses supply the file path, while Save and Reload
 * hand the object to SettingsFileStore.
 */
using SOLRONIX.Configuration.Storage;

namespace SOLRONIX.Configuration
{
    public abstract class SettingsFile
    {
        public abstract string GetSettingsFilePath();

        public virtual bool IsReadOnly { get; set; }

        public void Save() => SettingsFileStore.Save(this);
        public void Reload() => SettingsFileStore.Reload(this);
    }
}
