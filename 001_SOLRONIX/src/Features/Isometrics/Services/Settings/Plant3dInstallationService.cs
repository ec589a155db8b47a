/*
 * Finds which supported AutoCAD Plant 3D releases are installed and resolves, per release, the
 * PnPIso.exe path and a /regroot argument for the user's registry profile. FindInstalledVersions
 * keeps only releases whose executable exists and makes sure SelectedVersion is one of the listed
 * values, falling back to NoInstallationValue when none is found. GetRegistryRoot searches
 * HKEY_CURRENT_USER for exactly one matching profile and returns null whenever it cannot settle on
 * one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SOLRONIX.Configuration;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Features.Isometrics.Services.Settings
{
    /// <summary>Detects installed AutoCAD Plant 3D versions and resolves their installation paths.</summary>
    internal static class Plant3dInstallationService
    {
        /// <summary>
        /// Becomes the only entry in Versions and the SelectedVersion when no executable is found;
        /// it maps to neither an executable path nor a registry root.
        /// </summary>
        internal const string NoInstallationValue = "keine Plant3D Installation gefunden!";

        internal static void FindInstalledVersions(
            IsoSettings settings,
            Action<List<string>> setVersions)
        {
            var allVersions = new List<string>
            {
                "2022",
                "2023",
                "2024",
                "2025",
                "2026",
                "2027",
                "2028"
            };

            setVersions(allVersions
                .Where(version =>
                {
                    // ExePath is read while SelectedVersion is switched to the candidate, so the
                    // check relies on ExePath following SelectedVersion; the previous selection is
                    // restored after each candidate.
                    var previousVersion = settings.SelectedVersion;
                    settings.SelectedVersion = version;
                    var isAvailable = File.Exists(settings.ExePath);
                    settings.SelectedVersion = previousVersion;
                    return isAvailable;
                })
                .ToList());

            // setVersions must store the list in settings.Versions, because this check and the
            // selection below read it back.
            if (!settings.Versions.Any())
            {
                Logger.Write("No supported AutoCAD Plant 3D version found.", LogLevel.Warning);
                setVersions(new List<string> { NoInstallationValue });
            }

            // Keeps a selection that is still listed; otherwise picks the first found release, or
            // the sentinel when only that is listed.
            if (!settings.Versions.Contains(settings.SelectedVersion))
                settings.SelectedVersion = settings.Versions.FirstOrDefault() ?? NoInstallationValue;
        }

        internal static string GetExecutablePath(string version)
        {
            // Unknown versions, including NoInstallationValue, give an empty string, for which
            // File.Exists returns false.
            return version switch
            {
                "2022" => @"C:\Program Files\Autodesk\AutoCAD 2022\PLNT3D\PnPIso.exe",
                "2023" => @"C:\Program Files\Autodesk\AutoCAD 2023\PLNT3D\PnPIso.exe",
                "2024" => @"C:\Program Files\Autodesk\AutoCAD 2024\PLNT3D\PnPIso.exe",
                "2025" => @"C:\Program Files\Autodesk\AutoCAD 2025\PLNT3D\PnPIso.exe",
                "2026" => @"C:\Program Files\Autodesk\AutoCAD 2026\PLNT3D\PnPIso.exe",
                "2027" => @"C:\Program Files\Autodesk\AutoCAD 2027\PLNT3D\PnPIso.exe",
                "2028" => @"C:\Program Files\Autodesk\AutoCAD 2028\PLNT3D\PnPIso.exe",
                _ => ""
            };
        }

        internal static string GetRegistryRoot(string version)
        {
            var registryVersion = version switch
            {
                "2022" => @"R24.1\ACAD-5117",
                "2023" => @"R24.2\ACAD-6117",
                "2024" => @"R24.3\ACAD-7117",
                "2025" => @"R25.0\ACAD-8117",
                "2026" => @"R25.1\ACAD-9117",
                "2027" => @"R26.0\ACAD-A117",
                _ => null
            };

            // 2028 has an executable path but no registry mapping, so like any unknown version it
            // yields null here.
            if (registryVersion == null)
                return null;

            // Splits at the last backslash, e.g. R25.0\ACAD-8117 gives base key
            // SOFTWARE\Autodesk\AutoCAD\R25.0 and prefix ACAD-8117:.
            var registryKeySeparatorIndex = registryVersion.LastIndexOf('\\');
            var baseKeyPath = @"SOFTWARE\Autodesk\AutoCAD\" + registryVersion.Substring(0, registryKeySeparatorIndex);
            var productPrefix = registryVersion.Substring(registryKeySeparatorIndex + 1) + ":";

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(baseKeyPath))
                {
                    var profiles = key?
                        .GetSubKeyNames()
                        .Where(name =>
                            name.StartsWith(productPrefix, StringComparison.OrdinalIgnoreCase) &&
                            IsLanguageProfile(name.Substring(productPrefix.Length)))
                        .ToArray() ?? Array.Empty<string>();

                    // Only a single match is accepted, e.g. one subkey ACAD-8117:40A gives
                    // /regroot:SOFTWARE\Autodesk\AutoCAD\R25.0\ACAD-8117:40A; no matches or
                    // several (including a missing base key) log a warning and return null.
                    if (profiles.Length == 1)
                        return "/regroot:" + baseKeyPath + "\\" + profiles[0];

                    Logger.Write(
                        $"Plant 3D registry profile for {version} is ambiguous. ProfilesFound={profiles.Length}.",
                        LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException("Read Plant 3D registry profile for " + version, ex, LogLevel.Error);
            }

            return null;
        }

        private static bool IsLanguageProfile(string suffix)
        {
            // Accepts a suffix of three or four hex digits, so 40A passes while 12G or 12345 do
            // not.
            return suffix.Length >= 3 &&
                   suffix.Length <= 4 &&
                   int.TryParse(suffix, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _);
        }
    }
}
