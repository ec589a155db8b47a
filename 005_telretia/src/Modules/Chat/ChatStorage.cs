/*
 * Persists chat data under the add-in settings directory, with one JSON file per chat named by its
 * identifier and one encrypted connection file, and appends practice transcripts to a text file on
 * the user's Desktop. Every write goes through TextFileHelper.UpdateFileAtomically with a callback
 * that receives the file's current text and returns its replacement. Loads record a SHA-256
 * fingerprint of the exact text read on the returned object. Saves and deletes compare the current
 * file with that fingerprint and throw a conflict exception instead of touching a file changed
 * elsewhere. A successful save stores the fingerprint of what it wrote, so the same object can be
 * saved again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using telretia.Core;
using telretia.Core.Helper;

namespace telretia.Modules.Chat
{
    /// <summary>Reads and writes local chat history with atomic replacements.</summary>
    internal static class ChatStorage
    {
        /// <summary>
        /// Native known-folder lookup; the returned string buffer belongs to the caller and is
        /// freed in GetSimulationDirectory.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(ref Guid folderId, uint flags, IntPtr token, out IntPtr path);

        /// <summary>Directory for local history.</summary>
        private static string DirectoryPath
            => Path.Combine(Globals.AddinSettingsDirectory, "Chat");

        /// <summary>File with locally encrypted connection settings.</summary>
        private static string CredentialsPath
            => Path.Combine(DirectoryPath, "Connection.dat");

        /// <summary>Returns the Desktop path of a chat's simulation file.</summary>
        internal static string GetSimulationPath(string sessionId)
        {
            // Only a parseable GUID reaches the path, and it is re-rendered in D format, so the
            // file name never contains raw caller text such as path separators.
            if (!Guid.TryParse(sessionId, out Guid parsedSessionId))
                throw new InvalidDataException("Invalid chat simulation session identifier.");

            // The Desktop directory is resolved on the first call and cached in
            // _simulationDirectory for all later calls.
            string directory = _simulationDirectory ?? (_simulationDirectory = GetSimulationDirectory());
            string path = Path.Combine(
                directory,
                "RevitToolboX-Chat-" + parsedSessionId.ToString("D") + ".txt");
            // An existing file under the first name is kept; otherwise the second name is used,
            // which is also the name a brand-new transcript gets.
            if (!File.Exists(path))
                return Path.Combine(
                    directory,
                    "RX-Toolbox-Chat-" + parsedSessionId.ToString("D") + ".txt");
            return path;
        }

        /// <summary>Returns the user's Desktop directory regardless of OneDrive folder redirection.</summary>
        private static string GetSimulationDirectory()
        {
            IntPtr path = IntPtr.Zero;
            try
            {
                Guid desktopId = new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
                // A failing HRESULT becomes an exception here, and the finally block still frees
                // any returned buffer.
                Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(
                    ref desktopId,
                    0,
                    IntPtr.Zero,
                    out path));
                // The buffer is copied into a managed string before it is freed below.
                return Marshal.PtrToStringUni(path);
            }
            finally
            {
                if (path != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(path);
            }
        }
        private static string _simulationDirectory;

        /// <summary>Appends one local turn and returns the actual Desktop file path.</summary>
        internal static string AppendSimulation(string sessionId, string content)
        {
            string path = GetSimulationPath(sessionId);
            // Line endings are normalized in this order so that "a\r\nb" and "a\nb" both become a,
            // NewLine, b; replacing "\n" first would turn "\r\n" into "\r" plus NewLine.
            string turn = new System.Text.StringBuilder()
                .AppendLine("==================== TURN ====================")
                .AppendLine("Session ID: " + sessionId)
                .AppendLine(content.Replace("\r\n", "\n").Replace("\n", Environment.NewLine))
                .AppendLine().ToString();
            // A null current text is treated as empty, so the first turn yields a file holding
            // just that turn.
            TextFileHelper.UpdateFileAtomically(path, current => (current ?? string.Empty) + turn);
            return path;
        }

        /// <summary>Loads and decrypts the local connection settings.</summary>
        internal static ChatCredentials LoadCredentials()
        {
            Directory.CreateDirectory(DirectoryPath);
            string stored;
            // A missing file is not an error: it yields default credentials with an empty URL and
            // bearer, which IsSimulation treats as no bridge, and a null StoredFingerprint.
            try { stored = TextFileHelper.ReadFile(CredentialsPath, true); }
            catch (FileNotFoundException) { return new ChatCredentials(); }

            // Any other failure, such as bad Base64, data protected for another Windows user or
            // invalid JSON, propagates to the caller.
            byte[] encrypted = Convert.FromBase64String(stored);
            byte[] payload = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            try
            {
                ChatCredentials credentials = JsonConvert.DeserializeObject<ChatCredentials>(
                    Encoding.UTF8.GetString(payload)) ?? throw new InvalidDataException("Invalid chat credentials.");
                // The fingerprint covers the stored Base64 text, not the decrypted JSON, because
                // SaveCredentials compares it with the raw file text.
                credentials.StoredFingerprint = Fingerprint(stored);
                return credentials;
            }
            finally
            {
                // The plaintext JSON bytes are zeroed whether or not deserialization succeeds.
                Array.Clear(payload, 0, payload.Length);
            }
        }

        /// <summary>Encrypts and atomically replaces local connection settings.</summary>
        internal static void SaveCredentials(ChatCredentials credentials)
        {
            byte[] payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(credentials));
            try
            {
                // Encryption happens once, outside the callback, so the text written is exactly
                // the text fingerprinted afterwards.
                string encrypted = Convert.ToBase64String(
                    ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser));
                TextFileHelper.UpdateFileAtomically(CredentialsPath, current =>
                {
                    // The file must still be what LoadCredentials read or this object last wrote;
                    // a null fingerprint from a missing file matches only a null current text.
                    if (Fingerprint(current) != credentials.StoredFingerprint)
                        throw new CredentialsConflictException();
                    return encrypted;
                });
                // Updating the fingerprint only after a successful write lets the same object be
                // saved again without a false conflict.
                credentials.StoredFingerprint = Fingerprint(encrypted);
            }
            finally { Array.Clear(payload, 0, payload.Length); }
        }

        /// <summary>Loads readable chats. Unreadable files are never deleted or overwritten.</summary>
        internal static List<ChatSession> LoadSessions(out bool hasErrors)
        {
            hasErrors = false;
            List<ChatSession> sessions = new List<ChatSession>();
            List<string> unreadableFiles = new List<string>();
            Exception firstException = null;
            // With no directory there is nothing to load, and hasErrors stays false.
            if (!Directory.Exists(DirectoryPath)) return sessions;

            // Each file is validated on its own, so one bad file does not stop the others from
            // loading.
            foreach (string file in Directory.GetFiles(DirectoryPath, "*.json"))
            {
                try
                {
                    string json = TextFileHelper.ReadFile(file, true);
                    var session = JsonConvert.DeserializeObject<ChatSession>(json);
                    // Accepted only when SessionId is a GUID whose D form equals the file name,
                    // Messages is non-null and every message has content and the role user or
                    // assistant; a file named with uppercase hex fails, since the D form is
                    // lowercase.
                    if (session == null || !Guid.TryParse(session.SessionId, out Guid parsed) ||
                        Path.GetFileNameWithoutExtension(file) != parsed.ToString("D") ||
                        session.Messages == null || session.Messages.Any(item =>
                            item == null || item.Content == null ||
                            (item.Role != "user" && item.Role != "assistant")))
                        throw new InvalidDataException("Invalid chat history.");
                    // Only the last message may be pending, and only when it is a user message:
                    // [user, assistant] with the assistant pending is rejected, [assistant, user]
                    // with the user pending is accepted.
                    if (session.Messages.Take(Math.Max(0, session.Messages.Count - 1)).Any(item => item.IsPending) ||
                        ((session.Messages.LastOrDefault()?.IsPending == true) && session.Messages.Last().Role != "user"))
                        throw new InvalidDataException("Invalid pending chat message.");
                    // Fingerprinting the exact text read lets SaveSession and DeleteSession detect
                    // any later change to the file.
                    session.StoredFingerprint = Fingerprint(json);
                    sessions.Add(session);
                }
                catch (Exception ex)
                {
                    // Failures are only collected; the file itself is left on disk untouched.
                    hasErrors = true;
                    unreadableFiles.Add(Path.GetFileName(file));
                    if (firstException == null)
                        firstException = ex;
                }
            }
            if (hasErrors)
            {
                Logger.Write(
                    $"Chat history loaded with unreadable files. Loaded: {sessions.Count}; failed: {unreadableFiles.Count}; first files: {string.Join(", ", unreadableFiles.Take(8))}. Existing files were retained.",
                    LogLevel.Warning);
                // For JSON errors only the type and HRESULT are logged, because such exception
                // text can quote chat content; other exceptions are logged whole.
                if (firstException is JsonException)
                    Logger.Write(
                        $"First history parsing failure: {firstException.GetType().FullName}; HRESULT: 0x{firstException.HResult:X8}. History contents omitted.",
                        LogLevel.Warning);
                else
                    Logger.Write(firstException, LogLevel.Warning);
            }
            // Newest chats come first.
            return sessions
                .OrderByDescending(item => item.UpdatedUtc)
                .ToList();
        }

        /// <summary>Saves a chat history and records its fingerprint on the object.</summary>
        internal static void SaveSession(ChatSession session)
        {
            if (!Guid.TryParse(session.SessionId, out Guid sessionId))
                throw new InvalidDataException("Invalid chat session identifier.");
            DateTime previousUpdatedUtc = session.UpdatedUtc;
            // The new timestamp is set before serializing so that the saved JSON carries it.
            session.UpdatedUtc = DateTime.UtcNow;
            try
            {
                string json = JsonConvert.SerializeObject(session, Formatting.Indented);
                TextFileHelper.UpdateFileAtomically(
                    Path.Combine(DirectoryPath, sessionId.ToString("D") + ".json"),
                    current =>
                    {
                        // A file whose text no longer matches, including one removed after loading
                        // whose current text is null, raises SessionConflictException and is left
                        // as it is.
                        if (Fingerprint(current) != session.StoredFingerprint)
                            throw new SessionConflictException();
                        return json;
                    });
                session.StoredFingerprint = Fingerprint(json);
            }
            catch
            {
                // On any failure the previous timestamp is restored so the object again matches
                // what is on disk.
                session.UpdatedUtc = previousUpdatedUtc;
                throw;
            }
        }

        /// <summary>Atomically deletes a chat file only when it still matches the loaded chat.</summary>
        internal static void DeleteSession(ChatSession session)
        {
            if (!Guid.TryParse(session.SessionId, out Guid sessionId))
                throw new InvalidDataException("Invalid chat session identifier.");
            string path = Path.Combine(DirectoryPath, sessionId.ToString("D") + ".json");
            TextFileHelper.UpdateFileAtomically(path, current =>
            {
                // Unlike SaveSession, a null current text is not a conflict, so deleting a chat
                // whose file is already gone does not throw.
                if (current != null && Fingerprint(current) != session.StoredFingerprint)
                    throw new SessionConflictException();
                // The file is deleted inside the callback, only after the fingerprint check
                // passes.
                File.Delete(path);
                return null;
            });
        }

        /// <summary>Creates a short-lived content fingerprint without retaining its source text.</summary>
        private static string Fingerprint(string json)
        {
            // Null maps to null, so a null current text and a never-saved object compare equal.
            if (json == null)
                return null;
            // Returns the Base64 form of the SHA-256 hash of the UTF-8 bytes, always 44 characters
            // long.
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>Signals that another process changed the chat after it was loaded.</summary>
        internal sealed class SessionConflictException : IOException
        {
            /// <summary>Initializes the exception.</summary>
            internal SessionConflictException()
                : base("Chat history changed or was removed after loading. The existing file was not overwritten.")
            { }
        }

        /// <summary>Signals that another process changed the settings after they were loaded.</summary>
        internal sealed class CredentialsConflictException : IOException
        {
            /// <summary>Initializes the exception.</summary>
            internal CredentialsConflictException()
                : base("Chat connection settings changed after loading. The existing file was not overwritten.")
            { }
        }
    }
}
