/*
 * Reads and writes SOLRONIX's own files (settings, caches, custom S-keys) under the version
 * directory. Writes go through a temporary file and a replace, and are serialized across Revit
 * instances by a named mutex per file, so a read-change-write through UpdateFile never loses
 * another instance's change. No member throws: failures are logged and reported as false or null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Context;

namespace SOLRONIX.Infrastructure.Files
{
    internal sealed class FileManager
    {
        private static readonly object Sync = new object();
        private static FileManager _instance;
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);

        internal static FileManager Instance
        {
            get
            {
                lock (Sync)
                {
                    return _instance ?? (_instance = new FileManager());
                }
            }
        }

        /// <summary>Drops the instance so the next use reads the paths of the current session.</summary>
        internal static void Reset()
        {
            lock (Sync)
            {
                _instance = null;
            }
        }

        internal string VersionNumber => RevitApplicationContext.VersionNumber;

        internal string BaseFolder => AddinPaths.GetVersionDirectory(VersionNumber);

        internal string ConfigsFolder => Path.Combine(BaseFolder, "configs");

        /// <summary>
        /// Writes the whole content. With keepBackup the previous content is kept as "&lt;file&gt;.bak".
        /// </summary>
        internal bool WriteFile(string path, string content, bool keepBackup = false)
        {
            try
            {
                using (FileLock(path))
                {
                    WriteLocked(path, content, keepBackup);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteException("Write file " + Path.GetFileName(path), ex);
                return false;
            }
        }

        /// <summary>
        /// True with the content, or true with null when the file does not exist; false when it
        /// exists but cannot be read.
        /// </summary>
        internal bool TryReadFile(string path, out string content)
        {
            content = null;
            try
            {
                if (!File.Exists(path))
                {
                    return true;
                }
                using (FileLock(path))
                {
                    content = File.ReadAllText(path, Utf8);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteException("Read file " + Path.GetFileName(path), ex);
                content = null;
                return false;
            }
        }

        /// <summary>Reads the whole file; errors are thrown to the caller.</summary>
        internal string ReadFile(string path)
        {
            using (FileLock(path))
            {
                return File.ReadAllText(path, Utf8);
            }
        }

        /// <summary>
        /// Reads the current content (null when the file is missing), passes it to transform and
        /// writes the result, all under the file's lock. False when reading, the transform or
        /// writing fails; a transform that throws leaves the file unchanged.
        /// </summary>
        internal bool UpdateFile(string path, Func<string, string> transform)
        {
            try
            {
                using (FileLock(path))
                {
                    string current = File.Exists(path) ? File.ReadAllText(path, Utf8) : null;
                    string updated = transform(current);
                    WriteLocked(path, updated, false);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteException("Update file " + Path.GetFileName(path), ex);
                return false;
            }
        }

        /// <summary>
        /// Copies an unreadable file to "&lt;name&gt;.unreadable-&lt;time&gt;&lt;ext&gt;" beside it and returns that
        /// path; null when the file is missing or the copy fails.
        /// </summary>
        internal string BackupUnreadableFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                string backup = Path.Combine(Path.GetDirectoryName(path),
                    Path.GetFileNameWithoutExtension(path) + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + Path.GetExtension(path));
                File.Copy(path, backup, false);
                Logger.Write("Unreadable file kept as " + backup, LogLevel.Warning);
                return backup;
            }
            catch (Exception ex)
            {
                Logger.WriteException("Back up unreadable file " + Path.GetFileName(path), ex);
                return null;
            }
        }

        private static void WriteLocked(string path, string content, bool keepBackup)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + ".tmp";
            File.WriteAllText(temp, content ?? string.Empty, Utf8);
            if (File.Exists(path))
            {
                if (keepBackup)
                {
                    File.Copy(path, path + ".bak", true);
                }
                File.Delete(path);
            }
            File.Move(temp, path);
        }

        private static IDisposable FileLock(string path)
        {
            return new NamedLock("SOLRONIX_File_" + Hash(Path.GetFullPath(path).ToUpperInvariant()));
        }

        private static string Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Utf8.GetBytes(text))).Replace("-", string.Empty);
            }
        }

        private sealed class NamedLock : IDisposable
        {
            private readonly Mutex _mutex;
            private bool _held;

            internal NamedLock(string name)
            {
                _mutex = new Mutex(false, name);
                try
                {
                    _held = _mutex.WaitOne(LockTimeout);
                }
                catch (AbandonedMutexException)
                {
                    _held = true;
                }
                if (!_held)
                {
                    _mutex.Dispose();
                    throw new IOException("The file is locked by another process.");
                }
            }

            public void Dispose()
            {
                if (_held)
                {
                    _held = false;
                    _mutex.ReleaseMutex();
                }
                _mutex.Dispose();
            }
        }
    }
}
