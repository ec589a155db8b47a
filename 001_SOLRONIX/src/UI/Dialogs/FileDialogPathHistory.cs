/*
 * Remembers the last folder used for each FileDialogPurpose, in memory for the life of the
 * process, and picks a start folder for the next dialog. Every path is first reduced to an
 * existing directory, and one lock guards the shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SOLRONIX.UI.Dialogs
{
    internal static class FileDialogPathHistory
    {
        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<FileDialogPurpose, string> LastDirectories =
            new Dictionary<FileDialogPurpose, string>();

        /// <summary>
        /// The order is the directory of selectedPath, then the remembered folder if it still
        /// exists, then the directory of fallbackPath, and otherwise an empty string.
        /// </summary>
        internal static string GetInitialDirectory(
            FileDialogPurpose purpose,
            string? selectedPath = null,
            string? fallbackPath = null)
        {
            string? selectedDirectory = GetExistingDirectory(selectedPath);
            if (!string.IsNullOrWhiteSpace(selectedDirectory))
            {
                return selectedDirectory;
            }

            lock (SyncRoot)
            {
                if (LastDirectories.TryGetValue(purpose, out string? remembered) &&
                    Directory.Exists(remembered))
                {
                    return remembered;
                }
            }

            return GetExistingDirectory(fallbackPath) ?? string.Empty;
        }

        internal static void Remember(FileDialogPurpose purpose, string? selectedPath)
        {
            // A file path is stored as its folder, and a path whose folder no longer exists
            // changes nothing.
            string? selectedDirectory = GetExistingDirectory(selectedPath);
            if (string.IsNullOrWhiteSpace(selectedDirectory))
            {
                return;
            }

            lock (SyncRoot)
            {
                LastDirectories[purpose] = selectedDirectory;
            }
        }

        /// <summary>
        /// Returns the path itself when it is a directory, otherwise its parent if that exists. For
        /// a missing "D:\Work\a.pcf" with an existing "D:\Work", the result is "D:\Work". Malformed
        /// paths give null, and other exceptions reach the caller.
        /// </summary>
        private static string? GetExistingDirectory(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                if (Directory.Exists(path))
                {
                    return Path.GetFullPath(path);
                }

                string? parent = Path.GetDirectoryName(path);
                return !string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent)
                    ? Path.GetFullPath(parent)
                    : null;
            }
            catch (Exception ex) when (ex is ArgumentException
                || ex is NotSupportedException
                || ex is PathTooLongException)
            {
                return null;
            }
        }
    }
}
