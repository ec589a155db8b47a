/*
 * Maintains a build cache under one root directory that several application processes share at
 * once. Pointer files (latest, lastgood, offer, installed, failed) hold paths relative to the
 * root. Every read-modify-write of them runs inside Locked, which serializes processes through a
 * named system mutex derived from the root path. Installed or imported packages are copied into a
 * staging directory, optionally validated, then moved into builds. Startup picks candidates from
 * the pointers, and MarkGood or MarkFailed record the outcome. Each process writes a lease naming
 * the build directories it uses, and Cleanup deletes build directories that no pointer or live
 * lease retains, then prunes failed entries, old logs and stale requests.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Windows;
namespace loader {
    internal sealed class PackageStore {
        /// <summary>
        /// Number of newest log files per pattern that PruneLogs always keeps, whatever process
        /// wrote them.
        /// </summary>
        internal const int RetainedLogs = 10;
        /// <summary>
        /// UTF-8 without a byte order mark, so pointer files hold only their text.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        static readonly char[] LineBreaks = new[] { '\r', '\n' };
        /// <summary>
        /// _mutexName is the same for every process using this root; _lease is this process's own
        /// lease file, relative to Root.
        /// </summary>
        readonly string _mutexName,
            _lease;
        internal PackageStore(string root, string installedRoot) {
            // Normalized to a full path with no trailing separator, so Relative can cut
            // Root.Length + 1 characters and Resolve can prefix-check against Builds.
            Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            InstalledRoot = installedRoot;
            // The name comes from a SHA-256 of the upper-cased root, keeping 32 hex characters, so
            // roots differing only in case share one lock; the Global prefix makes the mutex
            // visible across sessions.
            using (var hash = SHA256.Create()) _mutexName = "Global\\telretia.LiveReload." + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Root.ToUpperInvariant()))).Replace("-", "").Substring(0, 32);
            // Pairing the process id with its start time lets GetRetained tell a live owner from a
            // later process that reused the same id.
            using (var process = Process.GetCurrentProcess()) _lease = Path.Combine("leases", process.Id + "." + process.StartTime.ToUniversalTime().Ticks + ".txt");
            Directory.CreateDirectory(Builds);
        }
        internal string Root {
            get;
        }
        internal string InstalledRoot {
            get;
        }
        string Builds => Path.Combine(Root, "builds");
        /// <summary>
        /// Waits at most 15 seconds, then throws PackageCacheBusyException. An abandoned mutex,
        /// whose owner exited while holding it, counts as acquired because WaitOne still grants
        /// ownership in that case.
        /// </summary>
        internal T Locked<T>(Func<T> action) {
            using (var mutex = new Mutex(false, _mutexName)) {
                bool acquired;
                try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(15)); } catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) throw new PackageCacheBusyException();
                // ReleaseMutex runs even when action throws, so a failing step never leaves the
                // lock held.
                try { return action(); } finally { mutex.ReleaseMutex(); }
            }
        }
        internal void Locked(Action action) => Locked<object>(() => { action(); return null; });
        /// <summary>
        /// Accepts a pointer value only if it normalizes to an existing file inside builds; for
        /// example builds/../other/x.dll normalizes outside builds and is rejected. A null value
        /// resolves to Root itself, which also fails the check.
        /// </summary>
        internal string Resolve(string relative) {
            var path = Path.GetFullPath(Path.Combine(Root, relative ?? string.Empty));
            if (!path.StartsWith(Builds + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) throw new InvalidOperationException("The selected package is missing or outside the build directory.");
            return path;
        }
        /// <summary>
        /// Returns the trimmed text of a file under Root, or null when the file does not exist.
        /// </summary>
        internal string Read(string name) => ReadText(Path.Combine(Root, name));
        /// <summary>
        /// Reads the pointer published in the installed location rather than in this cache.
        /// </summary>
        internal string ReadInstalled() => ReadText(Path.Combine(InstalledRoot, "latest.txt"));
        internal IReadOnlyList<string> StartupCandidates() {
            // Cleanup holds this cross-process package lock while sweeping; when the lock
            // is busy, a read-only best-effort snapshot is used instead of failing.
            try { return Locked(ReadStartupCandidates); } catch (PackageCacheBusyException) { return ReadStartupCandidates(); }
        }
        /// <summary>
        /// Latest comes first unless failed.txt lists it while a last-good build exists; last-good
        /// follows if different. Example: a failed latest builds/b/x.dll with lastgood
        /// builds/a/x.dll yields only a, but with no lastgood the failed latest is still tried.
        /// Entries that no longer resolve are dropped, so the list can be empty.
        /// </summary>
        IReadOnlyList<string> ReadStartupCandidates() {
            var latest = Read("latest.txt");
            var lastGood = Read("lastgood.txt");
            var ordered = new List<string>();
            if (latest != null && (lastGood == null || !Lines("failed.txt").Contains(latest, StringComparer.OrdinalIgnoreCase))) ordered.Add(latest);
            if (lastGood != null && !ordered.Contains(lastGood, StringComparer.OrdinalIgnoreCase)) ordered.Add(lastGood);
            var candidates = new List<string>();
            foreach (var item in ordered) try { candidates.Add(Resolve(item)); } catch (InvalidOperationException) { }
            return candidates;
        }
        /// <summary>
        /// A build that is the current last-good is never marked failed, so the fallback stays
        /// available; failed.txt is rewritten only when the set grows.
        /// </summary>
        internal void MarkFailed(string path) => Locked(() => {
            var relative = Relative(path);
            if (string.Equals(Read("lastgood.txt"), relative, StringComparison.OrdinalIgnoreCase)) return;
            var failed = new HashSet<string>(Lines("failed.txt"), StringComparer.OrdinalIgnoreCase);
            if (failed.Add(relative)) Write("failed.txt", string.Join("\n", failed));
        });
        /// <summary>
        /// Promotes the build to last-good and clears any failed mark; each file is rewritten only
        /// when its content changes.
        /// </summary>
        internal void MarkGood(string path) => Locked(() => {
            var relative = Relative(path);
            if (!string.Equals(Read("lastgood.txt"), relative, StringComparison.OrdinalIgnoreCase)) Write("lastgood.txt", relative);
            var failed = new HashSet<string>(Lines("failed.txt"), StringComparer.OrdinalIgnoreCase);
            if (failed.Remove(relative)) Write("failed.txt", string.Join("\n", failed));
        });
        /// <summary>
        /// Reuses the earlier copy when installed.txt still names this selection and that copy
        /// resolves; otherwise copies the selection's whole directory into a new build.
        /// installed.txt holds two lines, the selection and the copy's relative entry, and
        /// latest.txt is pointed at the copy.
        /// </summary>
        internal string ProvideInstalled(string selection) => Locked(() => {
            var pointer = Lines("installed.txt");
            if (pointer.Length == 2 && pointer[0] == selection) {
                try { return Resolve(pointer[1]); } catch (InvalidOperationException) { }
            }
            var source = Path.GetFullPath(Path.Combine(InstalledRoot, selection));
            // The selection must exist under InstalledRoot's builds directory, the same
            // containment rule Resolve applies inside the cache.
            if (!source.StartsWith(Path.GetFullPath(Path.Combine(InstalledRoot, "builds")) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(source)) throw new InvalidOperationException("The installed package pointer is missing or outside the build directory.");
            var directory = Copy(Path.GetDirectoryName(source), Path.GetFileNameWithoutExtension(source) + ".installed.", null);
            var relative = Relative(Path.Combine(directory, Path.GetFileName(source)));
            Write("latest.txt", relative);
            Write("installed.txt", selection + "\n" + relative);
            return Path.Combine(directory, Path.GetFileName(source));
        });
        /// <summary>
        /// validate receives the entry path inside staging and can throw to abort, in which case
        /// Copy removes staging and no pointer is written. On success latest.txt and offer.txt both
        /// name the new entry.
        /// </summary>
        internal string ProvideExternal(string sourceDirectory, string entry, Action<string> validate) => Locked(() => {
            var directory = Copy(sourceDirectory, Path.GetFileNameWithoutExtension(entry) + ".imported.", validate == null ? (Action<string>)null : staging => validate(Path.Combine(staging, entry)));
            var relative = Relative(Path.Combine(directory, entry));
            Write("latest.txt", relative);
            Write("offer.txt", relative);
            return Path.Combine(directory, entry);
        });
        /// <summary>
        /// Replaces this process's lease with root-relative directory paths, which GetRetained
        /// reads back to keep those directories whole.
        /// </summary>
        internal void Lease(IEnumerable<string> directories) => Locked(() => {
            Directory.CreateDirectory(Path.Combine(Root, "leases"));
            Write(_lease, string.Join("\n", directories.Select(Relative)));
        });
        /// <summary>
        /// Runs without the lock and ignores failures; a leftover lease is deleted later by
        /// GetRetained once its process is gone.
        /// </summary>
        internal void ReleaseLease() {
            try { File.Delete(Path.Combine(Root, _lease)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Deletes unreferenced builds one per lock acquisition, so other processes can take the
        /// lock between deletions, recomputing the retained set each round because pointers and
        /// leases may change meanwhile. A final locked pass trims failed.txt, prunes logs, removes
        /// stale request files and returns a summary.
        /// </summary>
        internal string Cleanup(string currentLog) {
            var packages = 0;
            // A directory that cannot be deleted is recorded and skipped, so the
            // remaining prunes still run.
            var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (Locked(() => {
                var retained = GetRetained(out _);
                // retained holds full paths, so each directory is normalized before the lookup;
                // skipped stops the loop retrying an undeletable directory forever.
                var candidate = Directory.GetDirectories(Builds).FirstOrDefault(directory => !retained.Contains(Path.GetFullPath(directory)) && !skipped.Contains(directory));
                if (candidate == null) return false;
                if (TryDeleteDirectory(candidate)) packages++;
                else skipped.Add(candidate);
                return true;
            })) { }
            return Locked(() => {
                var retained = GetRetained(out var running);
                var failed = Lines("failed.txt");
                var remaining = failed.Where(item => File.Exists(Path.Combine(Root, item))).ToArray();
                if (remaining.Length != failed.Length) Write("failed.txt", string.Join("\n", remaining));
                var logDirectory = Path.Combine(Root, "logs");
                // Session logs carry the process id in their second dash-separated part and
                // debug-start logs in their third; currentLog is never deleted.
                var logs = PruneLogs(logDirectory, "session-*.log", 1, running, currentLog) + PruneLogs(logDirectory, "debug-start-*.log", 2, running, null);
                var requests = Path.Combine(Root, "requests");
                if (Directory.Exists(requests)) foreach (var file in Directory.GetFiles(requests)) {
                        // Request files are named by process id and are deleted only once that id
                        // no longer matches a process, without a start-time check.
                        if (!int.TryParse(Path.GetFileNameWithoutExtension(file), out var id) || IsRunning(id, null)) continue;
                        TryDelete(file);
                    }
                return string.Format("removed packages={0}; removed logs={1}; kept packages={2}", packages, logs, retained.Count);
            });
        }
        /// <summary>
        /// Keeps the directory holding each pointer's entry file plus every directory listed in a
        /// live lease. Lease files with malformed names, or whose process is gone or restarted, are
        /// deleted on the way; ids of live owners are returned in running.
        /// </summary>
        HashSet<string> GetRetained(out HashSet<int> running) {
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // KeepDirectory takes a lease value as is because leases list directories, while
            // KeepEntry keeps the parent because pointers name files.
            void KeepDirectory(string relative) { if (!string.IsNullOrWhiteSpace(relative)) keep.Add(Path.GetFullPath(Path.Combine(Root, relative))); }
            void KeepEntry(string relative) { if (!string.IsNullOrWhiteSpace(relative)) keep.Add(Path.GetDirectoryName(Path.GetFullPath(Path.Combine(Root, relative)))); }
            foreach (var name in new[] { "latest.txt", "lastgood.txt", "offer.txt" }) KeepEntry(Read(name));
            var installed = Lines("installed.txt");
            if (installed.Length == 2) KeepEntry(installed[1]);
            running = new HashSet<int>();
            var leases = Path.Combine(Root, "leases");
            if (Directory.Exists(leases)) foreach (var file in Directory.GetFiles(leases, "*.txt")) {
                    var parts = Path.GetFileNameWithoutExtension(file).Split('.');
                    if (parts.Length != 2 || !int.TryParse(parts[0], out var id) || !long.TryParse(parts[1], out var ticks) || !IsRunning(id, ticks)) {
                        TryDelete(file);
                        continue;
                    }
                    running.Add(id);
                    foreach (var item in (ReadText(file) ?? string.Empty).Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries)) KeepDirectory(item);
                }
            return keep;
        }
        /// <summary>
        /// Copies every file into target.staging, runs validate, and only then renames staging to
        /// target, so a builds directory without the staging suffix is complete. The name is prefix
        /// plus 12 hex characters of a new GUID. Any failure deletes staging and rethrows.
        /// </summary>
        string Copy(string sourceDirectory, string prefix, Action<string> validate) {
            sourceDirectory = Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar);
            var target = Path.Combine(Builds, prefix + Guid.NewGuid().ToString("N").Substring(0, 12));
            var staging = target + ".staging";
            try {
                foreach (var file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories)) {
                    // Cuts the source directory and its separator to keep the subpath; trimming
                    // the separator above makes Length + 1 exact.
                    var destination = Path.Combine(staging, file.Substring(sourceDirectory.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Copy(file, destination, false);
                }
                if (validate != null) validate(staging);
                Directory.Move(staging, target);
                return target;
            } catch {
                TryDeleteDirectory(staging);
                throw;
            }
        }
        /// <summary>
        /// Expects path under Root and uses forward slashes, so Root\builds\a\x.dll becomes
        /// builds/a/x.dll.
        /// </summary>
        string Relative(string path) => Path.GetFullPath(path).Substring(Root.Length + 1).Replace('\\', '/');
        string[] Lines(string name) => (Read(name) ?? string.Empty).Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries);
        /// <summary>
        /// Writes a uniquely named temporary file first and then swaps it in, so readers see either
        /// the old or the new content; the temporary file is removed if the swap fails.
        /// </summary>
        void Write(string name, string value) {
            var path = Path.Combine(Root, name);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, value, Utf8);
            try {
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Retries up to four times, 50 ms apart, on IOException such as a sharing violation; a
        /// fifth failure propagates.
        /// </summary>
        static string ReadText(string path) {
            for (var attempt = 0;; attempt++) {
                try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; } catch (IOException) when (attempt < 4) { Thread.Sleep(50); }
            }
        }
        /// <summary>
        /// Keeps the RetainedLogs newest files by write time; among older ones it spares currentLog
        /// and files whose process part parses to a running lease owner's id. Returns how many were
        /// deleted.
        /// </summary>
        static int PruneLogs(string directory, string pattern, int processPart, HashSet<int> running, string currentLog) {
            if (!Directory.Exists(directory)) return 0;
            var removed = 0;
            foreach (var file in new DirectoryInfo(directory).GetFiles(pattern).OrderByDescending(item => item.LastWriteTimeUtc).Skip(RetainedLogs)) {
                var parts = Path.GetFileNameWithoutExtension(file.Name).Split('-');
                if (string.Equals(file.FullName, currentLog, StringComparison.OrdinalIgnoreCase) || (parts.Length > processPart && int.TryParse(parts[processPart], out var id) && running.Contains(id))) continue;
                if (TryDelete(file.FullName)) removed++;
            }
            return removed;
        }
        /// <summary>
        /// With startTicks the process must also have that start time. Access denied while reading
        /// the process counts as running, so its files are kept.
        /// </summary>
        static bool IsRunning(int id, long? startTicks) {
            try { using (var process = Process.GetProcessById(id)) return startTicks == null || process.StartTime.ToUniversalTime().Ticks == startTicks.Value; } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; } catch (Win32Exception) { return true; }
        }
        static bool TryDelete(string path) {
            try { File.Delete(path); return true; } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// Returns false both for a missing directory and a failed delete, so callers count only
        /// actual removals.
        /// </summary>
        static bool TryDeleteDirectory(string directory) {
            try {
                if (!Directory.Exists(directory)) return false;
                // A module that cannot be opened exclusively is still in use, so the package stays unpruned.
                foreach (var file in Directory.GetFiles(directory, "*.dll", SearchOption.AllDirectories)) using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                Directory.Delete(directory, true);
                return true;
            } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
    }
}
