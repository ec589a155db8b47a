/*
 * Thin wrappers over Newtonsoft.Json: settings are written indented and read back by type.
 * Malformed JSON throws, and callers catch it. The non-generic overload returns null when the
 * result is not a SettingsFile.
 */
using Newtonsoft.Json;
using System;

namespace SOLRONIX.Configuration.Storage
{
    internal static class SettingsJsonSerializer
    {
        internal static string Serialize(SettingsFile settings)
        {
            return JsonConvert.SerializeObject(settings, Formatting.Indented);
        }
        internal static T Deserialize<T>(string json) where T : SettingsFile
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
        internal static SettingsFile Deserialize(string json, Type settingsType)
        {
            return JsonConvert.DeserializeObject(json, settingsType) as SettingsFile;
        }
    }
}
