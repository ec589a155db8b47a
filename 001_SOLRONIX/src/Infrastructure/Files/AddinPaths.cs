/*
 * Where SOLRONIX keeps its files: the host's data directory (AppData\...\SOLRONIX) or, without a
 * host, %AppData%\SOLRONIX, with one sub-directory per Revit version.
 */
using System;
using System.IO;
using SOLRONIX.Application.Integration;

namespace SOLRONIX.Infrastructure.Files
{
    internal static class AddinPaths
    {
        internal static string BaseDirectory
        {
            get
            {
                string hostDirectory = SOLRONIXAccess.Host?.DataDirectory;
                return string.IsNullOrEmpty(hostDirectory)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SOLRONIX")
                    : hostDirectory;
            }
        }

        /// <summary>
        /// AppData\SOLRONIX\&lt;Revit-Version&gt;; without a known version the base directory itself.
        /// </summary>
        internal static string GetVersionDirectory(string revitVersion)
        {
            return string.IsNullOrEmpty(revitVersion) ? BaseDirectory : Path.Combine(BaseDirectory, revitVersion);
        }
    }
}
