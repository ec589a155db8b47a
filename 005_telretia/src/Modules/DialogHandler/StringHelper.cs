/*
 * Strips the parts of a message that vary between occurrences, such as paths, file names and
 * numbers, so messages can be compared; it also removes characters that are not allowed in file
 * names.
 */
using System;
using System.Text.RegularExpressions;

namespace telretia.Modules.DialogHandler
{
    internal class StringHelper
    {
        /// <summary>
        /// Removes every character listed by Path.GetInvalidFileNameChars, so "a:b?c" becomes
        /// "abc".
        /// </summary>
        internal static string SanitizeFileName(string input)
        {
            char[] invalids = System.IO.Path.GetInvalidFileNameChars();
            foreach (var character in invalids)
            {
                input = input.Replace(character.ToString(), "");
            }

            return input;
        }

        /// <summary>
        /// The steps run in a fixed order: paths, then file names, then digits, then whitespace.
        /// Digits go last so that numbered file names still match the extension patterns. "Cannot
        /// open C:\a\b.rvt (3 items)" becomes "Cannot open ( items)".
        /// </summary>
        internal static string CleanMessageForMatching(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            var cleanedMessage = input;

            // Remove quoted and unquoted Windows/UNC paths.
            cleanedMessage = Regex.Replace(
                cleanedMessage, @"['""]?(?:[A-Za-z]:\\|\\\\)[^\s""<>|]+['""]?",
                "", RegexOptions.IgnoreCase);

            // Remove quoted or unquoted POSIX-style paths.
            cleanedMessage = Regex.Replace(
                cleanedMessage, @"['""]?(?:/[^/\s""<>|]+)+['""]?",
                "", RegexOptions.IgnoreCase);

            // Remove Revit and common CAD/Office/PDF file references.
            cleanedMessage = Regex.Replace(
                cleanedMessage,
                @"['""]?\b[^\s\\/:""<>\|\[\]]+\.(?:rvt|rfa|rte|rft|nwc|nwd|nwf|dwg|dxf|ifc|sat|skp|txt|csv|xls|xlsx|pdf|jpg|jpeg|png|gif)\b['""]?[.,;:!?)]*",
                "",
                RegexOptions.IgnoreCase);

            // Remove any remaining quoted or unquoted file-like tokens.
            cleanedMessage = Regex.Replace(
                cleanedMessage,
                @"['""]?\b[^\s\\/:""<>\|\[\]]+\.[A-Za-z0-9]{3,5}\b['""]?[.,;:!?)]*",
                "",
                RegexOptions.IgnoreCase);

            // Remove all digits.
            cleanedMessage = Regex.Replace(cleanedMessage, @"\d", "");

            // Normalize whitespace.
            cleanedMessage = Regex.Replace(cleanedMessage, @"\s+", " ").Trim();

            return cleanedMessage;
        }
    }
}
