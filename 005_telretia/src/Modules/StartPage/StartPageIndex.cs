/*
 * Keeps a shared JSON index of the Revit files under the folders StartPageStore lists. A
 * background loop wakes every five minutes, or sooner on RequestScan. Each Cycle rereads the saved
 * index and raises Updated when another session rewrote it. It scans only while holding a claim
 * file that keeps other processes out. Scan first lists files through StartPageEverything or a
 * direct crawl and saves that listing. It then reads version, worksharing, central path and owner
 * for new or changed files, newest first or in Prioritize order, reporting batches through
 * InfoRead and saving checkpoints.
 */
using telretia.Core;
using telretia.Core.Helper;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace telretia.Modules.StartPage
{
    /// <summary>Continuous background index of the Revit files in the configured folders with their file information.</summary>
    internal sealed class StartPageIndex : IDisposable
    {
        /// <summary>
        /// Age after which a saved index is rescanned even when nothing else asks for it.
        /// </summary>
        private static readonly TimeSpan ScanInterval = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Longest wait between cycles when RequestScan does not wake the loop earlier.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// A claim older than this is taken over even if its process still runs; Scan renews its
        /// own claim at each checkpoint so a long read does not look stale.
        /// </summary>
        private static readonly TimeSpan StaleClaim = TimeSpan.FromMinutes(60);
        /// <summary>
        /// Interval between checkpoint saves while file information is read.
        /// </summary>
        private static readonly TimeSpan SaveInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Minimum gap between InfoRead batches, so listeners get a few batches per second instead
        /// of one call per file.
        /// </summary>
        private static readonly TimeSpan NotifyInterval = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// Excludes numbered backups: "Model.0003.rvt" matches and is skipped, "Model.rvt" does
        /// not.
        /// </summary>
        private static readonly Regex BackupPattern = new Regex(@"\.\d{4}\.(rvt|rfa)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Account names keyed by server and SID text, shared by all instances for the life of the
        /// process, so each SID is looked up once per server.
        /// </summary>
        private static readonly ConcurrentDictionary<(string Server, string Value), string> Owners = new ConcurrentDictionary<(string, string), string>();

        /// <summary>
        /// Write time of the index file as this instance last read or wrote it; Cycle compares it
        /// to spot saves from other sessions.
        /// </summary>
        private DateTime _loadedFileTime;
        /// <summary>
        /// Set by RequestScan on the caller's thread and consumed by the next Cycle on the loop,
        /// hence volatile.
        /// </summary>
        private volatile bool _forceScan;
        /// <summary>
        /// Cancelled by Dispose or by the runtime-wide token, and checked between files and folders
        /// so a scan stops promptly.
        /// </summary>
        private readonly CancellationTokenSource _stop = CancellationTokenSource.CreateLinkedTokenSource(TelretiaRuntime.Cancellation);
        /// <summary>
        /// Starts at zero, so the loop sleeps until RequestScan releases it or the check interval
        /// passes.
        /// </summary>
        private readonly SemaphoreSlim _wake = new SemaphoreSlim(0);
        /// <summary>
        /// Keys to read first, newest request at the front; guarded by locking the list itself
        /// because Prioritize runs on other threads.
        /// </summary>
        private readonly List<string> _prioritized = new List<string>();

        /// <summary>
        /// Raised with a whole index: either one another session saved, or the fresh listing of a
        /// scan.
        /// </summary>
        internal event Action<IndexFile> Updated;
        /// <summary>
        /// True when this instance starts scanning and false when it stops, also after a failure or
        /// cancellation.
        /// </summary>
        internal event Action<bool> ScanningChanged;
        /// <summary>
        /// Batches of entries whose file information has just been read, handed out as copies.
        /// </summary>
        internal event Action<List<StartPageEntry>> InfoRead;

        /// <summary>
        /// Each call starts another loop on the thread pool, so this is called once per instance.
        /// </summary>
        internal void Start() { TelretiaRuntime.Track(Task.Run(RunAsync)); }

        /// <summary>
        /// The flag is set before the release so the woken cycle sees it; every release also
        /// shortens one later wait.
        /// </summary>
        internal void RequestScan() { _forceScan = true; _wake.Release(); }

        public void Dispose() { _stop.Cancel(); }

        private async Task RunAsync()
        {
            // A failed cycle is logged and the loop goes on; only cancellation ends it.
            while (!_stop.IsCancellationRequested) {
                try { Cycle(); }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
                catch (Exception exception) { Logger.Write("Start page folder index cycle failed.", LogLevel.Error); Logger.Write(exception, LogLevel.Error); }
                // Returns early when RequestScan releases the semaphore; cancellation during the
                // wait ends the loop.
                try { await _wake.WaitAsync(CheckInterval, _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        private void Cycle()
        {
            var folders = StartPageStore.ReadFolders();
            // Null means the index is missing or unreadable, which makes this a full first scan.
            var previous = Read();
            // Another session saved the index since this instance last read or wrote it, so its
            // results are passed on before deciding whether to scan.
            if (previous != null && File.GetLastWriteTimeUtc(IndexPath) != _loadedFileTime) {
                _loadedFileTime = File.GetLastWriteTimeUtc(IndexPath);
                Updated?.Invoke(previous);
            }
            // Folders are compared as a case-insensitive set, so reordering them or changing only
            // their case does not count as a new configuration.
            var configured = previous == null || !new HashSet<string>(previous.Folders, StringComparer.OrdinalIgnoreCase).SetEquals(folders);
            // Pending entries keep the scan due every cycle until each file has its information
            // and an owner, possibly empty.
            var due = previous == null || DateTime.UtcNow - previous.ScanUtc > ScanInterval || previous.Entries.Any(IsPending);
            // The flag is consumed even when this cycle then returns early or loses the claim.
            var forced = _forceScan; _forceScan = false;
            // Nothing configured and nothing indexed means no scan and no claim; with no folders
            // but old entries, a scan can still run and save an empty index.
            if (folders.Count == 0 && (previous?.Entries.Count ?? 0) == 0) return;
            // TryClaim runs only when a scan is wanted; a fresh claim held by another live process
            // makes this cycle skip.
            if ((configured || due || forced) && TryClaim()) {
                // The claim release and the false notification also run when the scan throws or is
                // cancelled.
                try { ScanningChanged?.Invoke(true); Scan(folders, previous); }
                finally { ReleaseClaim(); ScanningChanged?.Invoke(false); }
            }
        }

        private void Scan(List<string> folders, IndexFile previous)
        {
            var measure = Stopwatch.StartNew();
            // Previous entries by key, keeping the first of any duplicates.
            var known = previous?.Entries.GroupBy(entry => entry.Key).ToDictionary(group => group.Key, group => group.First()) ?? new Dictionary<string, StartPageEntry>();
            var entries = new List<StartPageEntry>();
            // Maps each file whose information still has to be read to its position in entries.
            var pending = new Dictionary<string, int>();
            // Roots can overlap, so a file reached twice is listed once.
            var seen = new HashSet<string>();
            var viaEverything = 0;
            // The priority is lowered for the scan and restored in the finally block, because the
            // pool thread is reused afterwards.
            var priority = Thread.CurrentThread.Priority;
            Thread.CurrentThread.Priority = ThreadPriority.Lowest;
            try {
                foreach (var folder in folders) {
                    // Null means the query gave nothing usable and the folder is crawled instead.
                    var found = QueryEverything(folder);
                    if (found != null) viaEverything++;
                    foreach (var file in found ?? Crawl(folder)) {
                        _stop.Token.ThrowIfCancellationRequested();
                        // Crawled files are filtered by extension only, so numbered backups are
                        // dropped here.
                        if (!IsRevitFile(file.Path)) continue;
                        var key = StartPageEntry.FileKey(file.Path);
                        if (!seen.Add(key)) continue;
                        // A file counts as unchanged only when both its size and its write time
                        // equal the stored ones.
                        var matched = known.TryGetValue(key, out var old) && old.Size == file.Size && old.Modified == file.ModifiedUtc;
                        if (matched && !IsPending(old)) {
                            // An owner still stored as SID text is looked up again through the
                            // owner cache before the entry is reused.
                            if (old.Owner.StartsWith("S-1-", StringComparison.Ordinal)) old.Owner = ResolveOwner(new SecurityIdentifier(old.Owner), old.Path);
                            entries.Add(old);
                            continue;
                        }
                        // Recorded before Add, so it is the position the entry is about to take.
                        pending[key] = entries.Count;
                        // An unchanged but pending entry keeps what it already has; a new or
                        // changed one starts with VersionPending, which NeedsInfo treats as unread.
                        entries.Add(matched ? old : Create(key, file.Path, file.Size, file.ModifiedUtc, StartPageEntry.VersionPending, null, null, null));
                    }
                }
                var scanUtc = DateTime.UtcNow;
                var toRead = pending.Count;
                Logger.Write($"Start page folder index listed {folders.Count} roots ({viaEverything} via Everything): {entries.Count} files, {toRead} to read, in {measure.ElapsedMilliseconds} ms.");
                // The listing is saved before any file is read, so other sessions and the start
                // page see the file list at once.
                Save(scanUtc, folders, entries);
                // Copies are sent because entries keeps changing below.
                Updated?.Invoke(new IndexFile { ScanUtc = scanUtc, Folders = folders, Entries = entries.Select(Copy).ToList() });
                if (toRead == 0) return;
                measure.Restart();
                var saved = Stopwatch.StartNew();
                var feedback = Stopwatch.StartNew();
                var changed = new List<StartPageEntry>();
                // Fallback order is newest modification first; the queue holds every pending
                // position, so entries taken early through Prioritize are skipped by the Remove
                // check and the queue cannot run out before pending does.
                var newestFirst = new Queue<int>(pending.Values.OrderByDescending(position => entries[position].Modified));
                while (pending.Count > 0) {
                    _stop.Token.ThrowIfCancellationRequested();
                    // A requested key goes first when it is still pending.
                    var position = NextPrioritized(pending) ?? newestFirst.Dequeue();
                    var updated = entries[position];
                    // Remove fails for a position already handled out of turn, which is then
                    // skipped.
                    if (!pending.Remove(updated.Key)) continue;
                    // Pauses 20 ms each time the remaining count reaches a multiple of 50.
                    if (pending.Count % 50 == 0) Thread.Sleep(20);
                    // Files that only lack an owner keep their stored version, worksharing and
                    // central path.
                    var (revitVersion, workshared, centralPath, worksharing) = NeedsInfo(updated) ? ReadInfo(updated.Path) : (updated.RevitVersion, updated.Workshared, updated.CentralPath, updated.Worksharing);
                    // A new object replaces the old one, so copies handed out earlier keep their
                    // values.
                    entries[position] = Create(updated.Key, updated.Path, updated.Size, updated.Modified, revitVersion, workshared, centralPath, worksharing);
                    ReadDetails(entries[position]);
                    changed.Add(Copy(entries[position]));
                    // The final batch is always sent once nothing is pending.
                    if (feedback.Elapsed >= NotifyInterval || pending.Count == 0) {
                        InfoRead?.Invoke(changed);
                        changed = new List<StartPageEntry>();
                        feedback.Restart();
                    }
                    // Checkpoint against interruption; the index stays usable while the information continues.
                    if (saved.Elapsed >= SaveInterval) {
                        Save(scanUtc, folders, entries);
                        // Renews StartedUtc on this instance's claim, so other processes do not
                        // take it over as stale during a long read.
                        TryClaim();
                        saved.Restart();
                    }
                }
                // Final save once every pending file has been read.
                Save(scanUtc, folders, entries);
                Logger.Write($"Start page folder index read the file info of {toRead} files in {measure.ElapsedMilliseconds} ms.");
            }
            finally { Thread.CurrentThread.Priority = priority; }
        }

        internal void Prioritize(System.Collections.Generic.IReadOnlyList<string> keys)
        {
            lock (_prioritized) {
                // Newest requests go in front; duplicates are kept and later dropped by the
                // pending check.
                _prioritized.InsertRange(0, keys);
                // Beyond 2000 keys the oldest requests, at the end, are dropped.
                if (_prioritized.Count > MaxPrioritized) _prioritized.RemoveRange(MaxPrioritized, _prioritized.Count - MaxPrioritized);
            }
        }

        private int? NextPrioritized(Dictionary<string, int> pending)
        {
            lock (_prioritized) {
                // Keys that are not pending (already read, not indexed or never listed) are
                // discarded until one matches.
                while (_prioritized.Count > 0) {
                    var key = _prioritized[0];
                    _prioritized.RemoveAt(0);
                    if (pending.TryGetValue(key, out var position)) return position;
                }
                return null;
            }
        }

        private const int MaxPrioritized = 2000;

        private static StartPageEntry Create(string key, string path, long size, DateTime? modified, int version, bool? workshared, string central, string worksharing)
        {
            // For "C:\P\A.rvt", Name is "A.rvt" and Location is "C:\P"; a path without a backslash
            // gets an empty Location.
            var separator = path.LastIndexOf('\\');
            return new StartPageEntry { Key = key, Name = path.Substring(separator + 1), Location = separator > 0 ? path.Substring(0, separator) : string.Empty,
                Path = path, Size = size, Modified = modified, RevitVersion = version, Workshared = workshared, CentralPath = central, Worksharing = worksharing };
        }

        internal static bool IsRevitFile(string path)
        {
            return !BackupPattern.IsMatch(path) && StartPageStore.Extensions.Any(extension => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Reads one file the same way the index does, so every source yields the same fields.</summary>
        internal static StartPageEntry ReadEntry(string path, long size, DateTime modified)
        {
            // Reads version, worksharing and central path first, then creation time and owner,
            // just as Scan does.
            var (version, workshared, central, worksharing) = ReadInfo(path);
            var entry = Create(StartPageEntry.FileKey(path), path, size, modified, version, workshared, central, worksharing);
            ReadDetails(entry);
            return entry;
        }

        /// <summary>
        /// An empty owner counts as done; only null marks the owner as never attempted.
        /// </summary>
        internal static bool IsPending(StartPageEntry entry) { return NeedsInfo(entry) || entry.Owner == null; }

        /// <summary>
        /// A workshared file without a central path or worksharing kind still needs reading; a
        /// local copy keeps the path of its central, so it is read once; a failed read stores
        /// version 0 and null worksharing, so it is not retried.
        /// </summary>
        private static bool NeedsInfo(StartPageEntry entry) { return entry.RevitVersion == StartPageEntry.VersionPending || entry.Workshared == true && (entry.CentralPath == null || entry.Worksharing == null); }

        private static StartPageEntry Copy(StartPageEntry entry)
        {
            // Copies every field Create sets, plus Created and Owner.
            var copy = Create(entry.Key, entry.Path, entry.Size, entry.Modified, entry.RevitVersion, entry.Workshared, entry.CentralPath, entry.Worksharing);
            copy.Created = entry.Created;
            copy.Owner = entry.Owner;
            return copy;
        }

        private void Save(DateTime scanUtc, List<string> folders, List<StartPageEntry> entries)
        {
            // The whole index is serialized on every save, checkpoints included.
            TextFileHelper.WriteFileAtomically(IndexPath, JsonConvert.SerializeObject(new IndexFile { ScanUtc = scanUtc, Folders = folders, Entries = entries }), null, true);
            // Recording this instance's own write keeps the next Cycle from raising Updated for
            // it.
            _loadedFileTime = File.GetLastWriteTimeUtc(IndexPath);
        }

        /// <summary>Adds creation time and owner from the file system. When they cannot be read, the owner is set empty instead of left unknown, so the entry is not retried every cycle.</summary>
        private static void ReadDetails(StartPageEntry entry)
        {
            try {
                var file = new FileInfo(entry.Path);
                entry.Created = file.CreationTimeUtc;
                // The owner is taken as a SID and then turned into an account name.
                entry.Owner = ResolveOwner((SecurityIdentifier)file.GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)), entry.Path);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is NotSupportedException) { Logger.Write("Start page index could not read the owner: " + entry.Path + " (" + exception.GetType().Name + ")", LogLevel.Debug); entry.Owner = entry.Owner ?? string.Empty; }
        }

        /// <summary>Resolves a SID to an account name, locally first and then on the file's server; results are cached per server.</summary>
        private static string ResolveOwner(SecurityIdentifier sid, string path)
        {
            // When the path yields no server, only the local lookup runs.
            var server = StartPagePaths.Server(path);
            // Tries the local lookup, then the server, then falls back to the SID text; whichever
            // result comes first is cached, including that fallback.
            return Owners.GetOrAdd((server, sid.Value), _ => LookupAccount(null, sid) ?? (server != null ? LookupAccount(server, sid) : null) ?? sid.Value);
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupAccountSid(string systemName, byte[] sid, StringBuilder name, ref int nameLength, StringBuilder domain, ref int domainLength, out int use);

        private static string LookupAccount(string server, SecurityIdentifier sid)
        {
            // 256-character buffers whose lengths go in by reference; a name too long for them
            // makes the call fail and the lookup return null.
            var binary = new byte[sid.BinaryLength];
            sid.GetBinaryForm(binary, 0);
            var name = new StringBuilder(256);
            var domain = new StringBuilder(256);
            var nameLength = name.Capacity;
            var domainLength = domain.Capacity;
            // Gives "domain\name" when a domain comes back, the bare name otherwise, and null when
            // the lookup fails.
            return LookupAccountSid(server, binary, name, ref nameLength, domain, ref domainLength, out _)
                ? domain.Length > 0 ? domain + "\\" + name : name.ToString() : null;
        }

        private static (int Version, bool? Workshared, string Central, string Worksharing) ReadInfo(string path)
        {
            // An unreadable file yields version 0 and no worksharing, so it is not read again
            // until its size or write time changes.
            try { return RevitFileStorage.Read(path); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is NotSupportedException) { Logger.Write("Start page index could not read the Revit file info: " + path + " (" + exception.GetType().Name + ")", LogLevel.Debug); return (0, null, null, null); }
        }

        private static List<StartPageEverything.FileItem> QueryEverything(string root)
        {
            try {
                // The trailing backslash keeps root "C:\A" from matching "C:\AB"; the result
                // filter applies the same prefix test.
                var prefix = root.TrimEnd('\\') + "\\";
                var found = StartPageEverything.Query("\"" + prefix + "\" ext:rvt;rfa;rte;rft")?.Where(file => file.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
                // An empty result is treated like no answer, so a folder with no hits is crawled.
                if (found?.Count > 0) return found;
                Logger.Write(found != null ? "Everything has no Revit files under " + root + "; the folder is scanned directly." : StartPageEverything.IsRunning ? "Everything did not answer; the folder is scanned directly." : "Everything is not running; the folder is scanned directly.");
                return null;
            }
            catch (Exception exception) { Logger.Write("Everything query failed; the folder is scanned directly.", LogLevel.Warning); Logger.Write(exception, LogLevel.Warning); return null; }
        }

        /// <summary>Walks the folder tree directly, skipping hidden, system and linked folders, and yields the files with a Revit extension.</summary>
        private IEnumerable<StartPageEverything.FileItem> Crawl(string root)
        {
            // Depth-first walk using an explicit stack.
            var pending = new Stack<string>();
            pending.Push(root);
            var directories = 1;
            while (pending.Count > 0) {
                _stop.Token.ThrowIfCancellationRequested();
                var folder = pending.Pop();
                // Pauses 20 ms on every 50th folder.
                if (directories++ % 50 == 0) Thread.Sleep(20);
                var files = new List<StartPageEverything.FileItem>();
                // Files are collected here and yielded after the try, since C# allows no yield
                // return inside a try block with a catch; files gathered before a failure are
                // still yielded.
                try {
                    foreach (var subfolder in Directory.EnumerateDirectories(folder)) {
                        // Reparse points are skipped, so links and junctions are not followed.
                        if ((File.GetAttributes(subfolder) & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
                            pending.Push(subfolder);
                    }
                    foreach (var info in new DirectoryInfo(folder).EnumerateFiles()) {
                        if (StartPageStore.Extensions.Any(extension => info.Name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
                            files.Add(new StartPageEverything.FileItem { Path = info.FullName, Size = info.Length, ModifiedUtc = info.LastWriteTimeUtc });
                    }
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is SecurityException || exception is ArgumentException || exception is NotSupportedException) { Logger.Write("Start page index skipped an unreadable folder: " + folder + " (" + exception.GetType().Name + ")", LogLevel.Debug); }
                foreach (var file in files) yield return file;
            }
        }

        private static IndexFile Read()
        {
            // A failed read is logged and returns null, so the next scan rebuilds the index.
            try { return File.Exists(IndexPath) ? StartPageStore.Parse<IndexFile>(TextFileHelper.ReadTextLocked(IndexPath)) : null; }
            catch (Exception exception) { Logger.Write("Start page folder index could not be read; it is rebuilt.", LogLevel.Warning); Logger.Write(exception, LogLevel.Warning); return null; }
        }

        private static bool TryClaim()
        {
            var claimed = false;
            var me = Process.GetCurrentProcess().Id;
            TextFileHelper.UpdateFileAtomically(ClaimPath, current => {
                var claim = ParseClaim(current);
                // Another process's claim blocks only while it is younger than StaleClaim and that
                // process still runs; this process's own, stale, dead or unparsable claims are
                // overwritten.
                if (claim != null && claim.ProcessId != me && DateTime.UtcNow - claim.StartedUtc < StaleClaim && IsRunning(claim.ProcessId)) return null;
                claimed = true;
                return JsonConvert.SerializeObject(new ScanClaim { ProcessId = me, StartedUtc = DateTime.UtcNow });
            });
            return claimed;
        }

        private static void ReleaseClaim()
        {
            var me = Process.GetCurrentProcess().Id;
            // Clears the claim only when this process holds it.
            TextFileHelper.UpdateFileAtomically(ClaimPath, current => { var claim = ParseClaim(current); return claim?.ProcessId == me ? string.Empty : null; });
        }

        /// <summary>
        /// Malformed JSON counts as no claim; other exceptions propagate.
        /// </summary>
        private static ScanClaim ParseClaim(string json) { try { return StartPageStore.Parse<ScanClaim>(json); } catch (JsonException) { return null; } }

        private static bool IsRunning(int processId)
        {
            // GetProcessById throws ArgumentException when no process has that id.
            try { using (var process = Process.GetProcessById(processId)) return !process.HasExited; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Index and claim sit together in StartPageStore.Directory, which all sessions share.
        /// </summary>
        private static string IndexPath { get { return System.IO.Path.Combine(StartPageStore.Directory, "Index.json"); } }
        private static string ClaimPath { get { return System.IO.Path.Combine(StartPageStore.Directory, "IndexScan.json"); } }

        /// <summary>
        /// Serialized form of Index.json; ScanUtc is when the listing finished and drives the
        /// thirty-minute rule.
        /// </summary>
        internal sealed class IndexFile
        {
            public DateTime ScanUtc { get; set; }
            public List<string> Folders { get; set; } = new List<string>();
            public List<StartPageEntry> Entries { get; set; } = new List<StartPageEntry>();
        }

        /// <summary>
        /// Content of IndexScan.json: which process is scanning and since when.
        /// </summary>
        private sealed class ScanClaim
        {
            public int ProcessId { get; set; }
            public DateTime StartedUtc { get; set; }
        }
    }
}
