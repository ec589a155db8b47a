/*
 * Loads PNG icons embedded in the executing assembly for catalog component types, SKeys and end
 * connection profiles. Each resource name is built from a prefix, the key with path-unsafe
 * characters replaced by '_', and '.png'. If that name is missing, a 'Placeholder' icon under the
 * same prefix is used, and null comes back when neither exists. The resource names are read once
 * into a case-insensitive dictionary shared by all calls. Each image is fully decoded and frozen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.ElementEditor.Models.Catalog;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.UI.Icons
{
    public static class CatalogIconLoader
    {
        private const string ComponentTypeIconResourcePrefix = "SOLRONIX.resources.icons.ComponentTypes.";
        private const string SKeyIconResourcePrefix = "SOLRONIX.resources.icons.SKeys.";
        private const string EndTypeIconResourcePrefix = "SOLRONIX.resources.icons.EndTypes.";
        /// <summary>
        /// Filled on the first lookup and reused after that. Each name maps to itself, so a
        /// case-insensitive lookup returns the exact spelling needed to open the stream.
        /// </summary>
        private static Dictionary<string, string> _manifestResourceNames;

        /// <summary>
        /// Keyed by component type name. A duplicate name makes Add throw; the catch logs the error
        /// and returns the icons gathered up to that point.
        /// </summary>
        public static Dictionary<string, BitmapSource> LoadComponentTypeIcons()
        {
            var icons = new Dictionary<string, BitmapSource>();
            try
            {
                foreach (var componentType in ComponentCatalog.ComponentTypes)
                {
                    var icon = LoadIcon(ComponentTypeIconResourcePrefix, componentType.Name);
                    if (icon != null)
                    {
                        icons.Add(componentType.Name, icon);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }

            return icons;
        }

        /// <summary>
        /// A null array, or two keys that resolve to the same display name, throws inside the try;
        /// the error is logged and the icons loaded so far are returned.
        /// </summary>
        public static Dictionary<string, BitmapSource> LoadSKeyIcons(string[] sKeyKeys)
        {
            var icons = new Dictionary<string, BitmapSource>();
            try
            {
                foreach (var key in sKeyKeys)
                {
                    var icon = LoadIcon(SKeyIconResourcePrefix, key);
                    if (icon == null)
                    {
                        continue;
                    }

                    // Icons are keyed by the catalog display name; unknown keys keep their key.
                    var displayName = ComponentCatalog.ComponentTypes
                        .SelectMany(componentType => componentType.PossibleSKeys)
                        .FirstOrDefault(candidate => candidate.Key == key)
                        ?.Name ?? key;
                    icons.Add(displayName, icon);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }

            return icons;
        }

        /// <summary>
        /// The key is 'None' for a none profile, otherwise EndType, with '_' and Gender appended
        /// when a gender is given. EndType 'Flange' with Gender 'Male' looks up 'Flange_Male'.
        /// </summary>
        public static BitmapSource LoadEndTypeIcon(EndConnectionProfile profile)
        {
            if (profile == null) return null;
            var key = profile.IsNone ? "None"
                : string.IsNullOrWhiteSpace(profile.Gender)
                    ? profile.EndType
                    : profile.EndType + "_" + profile.Gender;
            return LoadIcon(EndTypeIconResourcePrefix, key);
        }

        private static BitmapImage LoadIcon(string resourcePrefix, string key)
        {
            // Falls back to the prefix's 'Placeholder' icon, so callers get null only when both
            // resources are missing or fail to load.
            return TryLoadIcon(resourcePrefix, key) ?? TryLoadIcon(resourcePrefix, "Placeholder");
        }

        private static BitmapImage TryLoadIcon(string resourcePrefix, string key)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                if (_manifestResourceNames == null)
                {
                    _manifestResourceNames = assembly.GetManifestResourceNames()
                        .ToDictionary(name => name, name => name, StringComparer.OrdinalIgnoreCase);
                }

                var resourceName = resourcePrefix + GetSafeIconFileName(key) + ".png";
                string actualResourceName;
                if (!_manifestResourceNames.TryGetValue(resourceName, out actualResourceName))
                {
                    return null;
                }

                using (var stream = assembly.GetManifestResourceStream(actualResourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    var image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = stream;
                    // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                    // when the using block ends. Freeze then makes the image usable from other
                    // threads.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception ex)
            {
                // A failed load is logged as a warning and counts as missing, so LoadIcon still
                // tries the placeholder.
                Logger.WriteException("Catalog icon could not be loaded:" + resourcePrefix + key, ex, LogLevel.Warning);
                return null;
            }
        }

        private static string GetSafeIconFileName(string key)
        {
            // Replaces each of < > : " / \ | ? * with '_'. A null key becomes an empty name.
            return new string((key ?? string.Empty).Select(character => "<>:\"/\\|?*".Contains(character) ? '_' : character).ToArray());
        }
    }
}
