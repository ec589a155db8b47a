/*
 * Helpers that turn export items into names that are valid as file names.
 */
using SOLRONIX.Features.Spools.Models;
using System.IO;
using System.Text.RegularExpressions;

namespace SOLRONIX.Features.Isometrics.Services
{
    internal static class IsoExportNaming
    {
        /// <summary>
        /// Blank input becomes "Export". Every character invalid in a file name becomes "_", so
        /// "a/b" gives "a_b".
        /// </summary>
        public static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                value = "Export";
            }
            string invalidChars = new string(Path.GetInvalidFileNameChars());
            string pattern = "[" + Regex.Escape(invalidChars) + "]";
            return Regex.Replace(value, pattern, "_");
        }

        /// <summary>
        /// Spools and sub-spools give their Name. Anything else, including null, gives "Export".
        /// </summary>
        public static string GetItemName(object item)
        {
            return item is SpoolElement spool
                   ? spool.Name
                   : item is SubSpoolElement subSpool
                       ? subSpool.Name
                       : "Export";
        }
    }
}
