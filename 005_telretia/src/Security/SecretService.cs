/*
 * Keeps the service credentials, license key and bearer token as DPAPI-protected files in a ".lic"
 * folder under the add-in directory. EnsureBootstrapped compares the credentials embedded in the
 * assembly with the stored copy. Whenever the stored copy is missing or differs, it rewrites that
 * copy and deletes the bearer token, so a token issued under other credentials is not reused.
 * Loads return null only when the file does not exist and wrap every other failure in IOException.
 * Plain bytes are cleared after each protect or unprotect.
 */
using Newtonsoft.Json;
using telretia.Core;
using telretia.Core.Helper;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace telretia.Security
{
    // Loads credentials from the embedded [assembly]Creds.txt file at first run
    // and stores them encrypted under the add-in data directory.
    internal sealed class SecretService
    {
        /// <summary>
        /// Holds the encrypted JSON of the three credential parts; its folder is also the one
        /// EnsureDirectory creates for the key and token files.
        /// </summary>
        private readonly string _credsFilePath;
        private readonly string _licenseKeyFilePath;
        private readonly string _bearerTokenFilePath;
        /// <summary>
        /// Defaults to LocalMachine, which lets any account on this machine unprotect the files;
        /// CurrentUser would bind them to one Windows account.
        /// </summary>
        private readonly DataProtectionScope _scope;

        internal SecretService(
            string addinBaseDirectory,
            DataProtectionScope scope = DataProtectionScope.LocalMachine)
        {
            string securityDirectory = Path.Combine(addinBaseDirectory, ".lic");
            _credsFilePath = Path.Combine(securityDirectory, "Creds.dat");
            _licenseKeyFilePath = Path.Combine(securityDirectory, "License.key");
            _bearerTokenFilePath = Path.Combine(securityDirectory, "License.token");
            _scope = scope;
        }

        /// <summary>
        /// Logs and returns without touching the stored files when no usable credentials are
        /// embedded.
        /// </summary>
        internal void EnsureBootstrapped()
        {
            EnsureDirectory();

            CredsDto embeddedCreds = LoadEmbeddedCreds();

            if (embeddedCreds == null)
            {
                Logger.Write(
                    "Failed to load creds from embedded resource.",
                    LogLevel.Error);
                return;
            }

            // A corrupt or undecryptable stored file makes TryLoadCreds throw IOException, which
            // leaves this method before anything is overwritten.
            CredsDto storedCreds = TryLoadCreds();

            if (storedCreds == null)
            {
                Logger.Write(
                    "Encrypted creds missing. Bootstrapping from embedded resource.",
                    LogLevel.Info);

                SaveCredsEncrypted(embeddedCreds);
                // Deletes the token because credentials newly written from the embedded copy
                // replace any set the token may have been issued under.
                DeleteBearerTokenIfExists();

                Logger.Write(
                    "Embedded creds imported and encrypted.",
                    LogLevel.Info);

                return;
            }

            // Trims each part before comparing, so extra spaces in either copy do not force a
            // rewrite.
            if (AreCredsEqual(storedCreds, embeddedCreds))
            {
                Logger.Write(
                    "Encrypted creds match embedded Creds.txt.",
                    LogLevel.Debug);
                return;
            }

            Logger.Write(
                "Encrypted configuration differs from the embedded configuration; publishing the update before invalidating dependent state.",
                LogLevel.Warning);

            // Saves the credentials before deleting the token, so if the save throws, the old
            // token stays alongside the old credentials.
            SaveCredsEncrypted(embeddedCreds);
            DeleteBearerTokenIfExists();

            Logger.Write(
                "Encrypted creds recreated from embedded Creds.txt.",
                LogLevel.Info);
        }

        /// <summary>
        /// Treats invalid input on either side as a difference, which makes the caller rewrite the
        /// stored copy.
        /// </summary>
        private bool AreCredsEqual(CredsDto first, CredsDto second)
        {
            if (!IsValidCreds(first) || !IsValidCreds(second))
            {
                return false;
            }

            return string.Equals(
                       NormalizeCredentialPart(first.Url),
                       NormalizeCredentialPart(second.Url),
                       StringComparison.Ordinal) &&
                   string.Equals(
                       NormalizeCredentialPart(first.ApiKey),
                       NormalizeCredentialPart(second.ApiKey),
                       StringComparison.Ordinal) &&
                   string.Equals(
                       NormalizeCredentialPart(first.Secret),
                       NormalizeCredentialPart(second.Secret),
                       StringComparison.Ordinal);
        }

        private string NormalizeCredentialPart(string value)
        {
            return value?.Trim() ?? string.Empty;
        }

        internal CredsDto TryLoadCreds()
        {
            try
            {
                byte[] protectedBytes = TextFileHelper.ReadBytesLocked(_credsFilePath);
                // Passes no optional entropy, so only the scope binds the data and Protect and
                // Unprotect must use the same scope.
                byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, null, _scope);

                try
                {
                    string json = Encoding.UTF8.GetString(plainBytes);
                    CredsDto creds = JsonConvert.DeserializeObject<CredsDto>(json);

                    // Treats a decryptable file with a missing part like corrupt data: it surfaces
                    // as IOException, not as null.
                    if (!IsValidCreds(creds))
                    {
                        throw new InvalidDataException("Decrypted configuration is invalid.");
                    }

                    return creds;
                }
                finally
                {
                    // Clears the decrypted bytes even when deserialization throws.
                    Array.Clear(plainBytes, 0, plainBytes.Length);
                }
            }
            catch (FileNotFoundException)
            {
                // Returns null only when the file is missing, which means nothing is stored yet.
                return null;
            }
            catch (Exception ex)
            {
                // Wraps every other exception, including the InvalidDataException above, keeping
                // the original as the inner exception.
                throw new IOException(
                    "Protected configuration could not be read. Existing files were retained; initialization was stopped.",
                    ex);
            }
        }

        /// <summary>
        /// Returns the trimmed key, or null when no key file exists.
        /// </summary>
        internal string TryLoadLicenseKey()
        {
            return TryLoadProtectedString(_licenseKeyFilePath, "license key");
        }

        /// <summary>
        /// Ignores a null or blank key: nothing is saved and the existing file is not removed.
        /// </summary>
        internal void SaveLicenseKey(string licenseKey)
        {
            SaveProtectedString(_licenseKeyFilePath, licenseKey, "license key");
        }

        internal void DeleteLicenseKeyIfExists()
        {
            DeleteProtectedFileIfExists(_licenseKeyFilePath, "Stored license key deleted.");
        }

        internal string TryLoadBearerToken()
        {
            return TryLoadProtectedString(_bearerTokenFilePath, "bearer token");
        }

        internal void SaveBearerToken(string bearerToken)
        {
            SaveProtectedString(_bearerTokenFilePath, bearerToken, "bearer token");
        }

        internal void DeleteBearerTokenIfExists()
        {
            DeleteProtectedFileIfExists(_bearerTokenFilePath, "Stored bearer token deleted.");
        }

        private CredsDto LoadEmbeddedCreds()
        {
            try
            {
                Assembly assembly = typeof(SecretService).Assembly;

                // Takes the first resource whose name ends with "Creds.txt", ignoring case, so the
                // namespace or folder prefix of the resource name does not matter.
                string resourceName = assembly
                    .GetManifestResourceNames()
                    .FirstOrDefault(name =>
                        name.EndsWith(
                            "Creds.txt",
                            StringComparison.OrdinalIgnoreCase));

                if (resourceName == null)
                {
                    Logger.Write(
                        "No embedded Creds.txt found in this assembly.",
                        LogLevel.Error);
                    return null;
                }

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Logger.Write(
                            "Embedded Creds.txt stream could not be opened.",
                            LogLevel.Error);
                        return null;
                    }

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string text = reader.ReadToEnd();
                        return ParseEmbeddedCredsText(text);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs any failure here and returns null, so EnsureBootstrapped stops without
                // touching the stored files.
                Logger.Write(ex, LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Reads lines of the form "URL: value", "KEY: value" and "SEC: value" with
        /// case-insensitive prefixes; for "key:  abc " the four-character prefix is cut and the
        /// rest trimmed to "abc".
        /// </summary>
        private CredsDto ParseEmbeddedCredsText(string text)
        {
            try
            {
                string url = null;
                string apiKey = null;
                string secret = null;

                // Splitting on '\n' alone is enough, because Trim removes the '\r' left by Windows
                // line endings.
                string[] lines = text.Split('\n');

                for (int index = 0; index < lines.Length; index++)
                {
                    string line = lines[index]?.Trim();

                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // A later line with the same prefix overwrites an earlier one until all three
                    // parts are found; lines with other prefixes are skipped.
                    if (line.StartsWith("URL:", StringComparison.OrdinalIgnoreCase))
                    {
                        url = line.Substring(4).Trim();
                    }
                    else if (line.StartsWith("KEY:", StringComparison.OrdinalIgnoreCase))
                    {
                        apiKey = line.Substring(4).Trim();
                    }
                    else if (line.StartsWith("SEC:", StringComparison.OrdinalIgnoreCase))
                    {
                        secret = line.Substring(4).Trim();
                    }

                    // Stops at the first line where all three parts are non-blank, so later lines
                    // are not read.
                    if (!string.IsNullOrWhiteSpace(url) &&
                        !string.IsNullOrWhiteSpace(apiKey) &&
                        !string.IsNullOrWhiteSpace(secret))
                    {
                        break;
                    }
                }

                CredsDto creds = new CredsDto
                {
                    Url = url,
                    ApiKey = apiKey,
                    Secret = secret
                };

                // Returns null when any part is missing, which EnsureBootstrapped reports as a
                // load failure.
                if (!IsValidCreds(creds))
                {
                    return null;
                }

                return creds;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Rejects incomplete credentials with InvalidDataException before anything is written.
        /// </summary>
        private void SaveCredsEncrypted(CredsDto creds)
        {
            if (!IsValidCreds(creds))
            {
                throw new InvalidDataException("Creds are invalid.");
            }

            EnsureDirectory();

            // Serializes with the JsonProperty names of CredsDto, which TryLoadCreds needs to read
            // the file back.
            string json = JsonConvert.SerializeObject(creds);
            byte[] plainBytes = Encoding.UTF8.GetBytes(json);

            try
            {
                byte[] protectedBytes = ProtectedData.Protect(plainBytes, null, _scope);

                TextFileHelper.WriteBytesAtomically(
                    _credsFilePath,
                    protectedBytes,
                    createBackup: true);
            }
            finally
            {
                Array.Clear(plainBytes, 0, plainBytes.Length);
            }

            Logger.Write("Encrypted creds written.", LogLevel.Debug);
        }

        /// <summary>
        /// Serves both the license key and the token: it returns trimmed text, null when the file
        /// is absent, and IOException for anything else, such as data that cannot be unprotected
        /// under this scope.
        /// </summary>
        private string TryLoadProtectedString(string filePath, string valueName)
        {
            try
            {
                byte[] protectedBytes = TextFileHelper.ReadBytesLocked(filePath);
                byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, null, _scope);

                try
                {
                    // Trims to match SaveProtectedString, which also stores the trimmed value.
                    return Encoding.UTF8.GetString(plainBytes)?.Trim();
                }
                finally
                {
                    Array.Clear(plainBytes, 0, plainBytes.Length);
                }
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (Exception ex)
            {
                throw new IOException(
                    "Protected " + valueName + " could not be read. Existing data was retained.",
                    ex);
            }
        }

        /// <summary>
        /// Returns silently on a blank value, so saving an empty token never clears a stored one;
        /// only the delete methods remove files.
        /// </summary>
        private void SaveProtectedString(string filePath, string value, string valueName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            try
            {
                EnsureDirectory();

                byte[] plainBytes = Encoding.UTF8.GetBytes(value.Trim());

                try
                {
                    byte[] protectedBytes = ProtectedData.Protect(
                        plainBytes,
                        null,
                        _scope);

                    TextFileHelper.WriteBytesAtomically(
                        filePath,
                        protectedBytes,
                        createBackup: true);
                }
                finally
                {
                    Array.Clear(plainBytes, 0, plainBytes.Length);
                }

                Logger.Write(valueName + " saved encrypted.", LogLevel.Debug);
            }
            catch (Exception ex)
            {
                // Turns any failure, encryption errors included, into IOException carrying the
                // cause.
                throw new IOException(
                    "Protected " + valueName + " could not be saved. The existing file or its recovery copy was retained.",
                    ex);
            }
        }

        /// <summary>
        /// Logs the message after every call that returns, whether or not a file was there.
        /// </summary>
        private void DeleteProtectedFileIfExists(string filePath, string logMessage)
        {
            TextFileHelper.DeleteFileAtomically(filePath);

            Logger.Write(logMessage, LogLevel.Debug);
        }

        /// <summary>
        /// Requires all three parts to be non-blank; whitespace-only counts as missing.
        /// </summary>
        private bool IsValidCreds(CredsDto creds)
        {
            return creds != null &&
                   !string.IsNullOrWhiteSpace(creds.Url) &&
                   !string.IsNullOrWhiteSpace(creds.ApiKey) &&
                   !string.IsNullOrWhiteSpace(creds.Secret);
        }

        /// <summary>
        /// Creates the ".lic" folder shared by all three files; CreateDirectory also builds any
        /// missing parent folders.
        /// </summary>
        private void EnsureDirectory()
        {
            string directory = Path.GetDirectoryName(_credsFilePath);

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Gives the JSON shape of the stored credentials; the snake_case names fix the file
        /// format, so renaming them would make existing files load with null parts and fail
        /// validation.
        /// </summary>
        internal sealed class CredsDto
        {
            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("api_key")]
            public string ApiKey { get; set; }

            [JsonProperty("secret")]
            public string Secret { get; set; }
        }
    }
}
