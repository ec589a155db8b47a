/*
 * Places snapshot storage on disk at Databases/<projectGuid>/<modelGuid>_<title> under the module
 * directory. The model's cloud GUID serves as its identity. Folders are found by their GUID
 * prefix, so renaming a model reuses its existing folder instead of creating a new one. Listing
 * snapshots is passed to DocumentEditHistoryDatabase; when listing throws, the failure is logged
 * and an empty list is returned.
 */
using Autodesk.Revit.DB;
using telretia.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace telretia.Modules.DocumentEditHistory
{
    internal static partial class DocumentEditHistoryService
    {
        private const string DatabaseFolderName = "Databases";

        /// <summary>
        /// The model GUID in "D" format, which stays the same when the document is renamed.
        /// </summary>
        internal static string GetDocumentIdentity(Document document)
        {
            return document.GetCloudModelPath().GetModelGUID().ToString("D");
        }

        /// <summary>
        /// Creates folders as a side effect. The project folder is named by its GUID alone, because
        /// an empty display name is passed, while the model folder also carries the sanitised
        /// title.
        /// </summary>
        internal static string GetSnapshotDirectoryForDocument(Document document)
        {
            var cloudModelPath = document.GetCloudModelPath();
            var projectDirectory = GetOrCreateGuidFolder(Path.Combine(Globals.ModuleDirectory_DocumentEditHistory,
                    DatabaseFolderName),
                cloudModelPath.GetProjectGUID(),
                string.Empty);

            return GetOrCreateGuidFolder(projectDirectory,
                cloudModelPath.GetModelGUID(),
                document.Title);
        }

        /// <summary>
        /// Never lets a listing exception escape. The failure is logged and an empty list is
        /// returned.
        /// </summary>
        internal static IReadOnlyList<DocumentEditHistorySnapshotInfo> GetSnapshotInfos(
            string directory,
            string identity)
        {
            try
            {
                return DocumentEditHistoryDatabase.GetSnapshotInfos(directory,
                    identity);
            }
            catch (Exception ex)
            {
                Logger.Write(
                    message: "Document history snapshots could not be listed. Folder: '" + directory + "'.",
                    level: LogLevel.Warning);
                Logger.Write(
                    message: ex,
                    level: LogLevel.Warning);
                return new List<DocumentEditHistorySnapshotInfo>();
            }
        }

        /// <summary>
        /// Returns the first existing child whose name starts with the GUID. For example,
        /// "guid_Tower A" is reused even when the title is now "Tower B". A new folder is created
        /// only when no child matches.
        /// </summary>
        private static string GetOrCreateGuidFolder(
            string parentDirectory,
            Guid identifier,
            string displayName)
        {
            Directory.CreateDirectory(parentDirectory);
            var guidText = identifier.ToString("D")
                                     .ToLowerInvariant();

            var existingDirectory = Directory.GetDirectories(parentDirectory)
                                             .FirstOrDefault(directory => IsGuidFolder(directory,
                                                  guidText));

            if (!string.IsNullOrWhiteSpace(existingDirectory))
                return existingDirectory;

            var folderName = string.IsNullOrWhiteSpace(displayName)
                ? guidText
                : guidText + "_" + SanitizePathPart(displayName);

            var path = Path.Combine(parentDirectory, folderName);

            Directory.CreateDirectory(path);

            return path;
        }

        /// <summary>
        /// 36 is the length of a GUID in "D" format. The name must be exactly the GUID or the GUID
        /// followed by '_', so "guid_Old" matches but "guidX" does not. The comparison ignores
        /// case.
        /// </summary>
        private static bool IsGuidFolder(string directory, string guidText)
        {
            var name = Path.GetFileName(directory) ?? string.Empty;

            return name.Length >= 36 && (name.Length == 36 || name[36] == '_') && string.Equals(name.Substring(0, 36),
                guidText,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the value, replaces invalid file-name characters with '_', strips trailing dots
        /// and spaces, and cuts the result to 120 characters. For example, "Tower: A." becomes
        /// "Tower_ A". A result that is blank becomes "unnamed".
        /// </summary>
        private static string SanitizePathPart(string value)
        {
            var sanitized = new string(value.Trim()
                 .Select(c => Path.GetInvalidFileNameChars()
                                  .Contains(c)
                      ? '_'
                      : c)
                 .ToArray())
                 .TrimEnd('.', ' ');

            if (sanitized.Length > 120)
                sanitized = sanitized.Substring(0, 120)
                     .TrimEnd('.', ' ');

            return string.IsNullOrWhiteSpace(sanitized) ? "unnamed" : sanitized;
        }
    }
}
