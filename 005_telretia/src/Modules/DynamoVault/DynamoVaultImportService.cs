/*
 * Imports .dyn graph files into the Revit document as stored records. ImportFromFile applies its
 * checks in a fixed order: extension, strict read and validation, Dynamo version against the
 * current Revit major version, and validity. Then come duplicate content by SHA-256 hash,
 * same-name replacement and Python acceptance. Only after all of them does Import write the record
 * inside one transaction through DynamoVaultStorageService. Every outcome, exceptions included,
 * comes back as a DynamoVaultImportResult status instead of a throw. The version helpers reduce
 * version strings to major or major.minor form so they can be compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using telretia.Core;
using telretia.Core.Helper.Revit;

namespace telretia.Modules.DynamoVault
{
    internal sealed class DynamoVaultImportService
    {
        private readonly DynamoGraphValidator _validator = new DynamoGraphValidator();
        private readonly DynamoVaultStorageService _storageService = new DynamoVaultStorageService();

        public DynamoGraphValidationResult Validate(string dynJson)
        {
            return _validator.Validate(dynJson);
        }

        public string CreateContentHash(string value)
        {
            return CreateSha256(value);
        }

        /// <summary>
        /// The graph's own name wins; otherwise the file name without extension is used, so
        /// "Walls.dyn" becomes "Walls".
        /// </summary>
        public string ResolveGraphName(string filePath, DynamoGraphValidationResult validationResult)
        {
            if (validationResult != null && !string.IsNullOrWhiteSpace(validationResult.Name))
                return validationResult.Name;

            return Path.GetFileNameWithoutExtension(filePath);
        }

        /// <summary>
        /// A replacement keeps the existing record id and storage element; a new import gets a
        /// fresh GUID record id. The content hash is computed from the exact JSON text, so it
        /// matches what CreateContentHash produced for the duplicate check. Failing to start or
        /// commit the transaction throws.
        /// </summary>
        public ElementId Import(
            Document document,
            string filePath,
            string dynJson,
            DynamoGraphValidationResult validationResult,
            string importedBy,
            ElementId existingStorageId = null,
            string existingRecordId = null)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (validationResult == null) throw new ArgumentNullException(nameof(validationResult));

            string name = ResolveGraphName(filePath, validationResult);
            // ImportedUtc uses the round-trip "O" format; node and input summaries are stored as
            // compact JSON from the validation result.
            var record = new DynamoVaultGraphRecord
            {
                RecordId = string.IsNullOrWhiteSpace(existingRecordId)
                    ? Guid.NewGuid().ToString("D")
                    : existingRecordId,
                GraphId = string.IsNullOrWhiteSpace(validationResult.GraphId)
                    ? Guid.NewGuid().ToString("D")
                    : validationResult.GraphId,
                Name = name,
                Description = validationResult.Description,
                SourceFileName = Path.GetFileName(filePath),
                DynJson = dynJson,
                ContentHash = CreateSha256(dynJson),
                DynamoVersion = validationResult.DynamoVersion,
                ImportedBy = importedBy ?? string.Empty,
                ImportedUtc = DateTime.UtcNow.ToString("O"),
                NodeSummaryJson = JsonConvert.SerializeObject(validationResult.Nodes, Formatting.None),
                InputSummaryJson = JsonConvert.SerializeObject(validationResult.Inputs, Formatting.None),
                ContainsPython = validationResult.ContainsPython
            };

            Logger.Write("Importing Dynamo graph into model. Name: " + record.Name +
                         "; GraphId: " + record.GraphId);
            using (var transaction = new Transaction(document, i18n.GetString("DynamoVault.ImportTransactionName")))
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new System.InvalidOperationException("Dynamo graph import transaction could not be started.");

                ElementId storageId = _storageService.Save(
                    document,
                    record,
                    existingStorageId);

                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new System.InvalidOperationException("Dynamo graph import transaction was not committed.");

                Logger.Write("Dynamo graph import committed. GraphId: " + record.GraphId +
                             "; ElementId: " + storageId.ToLongValue());
                return storageId;
            }
        }

        /// <summary>
        /// confirmReplace receives the existing graph, the new name and the file's last-write time;
        /// confirmPython receives the name. A null callback counts as a refusal, so a name clash or
        /// Python content then cancels the import.
        /// </summary>
        public DynamoVaultImportResult ImportFromFile(
            Document document,
            string filePath,
            string importedBy,
            Func<DynamoVaultExistingGraph, string, DateTime, bool> confirmReplace,
            Func<string, bool> confirmPython)
        {
            var importResult = new DynamoVaultImportResult();

            try
            {
                if (document == null)
                    throw new ArgumentNullException(nameof(document));

                // The extension check ignores case, so ".DYN" is accepted; anything else returns
                // InvalidFile before the file is read.
                if (string.IsNullOrWhiteSpace(filePath) ||
                    !string.Equals(Path.GetExtension(filePath), ".dyn", StringComparison.OrdinalIgnoreCase))
                {
                    importResult.Status = DynamoVaultImportStatus.InvalidFile;
                    return importResult;
                }

                Logger.Write("Dynamo graph import started. File: '" + filePath + "'.");
                string dynJson = Core.Helper.TextFileHelper.ReadTextStrictly(filePath);
                DynamoGraphValidationResult validationResult = Validate(dynJson);
                string name = ResolveGraphName(filePath, validationResult);

                importResult.GraphName = name;
                importResult.ValidationResult = validationResult;

                // Runs before the IsValid check, so an incompatible version is reported even for
                // an otherwise invalid graph, with its message appended to the validation errors.
                // An empty allowed set skips the check. Example: graph version "2.19.3" compares
                // as "2.19".
                HashSet<string> allowedDynamoVersions = GetAllowedDynamoVersionsForCurrentRevitMajor();
                string graphDynamoVersion = GetMajorMinorVersion(validationResult.DynamoVersion);
                if (allowedDynamoVersions.Count > 0 &&
                    !allowedDynamoVersions.Contains(graphDynamoVersion))
                {
                    Logger.Write("Dynamo graph import skipped because the Dynamo Core version is not compatible. Allowed: " +
                                 string.Join(", ", allowedDynamoVersions) + "; Graph: " + graphDynamoVersion +
                                 "; Revit: " + Globals.RevitSubVersionNumber, Core.LogLevel.Warning);
                    importResult.Status = DynamoVaultImportStatus.ValidationFailed;
                    validationResult.Errors.Add(i18n.GetString(
                        "DynamoVault.IncompatibleDynamoVersion",
                        graphDynamoVersion,
                        string.Join(", ", allowedDynamoVersions)));
                    return importResult;
                }

                if (!validationResult.IsValid)
                {
                    importResult.Status = DynamoVaultImportStatus.ValidationFailed;
                    return importResult;
                }

                // Identical content under any name stops the import. Because the hash covers the
                // exact text, a whitespace change counts as new content.
                string contentHash = CreateContentHash(dynJson);
                DynamoVaultExistingGraph sameContent = _storageService.FindByContentHash(document, contentHash);
                if (sameContent != null)
                {
                    importResult.Status = DynamoVaultImportStatus.DuplicateContent;
                    importResult.ExistingGraph = sameContent;
                    Logger.Write("Dynamo graph import skipped because the same content hash already exists. Existing name: " +
                                 sameContent.Name);
                    return importResult;
                }

                // Read in local time and used only as information for the replacement
                // confirmation.
                DateTime fileDateModified = File.GetLastWriteTime(filePath);
                DynamoVaultExistingGraph sameName = _storageService.FindByName(document, name);
                ElementId replaceStorageId = null;
                string replaceRecordId = null;

                if (sameName != null)
                {
                    bool replace = confirmReplace != null && confirmReplace(sameName, name, fileDateModified);
                    if (!replace)
                    {
                        importResult.Status = DynamoVaultImportStatus.Cancelled;
                        Logger.Write("Dynamo graph import cancelled because an existing graph with the same name was not replaced. Name: " +
                                     name);
                        return importResult;
                    }

                    replaceStorageId = sameName.StorageId;
                    replaceRecordId = sameName.RecordId;
                }

                // Asked after the replace confirmation, so a user can agree to replace, decline
                // Python, and still end with nothing written.
                if (validationResult.ContainsPython)
                {
                    bool acceptPython = confirmPython != null && confirmPython(name);
                    if (!acceptPython)
                    {
                        importResult.Status = DynamoVaultImportStatus.Cancelled;
                        Logger.Write("Dynamo graph import cancelled because Python code was not accepted.");
                        return importResult;
                    }
                }

                importResult.StorageId = Import(
                    document,
                    filePath,
                    dynJson,
                    validationResult,
                    importedBy,
                    replaceStorageId,
                    replaceRecordId);
                importResult.Status = DynamoVaultImportStatus.Succeeded;
                return importResult;
            }
            catch (Exception exception)
            {
                Logger.Write("Dynamo graph import failed. File: '" + filePath + "'.", Core.LogLevel.Error);
                if (DynamoGraphValidator.IsDataException(exception))
                    DynamoGraphValidator.LogDataFailure(exception, "Dynamo graph import");
                else
                    Logger.Write(exception, Core.LogLevel.Error);
                importResult.Status = DynamoVaultImportStatus.Failed;
                importResult.Exception = exception;
                return importResult;
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes, with null treated as empty text, and returns 64 lowercase hex
        /// characters.
        /// </summary>
        private static string CreateSha256(string value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
                byte[] hash = sha256.ComputeHash(bytes);
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte item in hash)
                    builder.Append(item.ToString("x2"));

                return builder.ToString();
            }
        }

        /// <summary>
        /// The Revit major comes from RevitVersionNumber, or from the sub-version when that is
        /// blank. Every mapping key with the same major contributes its Dynamo version as
        /// major.minor. So keys "2024.1" and "2024.2" both count for Revit 2024.
        /// </summary>
        internal static HashSet<string> GetAllowedDynamoVersionsForCurrentRevitMajor()
        {
            string revitMajor = GetMajorVersion(Globals.RevitVersionNumber);
            if (string.IsNullOrWhiteSpace(revitMajor))
                revitMajor = GetMajorVersion(Globals.RevitSubVersionNumber);

            var allowedVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> compatible in Globals.DynamoCoreByRevitVersion)
            {
                if (!string.Equals(GetMajorVersion(compatible.Key), revitMajor, StringComparison.OrdinalIgnoreCase))
                    continue;

                string major = GetMajorMinorVersion(compatible.Value);
                if (!string.IsNullOrWhiteSpace(major))
                    allowedVersions.Add(major);
            }

            return allowedVersions;
        }

        /// <summary>
        /// Takes the text before the first dot, so "2024.2" gives "2024"; text without a dot comes
        /// back whole, trimmed.
        /// </summary>
        private static string GetMajorVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return string.Empty;
            return version.Trim().Split('.')[0];
        }

        /// <summary>
        /// Needs at least two numeric parts, otherwise it returns empty. "2.19.3" gives "2.19",
        /// "02.05" gives "2.5", and "3" or "x.1" give empty.
        /// </summary>
        internal static string GetMajorMinorVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return string.Empty;
            string[] parts = version.Trim().Split('.');
            if (parts.Length < 2 || !int.TryParse(parts[0], out int major) || !int.TryParse(parts[1], out int minor))
                return string.Empty;

            return $"{major}.{minor}";
        }
    }
}
