/*
 * Loads PNG icons embedded in the assembly, groups them by key into sets holding light and dark
 * variants at 32 and 16 pixels, and assigns them to Revit push buttons or to their definition
 * data. Initialize calls LoadIcons lazily to fill the shared _icons table.
 * ApplyIconToPushButtonData and ApplyIconToPushButton read that table without loading it, so
 * Initialize or GetSmallIcon must run first. RegisterPushButtonIcon stores buttons so that
 * ApplyRibbonButtonIcons can reapply images to all of them, and ClearRegistrations empties both
 * caches so the next Initialize reloads the resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.UI.Ribbon
{
    internal static class RibbonIconHelper
    {
        /// <summary>
        /// Entries stay until ClearRegistrations; registering the same button twice keeps both
        /// entries, and each is reapplied.
        /// </summary>
        private static readonly List<RibbonButtonIconInfo> _registeredButtons = new List<RibbonButtonIconInfo>();
        /// <summary>
        /// Null until the first Initialize; keys use the default case-sensitive comparer, although
        /// suffix and prefix matching ignore case.
        /// </summary>
        private static Dictionary<string, RibbonIconSet> _icons;

        internal static void Initialize()
        {
            // Loads only once; after ClearRegistrations sets the field to null, the next call
            // reads the resources again.
            if (_icons == null)
            {
                _icons = LoadIcons();
            }
        }

        internal static ImageSource GetSmallIcon(string iconKey)
        {
            Initialize();
            // An unknown key yields null rather than some fallback image.
            if (!_icons.TryGetValue(iconKey, out var iconSet))
            {
                return null;
            }

            return iconSet.GetSmallImage(IsRevitDarkThemeActive());
        }


        internal static void ClearRegistrations()
        {
            _registeredButtons.Clear();
            _icons?.Clear();
            _icons = null;
        }

        internal static void ApplyIconToPushButtonData(PushButtonData buttonData, string iconKey)
        {
            if (buttonData == null || string.IsNullOrWhiteSpace(iconKey))
            {
                return;
            }

            // Relies on _icons already being loaded by Initialize or GetSmallIcon, because this
            // method does not load it itself.
            if (!_icons.TryGetValue(iconKey, out var iconSet))
            {
                Logger.Write($"Icon set not found for key: '{iconKey}'", LogLevel.Warning);
                return;
            }

            bool useDark = IsRevitDarkThemeActive();

            // PushButtonData is the definition data used before the ribbon button
            // is created. Therefore we must assign real WPF ImageSource instances.
            ImageSource largeIcon = iconSet.GetLargeImage(useDark);
            ImageSource smallIcon = iconSet.GetSmallImage(useDark);

            // Null comes back only when all four variants are null, and in that case the data
            // keeps whatever image it already had.
            if (largeIcon != null)
            {
                buttonData.LargeImage = largeIcon;
            }

            if (smallIcon != null)
            {
                buttonData.Image = smallIcon;
            }
        }

        internal static void RegisterPushButtonIcon(PushButton pushButton, string iconKey)
        {
            if (pushButton == null || string.IsNullOrWhiteSpace(iconKey))
            {
                return;
            }

            // The button is stored before the images are applied, so a later
            // ApplyRibbonButtonIcons still covers it even if its key is missing now.
            _registeredButtons.Add(new RibbonButtonIconInfo(pushButton, iconKey));
            ApplyIconToPushButton(pushButton, iconKey);
        }

        internal static void ApplyRibbonButtonIcons()
        {
            try
            {
                // The theme is read once per pass, and themeName only feeds the log message.
                bool useDark = IsRevitDarkThemeActive();
                string themeName = useDark ? "Dark" : "Light";

                foreach (var item in _registeredButtons)
                {
                    if (item == null || item.Button == null)
                    {
                        continue;
                    }

                    ApplyIconToPushButton(item.Button, item.IconKey);
                }

                Logger.Write($"Ribbon button icons applied. Theme: '{themeName}'.", LogLevel.Debug);
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining buttons and is logged, not rethrown.
                Logger.Write(ex, LogLevel.Error);
            }
        }

        internal static void ApplyIconToPushButton(PushButton pushButton, string iconKey)
        {
            if (pushButton == null || string.IsNullOrWhiteSpace(iconKey))
            {
                return;
            }

            if (!_icons.TryGetValue(iconKey, out var iconSet))
            {
                Logger.Write($"Icon set not found for key: '{iconKey}'", LogLevel.Warning);
                return;
            }

            // IsRevitDarkThemeActive returns false, so light variants are chosen first.
            bool useDark = IsRevitDarkThemeActive();

            ImageSource largeIcon = iconSet.GetLargeImage(useDark);
            ImageSource smallIcon = iconSet.GetSmallImage(useDark);

            if (largeIcon != null)
            {
                pushButton.LargeImage = largeIcon;
            }

            if (smallIcon != null)
            {
                pushButton.Image = smallIcon;
            }
        }

        private static Dictionary<string, RibbonIconSet> LoadIcons()
        {
            var result = new Dictionary<string, RibbonIconSet>();

            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // For a prefix P, a resource named P followed by "Save_32_dark.png" passes both
                // filters below.
                string resourcePrefix = $"{Globals.AddinMainNameSpace}.UI.Ribbon.Icons.";

                Logger.Write($"Start loading embedded icons from prefix: {resourcePrefix}", LogLevel.Info);

                // Both filters ignore case, and names with extra dotted segments also match: for P
                // followed by "Sub.Save_32_dark.png", the key becomes "Sub.Save".
                var resources = assembly
                    .GetManifestResourceNames()
                    .Where(name => name.StartsWith(resourcePrefix, StringComparison.OrdinalIgnoreCase))
                    .Where(name => name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                Logger.Write($"Found {resources.Length} png resources.", LogLevel.Info);

                foreach (string resourceName in resources)
                {
                    LoadIconResource(assembly, resourcePrefix, resourceName, result);
                }

                Logger.Write($"Finished loading icon sets. Loaded count: {result.Count}", LogLevel.Info);

                return result;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                // If enumerating the resources fails, an empty table is returned, so later lookups
                // log missing keys instead of throwing.
                return new Dictionary<string, RibbonIconSet>();
            }
        }

        private static void LoadIconResource(
            Assembly assembly,
            string resourcePrefix,
            string resourceName,
            Dictionary<string, RibbonIconSet> icons)
        {
            try
            {
                // Strips the prefix and the extension: P followed by "Save_32_dark.png" becomes
                // "Save_32_dark".
                string iconFileName = Path.GetFileNameWithoutExtension(resourceName.Substring(resourcePrefix.Length));

                if (!TryParseIconName(iconFileName,
                    out string iconKey,
                    out int iconSize,
                    out bool isDarkIcon))
                {
                    Logger.Write($"Icon resource ignored because naming does not match expected pattern: {resourceName}", LogLevel.Warning);
                    return;
                }

                // GetManifestResourceStream returns null when no resource has that name.
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Logger.Write($"Resource stream is null: {resourceName}", LogLevel.Warning);
                        return;
                    }

                    // The resource is copied into memory and decoded with OnLoad, so the pixels
                    // are read at once and both streams can be disposed when the block ends.
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        stream.CopyTo(memoryStream);
                        memoryStream.Position = 0;

                        PngBitmapDecoder decoder = new PngBitmapDecoder(
                            memoryStream,
                            BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.OnLoad);

                        if (decoder.Frames.Count == 0)
                        {
                            Logger.Write($"No bitmap frame found in resource: {resourceName}", LogLevel.Warning);
                            return;
                        }

                        BitmapFrame frame = decoder.Frames[0];
                        // Freezing makes the frame read-only and usable from threads other than
                        // the one that decoded it.
                        frame.Freeze();

                        // The first variant found for a key creates its set, and later variants
                        // with the same key fill the other slots.
                        if (!icons.TryGetValue(iconKey, out RibbonIconSet iconSet))
                        {
                            iconSet = new RibbonIconSet(iconKey);
                            icons.Add(iconKey, iconSet);
                        }

                        // Returns false when the slot is already filled; for example,
                        // "Save_32_Dark" and "Save_32_dark" both map to key "Save", 32 pixels,
                        // dark.
                        bool wasAdded = iconSet.TrySetIcon(iconSize, isDarkIcon, frame);

                        if (!wasAdded)
                        {
                            Logger.Write($"Duplicate icon skipped: {resourceName}", LogLevel.Warning);
                            return;
                        }

                        Logger.Write($"Icon loaded: {iconKey}, size: {iconSize}, dark: {isDarkIcon}", LogLevel.Debug);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        private static bool TryParseIconName(
            string iconName,
            out string iconKey,
            out int iconSize,
            out bool isDarkIcon)
        {
            iconKey = null;
            iconSize = 0;
            isDarkIcon = false;

            if (string.IsNullOrWhiteSpace(iconName))
            {
                return false;
            }

            // Suffixes are tried in order and the first match wins; each attempt resets the
            // outputs, so total failure leaves the key null. For "Open_16_light", the third
            // attempt gives key "Open", size 16 and light.
            if (!TryParseIconNameWithSuffix(iconName, "_32_light", 32, false, out iconKey, out iconSize, out isDarkIcon) &&
                !TryParseIconNameWithSuffix(iconName, "_32_dark", 32, true, out iconKey, out iconSize, out isDarkIcon) &&
                !TryParseIconNameWithSuffix(iconName, "_16_light", 16, false, out iconKey, out iconSize, out isDarkIcon) &&
                !TryParseIconNameWithSuffix(iconName, "_16_dark", 16, true, out iconKey, out iconSize, out isDarkIcon))
            {
                return false;
            }

            return true;
        }

        private static bool TryParseIconNameWithSuffix(
            string iconName,
            string suffix,
            int parsedIconSize,
            bool parsedIsDarkIcon,
            out string iconKey,
            out int iconSize,
            out bool isDarkIcon)
        {
            iconKey = null;
            iconSize = 0;
            isDarkIcon = false;

            if (!iconName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Removes the suffix length from the end: "Open_16_light" minus the 9 characters of
            // "_16_light" gives "Open".
            iconKey = iconName.Substring(0, iconName.Length - suffix.Length);
            iconSize = parsedIconSize;
            isDarkIcon = parsedIsDarkIcon;

            // A name made only of the suffix, such as "_32_dark", produces an empty key and is
            // rejected even though the size and theme were already written.
            return !string.IsNullOrWhiteSpace(iconKey);
        }

        /// <summary>
        /// Always false, so every lookup prefers light variants, and dark images appear only
        /// through the fallback chains.
        /// </summary>
        private static bool IsRevitDarkThemeActive()
        {
            return false;
        }

    }

    /// <summary>
    /// Pairs a created button with its icon key so that ApplyRibbonButtonIcons can reapply the
    /// images later.
    /// </summary>
    internal class RibbonButtonIconInfo
    {
        public PushButton Button { get; }
        public string IconKey { get; }

        public RibbonButtonIconInfo(PushButton button, string iconKey)
        {
            Button = button;
            IconKey = iconKey;
        }
    }

    /// <summary>
    /// Holds up to four images for one key: light and dark, each at 32 and 16 pixels.
    /// </summary>
    internal class RibbonIconSet
    {
        public string IconKey { get; }

        public ImageSource Light32 { get; private set; }
        public ImageSource Dark32 { get; private set; }

        public ImageSource Light16 { get; private set; }
        public ImageSource Dark16 { get; private set; }

        public RibbonIconSet(string iconKey)
        {
            IconKey = iconKey;
        }

        /// <summary>
        /// Each slot is written at most once; a null image or a size other than 32 or 16 returns
        /// false and changes nothing.
        /// </summary>
        public bool TrySetIcon(int size, bool isDarkIcon, ImageSource image)
        {
            if (image == null)
            {
                return false;
            }

            if (size == 32 && isDarkIcon == false)
            {
                if (Light32 != null) return false;
                Light32 = image;
                return true;
            }

            if (size == 32 && isDarkIcon)
            {
                if (Dark32 != null) return false;
                Dark32 = image;
                return true;
            }

            if (size == 16 && isDarkIcon == false)
            {
                if (Light16 != null) return false;
                Light16 = image;
                return true;
            }

            if (size == 16 && isDarkIcon)
            {

                if (Dark16 != null) return false;
                Dark16 = image;
                return true;
            }

            return false;
        }

        public ImageSource GetLargeImage(bool useDarkIcon)
        {
            if (useDarkIcon)
            {
                // The matching theme at 32 pixels is tried first, then the other theme at 32, then
                // the 16 pixel images; if only Light16 exists, it is returned for both the large
                // and the small image.
                return Dark32 ?? Light32 ?? Dark16 ?? Light16;
            }

            return Light32 ?? Dark32 ?? Light16 ?? Dark16;
        }

        public ImageSource GetSmallImage(bool useDarkIcon)
        {
            if (useDarkIcon)
            {
                // Mirrors the large-image order but tries 16 pixel images first, so a set holding
                // only 32 pixel images still supplies a small image.
                return Dark16 ?? Light16 ?? Dark32 ?? Light32;
            }

            return Light16 ?? Dark16 ?? Light32 ?? Dark32;
        }
    }
}
