/*
 * Loads the single shared IsoSettings the first time the class is used, then repairs contradictory
 * flag pairs so that exactly one coordinate system and one north option are set. Each repair is
 * saved straight away. Any exception is logged instead of thrown.
 */
using SOLRONIX.Configuration.Storage;
using SOLRONIX.Infrastructure.Files;
using SOLRONIX.Infrastructure.Logging;
using System;

namespace SOLRONIX.Configuration
{
    public static class SettingsManager
    {
        public static string RootPath { get; private set; }

        public static IsoSettings Iso { get; private set; }

        static SettingsManager()
        {
            Reload();
        }
        internal static void Reload()
        {
            // Assigned before loading because IsoSettings builds its file path from RootPath.
            RootPath = FileManager.Instance.ConfigsFolder;
            try
            {
                Logger.Write("Loading configurations...");

                Iso = SettingsFileStore.Load<IsoSettings>(new IsoSettings().GetSettingsFilePath());

                // If both flags are on or both are off, the internal system wins. The Save call is
                // skipped by the store when the settings are read-only.
                if (Iso.InternalCoordinateSystem == Iso.SharedCoordinateSystem)
                {
                    Iso.InternalCoordinateSystem = true;
                    Iso.SharedCoordinateSystem = false;
                    Iso.Save();
                }

                // The same repair for north: project north wins when both flags are equal.
                if (Iso.ProjectNorth == Iso.TrueNorth)
                {
                    Iso.ProjectNorth = true;
                    Iso.TrueNorth = false;
                    Iso.Save();
                }

            }
            catch (Exception ex)
            {
                Logger.Write(ex);
            }

        }
    }
}
