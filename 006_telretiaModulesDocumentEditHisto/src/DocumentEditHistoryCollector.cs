/*
 * Runs the collection of a cloud model's saved versions inside Revit in one of three roles: a
 * controller that starts and steers worker Revit processes, a one-process collector for watching,
 * or a worker that downloads the versions it is given. All processes share one model folder in
 * which claim files, failure records, a pool of downloaded files and snapshots coordinate them
 * under a common file lock. Each step runs through an external event on Revit's main thread and
 * schedules the next one. Status changes flow through Publish into the window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Notifications;
using telretia.Core.Settings;
using Settings = telretia.Core.Settings.Settings;

namespace telretia.Modules.DocumentEditHistory
{
    /// Collects the cloud versions of a model and stores them as element snapshots.
    /// The controlling process runs in Revit's main thread and controls worker processes, each of which downloads one version at a time.
    internal static partial class DocumentEditHistoryCollector
    {
        /// <summary>
        /// The full argument is this prefix, then region, project GUID and model GUID separated by
        /// semicolons. When a controller starts a worker it adds a fourth field "worker:process
        /// id:start ticks"; StartWorker builds it and Start parses it.
        /// </summary>
        internal const string ArgumentPrefix = "/rexcollect=";
        internal const string BuildScriptFileName = "Build history database.cmd";
        private const string BuildScriptResource = "telretia.Modules.DocumentEditHistory.BuildHistoryDatabase.cmd";
        private const string WorkerPrefix = "worker:";
        /// <summary>
        /// While this file exists in a worker's work folder, a version is assigned to that worker
        /// and not yet finished.
        /// </summary>
        private const string TaskFileName = "task.json";
        /// <summary>
        /// Progress file of a worker, which UpdateWorkers reads while the task file still exists.
        /// </summary>
        private const string StepFileName = "step.json";
        /// <summary>
        /// Written by a worker before it deletes its task file; the controller reads it and then
        /// deletes it.
        /// </summary>
        private const string ResultFileName = "result.json";
        private const string SettingsFileName = "collector.json";
        /// <summary>
        /// Passes the work root to workers; an empty value means the default folder under
        /// Documents.
        /// </summary>
        private const string WorkRootVariable = "TELRETIA_COLLECT_FOLDER";
        private const string StepDownloadKey = "DocumentEditHistoryCollector_StepDownload";
        private const string StepCaptureKey = "DocumentEditHistoryCollector_StepCapture";
        /// <summary>
        /// Identifies the build of the file reader's module. A failure record stamped by another
        /// build no longer counts, so Scan returns that version's kept file to the pool.
        /// </summary>
        private static readonly string ReaderStamp = typeof(DocumentEditHistoryFileReader).Module.ModuleVersionId.ToString("N");
        /// <summary>
        /// Time between controller steps; each step schedules the next one through Poll.
        /// </summary>
        private static readonly TimeSpan ControlInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// How often a worker without a task looks for its task file.
        /// </summary>
        private static readonly TimeSpan WorkerPollInterval = TimeSpan.FromSeconds(2);
        /// Slightly shorter than the control interval, so at most one worker starts per cycle.
        private static readonly TimeSpan WorkerStartSpacing = ControlInterval - TimeSpan.FromSeconds(1);
        /// <summary>
        /// RemoveStaleWorkFolders deletes leftover .tmp files older than this.
        /// </summary>
        private static readonly TimeSpan StaleTemporaryAge = TimeSpan.FromHours(1);
        /// <summary>
        /// The start time assumed until the first worker has reported ready.
        /// </summary>
        private static readonly TimeSpan DefaultStartDuration = TimeSpan.FromSeconds(90);
        /// <summary>
        /// A starting worker is stopped after StartLimitFactor times the average start time, but
        /// never before this limit. With the default 90 s, three times gives 4.5 min, so the 5 min
        /// minimum applies.
        /// </summary>
        private static readonly TimeSpan MinimumStartLimit = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan FreshVersionAge = TimeSpan.FromHours(1);
        /// Time between version checks in watching mode.
        private static readonly TimeSpan WatchInterval = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Local times of day; SelectDaily picks the version nearest to each.
        /// </summary>
        private static readonly TimeSpan[] DailyTimes = { TimeSpan.FromHours(7), TimeSpan.FromHours(14) };
        private static readonly TimeSpan FreshVersionRetry = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Upper limit of database build threads; machines with fewer processors use fewer.
        /// </summary>
        private const int DatabaseThreads = 4;
        /// <summary>
        /// Scan skips a version once its failure record reaches this many attempts.
        /// </summary>
        private const int MaxAttempts = 2;
        /// Downloaded versions waiting in the pool plus running downloads never exceed this count.
        private const int MaxPoolFiles = 15;
        private const int StartLimitFactor = 3;
        /// <summary>
        /// Number of versions requested from the cloud history per page; a shorter page ends the
        /// paging.
        /// </summary>
        private const int HistoryPageSize = 100;
        private const string TitleKey = "DocumentEditHistoryCollector_Title";
        private static readonly object StatusLock = new object();
        /// <summary>
        /// Worker processes of the controller, changed only by the step methods on Revit's main
        /// thread.
        /// </summary>
        private static readonly List<Worker> Workers = new List<Worker>();
        /// <summary>
        /// Durations of the last RecentStarts worker starts, used by AverageStart.
        /// </summary>
        private static readonly Queue<TimeSpan> Starts = new Queue<TimeSpan>();
        /// <summary>
        /// Times at which versions were collected; RecentAverage trims this queue to RecentWindow.
        /// </summary>
        private static readonly Queue<DateTime> CollectedUtc = new Queue<DateTime>();
        private static readonly TimeSpan RecentWindow = TimeSpan.FromMinutes(30);
        private static DateTime _lastWorkerStartUtc = DateTime.MinValue;
        private const int RecentStarts = 8;
        /// No further worker starts while less physical memory than this is free.
        private const ulong MinimumFreeMemory = 20UL * 1024 * 1024 * 1024;
        /// <summary>
        /// Set to 1 while a delayed step is scheduled, so Poll never keeps more than one timer.
        /// </summary>
        private static int _pollPending;
        /// <summary>
        /// Counts the workers started, so each worker gets its own temp subfolder.
        /// </summary>
        private static int _workerNumber;
        /// <summary>
        /// Free physical memory read at the last controller step. The maximum value stands for
        /// unknown and never blocks a worker start.
        /// </summary>
        private static ulong _freeMemory = ulong.MaxValue;
        /// <summary>
        /// Results of the background reader. The main thread applies them in ControllerStep.
        /// </summary>
        private static readonly ConcurrentQueue<(VersionResult Result, HistoryEntry Entry)> ReadResults = new ConcurrentQueue<(VersionResult, HistoryEntry)>();
        /// <summary>
        /// Set when stored snapshots are newer than the database, so UpdateDatabaseInBackground
        /// starts a build.
        /// </summary>
        private static bool _databasePending;
        /// <summary>
        /// Makes sure the finish message is logged and the workers are stopped only once per
        /// collection.
        /// </summary>
        private static bool _collectionFinished;
        private static DocumentEditHistoryFileReader _reader;
        private static CancellationTokenSource _readCancellation;
        private static Task _reading;
        private static Task _databaseUpdate;
        /// The file reader failed in a way a retry cannot solve, so no further version is taken from the file pool.
        private static bool _readingFailed;
        /// <summary>
        /// Final state of the last background database build; its task writes it and the main
        /// thread reads it.
        /// </summary>
        private static volatile DatabaseState _databaseOutcome;
        /// <summary>
        /// Progress of the background reader, shown as an extra row ahead of the workers.
        /// </summary>
        private static volatile DocumentEditHistoryCollectorWorker _readingProgress;

        /// <summary>
        /// Controller starts workers and reads their downloads. Collector does all the work in one
        /// process for watching. Worker downloads what its controller assigns.
        /// </summary>
        private enum Role
        {
            Controller,
            Collector,
            Worker
        }

        /// <summary>
        /// Paths of one model's collection, built from the cloud identifiers and an optional work
        /// root that replaces the default folder under Documents.
        /// </summary>
        private sealed class Job
        {
            internal Job(string region, Guid projectGuid, Guid modelGuid, string workRoot)
            {
                Region = region; ProjectGuid = projectGuid; ModelGuid = modelGuid;
                CloudPath = ModelPathUtils.ConvertCloudGUIDsToCloudPath(region, projectGuid, modelGuid);
                // A blank work root counts as none. This also covers the empty environment
                // variable that workers receive when no work root is set.
                WorkRoot = string.IsNullOrWhiteSpace(workRoot) ? null : workRoot;
                // With a work root the folder is the root joined with the model GUID; otherwise it
                // is the model's folder under Documents.
                Folder = WorkRoot == null ? ModelFolder(modelGuid) : Path.Combine(WorkRoot, modelGuid.ToString("D"));
                TempRoot = WorkRoot == null
                    ? Path.Combine(Path.GetTempPath(), "TelretiaCollect")
                    : Path.Combine(WorkRoot, "temp");
                using (Process current = Process.GetCurrentProcess())
                {
                    // The folder name joins this process's id with its start time in ticks. This
                    // tells a folder of an ended process apart from one of a later process that
                    // reuses the id; Start and StartWorker build the same name for other
                    // processes.
                    WorkFolder = Path.Combine(Folder, "work", string.Format("{0}-{1}", current.Id, current.StartTime.ToUniversalTime().Ticks));
                    // All processes of the model serialize their scanning and claiming through
                    // this lock file.
                    LockPath = Path.Combine(Folder, "claims.lock");
                }
            }

            /// <summary>
            /// Settings stay in the default model folder even when a work root is set, so Start
            /// finds them before it knows the work root they name.
            /// </summary>
            internal string SettingsPath { get { return Path.Combine(DocumentEditHistoryCollector.ModelFolder(ModelGuid), SettingsFileName); } }
            /// <summary>
            /// A watching process holds this file open without sharing; see TryLockWatch.
            /// </summary>
            internal string WatchLockPath { get { return Path.Combine(Folder, "watch.lock"); } }

            internal string PoolFolder { get { return Path.Combine(Folder, "pool"); } }
            internal string SnapshotFolder { get { return Path.Combine(Folder, "snapshots"); } }

            /// <summary>
            /// Downloaded files waiting to be read, named "v" plus the version, for example
            /// v42.rvt.
            /// </summary>
            internal string PoolPath(int version)
            {
                return Path.Combine(PoolFolder, string.Format("v{0}.rvt", version));
            }

            internal string FailedFolder { get { return Path.Combine(Folder, "failed"); } }

            /// <summary>
            /// Keeps the file of a version whose reading failed, under the same naming as the pool.
            /// </summary>
            internal string FailedPath(int version)
            {
                return Path.Combine(FailedFolder, string.Format("v{0}.rvt", version));
            }

            internal string Region { get; }
            internal Guid ProjectGuid { get; }
            internal Guid ModelGuid { get; }
            internal ModelPath CloudPath { get; }
            internal string WorkRoot { get; }
            internal string Folder { get; }
            internal string WorkFolder { get; }
            internal string TempRoot { get; }
            internal string LockPath { get; }

            /// <summary>
            /// Marks a version as taken by a running process; Scan treats it as blocked while the
            /// claim is live.
            /// </summary>
            internal string ClaimPath(int version)
            {
                return Path.Combine(Folder, string.Format("v{0}.claim", version));
            }

            /// <summary>
            /// JSON failure record of a version, read by Scan and by RecordFailure.
            /// </summary>
            internal string FailurePath(int version)
            {
                return Path.Combine(Folder, string.Format("v{0}.failed", version));
            }
        }

        /// <summary>
        /// One version from the cloud history; it is also serialized as the task file that a worker
        /// reads.
        /// </summary>
        private sealed class HistoryEntry
        {
            public int Version { get; set; }
            public DateTime TimeUtc { get; set; }
            public string User { get; set; }
            public string Comment { get; set; }
        }

        private static string RootFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Telretia DocumentEditHistory Versions"); }
        }

        private static string ModelFolder(Guid modelGuid)
        {
            return Path.Combine(RootFolder, modelGuid.ToString("D"));
        }

        /// <summary>
        /// Contents of a claim file. Loader marks a claim for a download rather than a read, and
        /// Scan counts it in State.Downloading.
        /// </summary>
        private sealed class Claim
        {
            public int ProcessId { get; set; }
            public DateTime ProcessStartUtc { get; set; }
            public string MachineName { get; set; }
            public string RevitVersion { get; set; }
            public DateTime ClaimedUtc { get; set; }
            public bool Loader { get; set; }
        }

        /// <summary>
        /// The controller's record of one worker process and of the version it currently works on.
        /// </summary>
        private sealed class Worker
        {
            internal Process Process { get; set; }
            internal string Name { get { return string.Format("worker {0}", Process.Id); } }
            internal string Folder { get; set; }
            internal DateTime StartedUtc { get; set; }
            /// <summary>
            /// The time since the worker has had no task. Workers idle the longest get tasks first
            /// and are also stopped first.
            /// </summary>
            internal DateTime IdleSinceUtc { get; set; }
            internal DateTime AssignedUtc { get; set; }
            internal bool Ready { get; set; }
            internal bool Stopped { get; set; }
            internal HistoryEntry Task { get; set; }
            internal DocumentEditHistoryCollectorWorker Progress { get; set; }
            internal string TempFolder { get; set; }
            /// Warnings of the startup the worker keeps closing automatically, one per dialog, so each is reported exactly once.
            internal HashSet<IntPtr> ClosedDialogs { get; } = new HashSet<IntPtr>();
        }

        /// <summary>
        /// The controller of a worker, identified by process id and start time. Start fills in
        /// WorkFolder.
        /// </summary>
        private sealed class Owner
        {
            internal int ProcessId { get; set; }
            internal DateTime StartUtc { get; set; }
            internal string WorkFolder { get; set; }
        }

        /// <summary>
        /// True in a process started with the collection argument, even before Start has run.
        /// </summary>
        internal static bool IsRequested
        {
            get { return GetArgument() != null; }
        }

        /// <summary>
        /// True from Start until End or Shutdown clears the job.
        /// </summary>
        internal static bool IsActive
        {
            get { return _job != null; }
        }

        /// <summary>
        /// Reads the collection argument from this Revit process's command line; null means a
        /// normal Revit session.
        /// </summary>
        private static string GetArgument()
        {
            return Environment.GetCommandLineArgs().FirstOrDefault(
                arg => arg.StartsWith(ArgumentPrefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Parses the argument, checks that Revit offers the version download and sets up the role.
        /// A worker creates its work folder and raises its first step at once, while a controller
        /// opens the window and waits for a start request. An invalid argument or a missing
        /// capability ends with a log entry and a toast before any state changes.
        /// </summary>
        internal static void Start()
        {
            string argument = GetArgument();
            if (argument == null)
                return;
            // A region and two GUIDs give three fields; a worker's argument adds a fourth.
            string[] fields = argument.Substring(ArgumentPrefix.Length).Split(';');
            Owner owner = null;
            if (fields.Length < 3 || fields.Length > 4 || string.IsNullOrWhiteSpace(fields[0])
                || !Guid.TryParse(fields[1], out Guid projectGuid) || !Guid.TryParse(fields[2], out Guid modelGuid)
                || fields.Length == 4 && !TryParseWorker(fields[3], out owner))
            {
                Logger.Write("Cloud version collection not started. Invalid start argument: '" + argument + "'.", LogLevel.Error);
                ToastService.Show(TitleKey.Translate(), "DocumentEditHistoryCollector_InvalidArgument".Translate(argument), 6, ToastKind.Error);
                return;
            }
            // The download method is looked up by reflection, including non-public members;
            // without it no role can work.
            _download = typeof(Document).Assembly.GetType("Autodesk.Revit.RelatedFileUtils")?.GetMethod(
                "CreateFileFromCloudVersion", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (_download == null)
            {
                Logger.Write("Cloud version collection not started. Revit offers no cloud version download.", LogLevel.Error);
                ToastService.Show(TitleKey.Translate(), "DocumentEditHistoryCollector_Unavailable".Translate(), 6, ToastKind.Error);
                return;
            }
            // The enum value for the method's fourth parameter is parsed once here, from its name.
            _fileType = Enum.Parse(_download.GetParameters()[3].ParameterType, "CloudSharedLocal");
            if (owner == null)
            {
                /// The file reader is checked before the window opens, so a Revit that cannot read the files never shows it.
                _reader = DocumentEditHistoryFileReader.Create(Globals.RevitVersionNumber, Environment.ProcessorCount);
                if (_reader == null)
                {
                    Logger.Write("Cloud version collection not started. Snapshots cannot be read from files of Revit " + Globals.RevitVersionNumber + ".", LogLevel.Error);
                    ToastService.Show(TitleKey.Translate(), "DocumentEditHistoryCollector_FileReadUnsupported".Translate(Globals.RevitVersionNumber), 6, ToastKind.Error);
                    return;
                }
            }
            // Resets the state left by an earlier collection in this session.
            _targets = null;
            _stopRequested = _exitRequested = false;
            _status = new DocumentEditHistoryCollectorStatus();
            _event = ExternalEvent.Create(new StepHandler());
            _owner = owner;
            _role = owner == null ? Role.Controller : Role.Worker;
            if (owner != null)
            {
                _job = new Job(fields[0].Trim(), projectGuid, modelGuid, Environment.GetEnvironmentVariable(WorkRootVariable));
                RemoveStaleWorkFolders(_job);
                PrepareSnapshots(_job);
                // Points to the controller's work folder by the same naming rule as
                // Job.WorkFolder; IsOwnerActive checks both this folder and the process.
                owner.WorkFolder = Path.Combine(Path.GetDirectoryName(_job.WorkFolder), string.Format("{0}-{1}", owner.ProcessId, owner.StartUtc.Ticks));
                // The controller treats the existence of this folder as the sign that the worker
                // is ready.
                Directory.CreateDirectory(_job.WorkFolder);
                Logger.Write(string.Format("Cloud version worker ready. Model: '{0:D}'. Controlling process: {1}.", modelGuid, owner.ProcessId), LogLevel.Info);
                _event.Raise();
                return;
            }
            /// The settings last used for this model are read again.
            _settings = ReadJson<DocumentEditHistoryCollectorSettings>(Path.Combine(ModelFolder(modelGuid), SettingsFileName)) ?? new DocumentEditHistoryCollectorSettings();
            _settings.ClampInstances();
            _job = new Job(fields[0].Trim(), projectGuid, modelGuid, _settings.WorkFolder);
            // A folder that cannot be opened still shows the window, with an error, so another
            // folder can be chosen.
            bool opened = Open(_job);
            _window = DocumentEditHistoryCollectorWindowHost.Show(
                _settings, RequestStart, SetInstances, RequestExit, () => { _stopRequested = true; _event?.Raise(); });
            Publish(status =>
            {
                status.Folder = _job.Folder;
                if (!opened)
                    status.Error = "DocumentEditHistoryCollector_WorkFolderUnavailable".Translate(
                        _job.WorkRoot ?? RootFolder);
            });
            Logger.Write(string.Format("Cloud version collection ready. Model: '{0:D}'. Folder: '{1}'.", modelGuid, _job.Folder), LogLevel.Info);
        }

        /// <summary>
        /// Creates the work folder, cleans up after ended processes and moves snapshots; for a
        /// custom work root it also writes the build script there. Returns false when the folder
        /// cannot be used.
        /// </summary>
        private static bool Open(Job job)
        {
            try
            {
                Directory.CreateDirectory(job.WorkFolder);
                RemoveStaleWorkFolders(job);
                PrepareSnapshots(job);
                if (job.WorkRoot != null)
                    WriteIfChanged(Path.Combine(job.WorkRoot, BuildScriptFileName), CreateBuildScript());
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Logger.Write("Cloud version collection folder not available: '" + job.Folder + "'. " + exception.Message, LogLevel.Warning);
                return false;
            }
        }

        /// Moves collected snapshots into the snapshot folder the database reads.
        private static void PrepareSnapshots(Job job)
        {
            try
            {
                DocumentEditHistoryDatabase.PrepareCollectionSnapshots(job.Folder);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Logger.Write("Collected snapshots not moved to their folder. " + exception.Message, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Accepts only "worker:" followed by a process id and start ticks, for example
        /// "worker:1234:638000000000000000"; anything else makes the whole argument invalid.
        /// </summary>
        private static bool TryParseWorker(string part, out Owner owner)
        {
            owner = null;
            string[] fields = part.StartsWith(WorkerPrefix, StringComparison.OrdinalIgnoreCase)
                ? part.Substring(WorkerPrefix.Length).Split(':')
                : Array.Empty<string>();
            if (fields.Length != 2 || !int.TryParse(fields[0], out int processId) || !long.TryParse(fields[1], out long ticks))
                return false;
            // The ticks are taken as UTC, matching how StartWorker writes them.
            owner = new Owner { ProcessId = processId, StartUtc = new DateTime(ticks, DateTimeKind.Utc) };
            return true;
        }

        /// <summary>
        /// A worker ends when its controller has exited or has deleted its work folder, which the
        /// controller does in End.
        /// </summary>
        private static bool IsOwnerActive(Owner owner)
        {
            return IsRunning(owner.ProcessId, owner.StartUtc) && Directory.Exists(owner.WorkFolder);
        }

        /// <summary>
        /// Builds a batch file that starts this Revit executable with the collection argument for
        /// the document's model, without a worker field.
        /// </summary>
        private static string CreateStartScript(Document document)
        {
            ModelPath path = document.GetCloudModelPath();
            string argument = string.Format("{0}{1};{2:D};{3:D}", ArgumentPrefix, path.Region, path.GetProjectGUID(), path.GetModelGUID());
            using (Process current = Process.GetCurrentProcess())
                return string.Join("\r\n", "@echo off", "start \"\" \"" + current.MainModule.FileName + "\" \"" + argument + "\"", string.Empty);
        }

        private static string StartScriptFileName(string modelName)
        {
            // Invalid file name characters become underscores, so the title "A/B" gives "Collector
            // A_B.bat".
            return "Collector " + string.Concat(modelName.Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c)) + ".bat";
        }

        /// Creates the model folder with its start script and the database build script as soon as a cloud model opens.
        /// Files are written only when missing or outdated.
        internal static void PrepareFolder(Document document)
        {
            // Runs only for workshared cloud models in a plain session, and never inside a process
            // that is collecting.
            if (IsActive || IsRequested || !Settings.ModuleDocumentEditHistoryActive.Value || document.IsLinked || document.IsFamilyDocument
                || !document.IsWorkshared || !document.IsModelInCloud)
                return;
            try
            {
                string folder = ModelFolder(document.GetCloudModelPath().GetModelGUID());
                Directory.CreateDirectory(folder);
                WriteIfChanged(Path.Combine(folder, StartScriptFileName(document.Title)), CreateStartScript(document));
                WriteIfChanged(Path.Combine(RootFolder, BuildScriptFileName), CreateBuildScript());
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is Autodesk.Revit.Exceptions.ApplicationException)
            {
                Logger.Write("Collection folder of '" + document.Title + "' not prepared. " + exception.Message, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Skipping identical content avoids rewriting and logging the file each time a model
        /// opens.
        /// </summary>
        private static void WriteIfChanged(string path, string content)
        {
            if (File.Exists(path) && File.ReadAllText(path) == content)
                return;
            TextFileHelper.WriteFileAtomically(path, content, overwrite: true);
            Logger.Write("Collector batch file written: '" + path + "'.");
        }

        /// <summary>
        /// Fills the embedded template's {{Name}} placeholders: RevitFolder and RevitYear come from
        /// this process, and any other name takes the translated string of that key. Each single
        /// quote in a value is doubled, and all line endings become CRLF.
        /// </summary>
        private static string CreateBuildScript()
        {
            string template;
            using (Stream stream = typeof(DocumentEditHistoryCollector).Assembly.GetManifestResourceStream(BuildScriptResource))
            using (StreamReader reader = new StreamReader(stream))
                template = reader.ReadToEnd();
            using (Process current = Process.GetCurrentProcess())
            {
                var values = new Dictionary<string, string>
                {
                    { "RevitFolder", Path.GetDirectoryName(current.MainModule.FileName) },
                    { "RevitYear", Globals.RevitVersionNumber }
                };
                string script = Regex.Replace(template, @"\{\{(\w+)\}\}", match => (values.TryGetValue(match.Groups[1].Value, out string value)
                    ? value : i18n.GetFormatString(match.Groups[1].Value)).Replace("'", "''"));
                return Regex.Replace(script, "\r?\n", "\r\n");
            }
        }

        /// <summary>
        /// The window and the event go first so no new step starts. The background tasks are then
        /// awaited before the work folder is deleted. Worker processes are not stopped here; only
        /// their handles are released.
        /// </summary>
        internal static void Shutdown()
        {
            _window?.Close(); _window = null;
            _event?.Dispose(); _event = null;
            _watchLock?.Dispose(); _watchLock = null;
            StopBackgroundWork();
            // Deleting the work folder also lets the workers see through IsOwnerActive that their
            // controller is gone.
            if (_job != null)
                DeleteDirectory(_job.WorkFolder);
            _job = null;
            foreach (Worker worker in Workers)
                worker.Process.Dispose();
            Workers.Clear();
            _databasePending = _collectionFinished = false;
            Starts.Clear();
            CollectedUtc.Clear();
            _reader = null;
        }

        /// <summary>
        /// The change runs under StatusLock on the shared status, and a copy goes to the window
        /// outside the lock. This lets background tasks and the main thread publish at the same
        /// time.
        /// </summary>
        private static void Publish(Action<DocumentEditHistoryCollectorStatus> change = null)
        {
            DocumentEditHistoryCollectorStatus snapshot;
            lock (StatusLock)
            {
                change?.Invoke(_status);
                snapshot = _status.Copy();
            }
            _window?.Update(snapshot);
        }

        /// <summary>
        /// Called by the window. A changed work root or a vanished work folder first moves the
        /// collection to a new Job, and watching also needs the model's watch lock. The controller
        /// role starts with a pending database build; then the settings are saved and the version
        /// list loads in the background.
        /// </summary>
        private static void RequestStart(DocumentEditHistoryCollectionMode mode, DocumentEditHistoryCollectorSettings settings)
        {
            Job job = _job;
            if (job == null)
                return;
            // Null and empty work roots compare as equal, and case is ignored.
            if (!string.Equals(settings.WorkFolder ?? string.Empty, job.WorkRoot ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                || !Directory.Exists(job.WorkFolder))
            {
                Job moved = new Job(job.Region, job.ProjectGuid, job.ModelGuid, settings.WorkFolder);
                if (!Open(moved))
                {
                    Publish(status => status.Error = "DocumentEditHistoryCollector_WorkFolderUnavailable".Translate(
                        moved.WorkRoot ?? RootFolder));
                    return;
                }
                // The old work folder is deleted only when the new job uses another path;
                // otherwise the folder just created would be deleted.
                if (!string.Equals(moved.WorkFolder, job.WorkFolder, StringComparison.OrdinalIgnoreCase))
                    DeleteDirectory(job.WorkFolder);
                job = _job = moved;
                Logger.Write("Cloud version collection folder changed: '" + job.Folder + "'.", LogLevel.Info);
                Publish(status => { status.Folder = job.Folder; status.Error = null; });
            }
            if (mode == DocumentEditHistoryCollectionMode.Watch && !TryLockWatch(job))
            {
                Logger.Write("Cloud version watching not started. Another Revit instance already watches this model.", LogLevel.Warning);
                Publish(status => status.Error = "DocumentEditHistoryCollector_WatchRunning".Translate());
                return;
            }
            _mode = mode;
            _role = mode == DocumentEditHistoryCollectionMode.Watch ? Role.Collector : Role.Controller;
            // A controller rebuilds the database once, even when nothing new is collected.
            _databasePending = _role == Role.Controller;
            _collectionFinished = false;
            _settings = settings;
            SaveSettings(job);
            Logger.Write(string.Format("Cloud version collection requested. Mode: {0}. Oldest date: {1}. Instances: {2}.",
                mode, settings.OldestDate?.ToString("yyyy-MM-dd") ?? "-", settings.Instances));
            LoadTargets(job);
        }

        /// <summary>
        /// The settings are replaced by a changed copy rather than changed in place, because other
        /// threads read _settings. The raised step lets PlanWorkers apply the new count.
        /// </summary>
        private static void SetInstances(int instances)
        {
            Job job = _job;
            DocumentEditHistoryCollectorSettings settings = _settings;
            if (job == null || settings.Instances == instances)
                return;
            var changed = settings.Copy();
            changed.Instances = instances;
            _settings = changed;
            SaveSettings(job);
            Logger.Write(string.Format("Cloud version collection instances changed to {0}.", instances));
            _event?.Raise();
        }

        /// <summary>
        /// Exit waits for the running work: the next controller step stops the workers and cancels
        /// reading.
        /// </summary>
        private static void RequestExit()
        {
            _exitRequested = true;
            Logger.Write("Cloud version collection exit requested. Revit closes once the read versions are stored.");
            _event?.Raise();
        }

        private static void SaveSettings(Job job)
        {
            try
            {
                TextFileHelper.WriteFileAtomically(job.SettingsPath, JsonConvert.SerializeObject(_settings, Formatting.Indented), overwrite: true);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Logger.Write("Cloud version collection settings not saved. " + exception.Message, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Without a delay, loads the history on a background task, stores it as versions.json,
        /// selects the targets and raises a step. With a delay, it schedules the same call, which
        /// is dropped if the collection has stopped or the job has changed meanwhile.
        /// </summary>
        private static void LoadTargets(Job job, TimeSpan delay = default)
        {
            if (delay > TimeSpan.Zero)
            {
                Publish(status => status.NextCheckUtc = DateTime.UtcNow + delay);
                Task.Delay(delay).ContinueWith(_ =>
                {
                    if (!_stopRequested && ReferenceEquals(_job, job))
                        LoadTargets(job);
                }, TaskScheduler.Default);
                return;
            }
            Publish(status => { status.Loading = true; status.NextCheckUtc = default; });
            TelretiaRuntime.Track(Task.Run(() =>
            {
                try
                {
                    List<HistoryEntry> entries = LoadHistory(job);
                    // versions.json is overwritten at each load with the full history.
                    TextFileHelper.WriteFileAtomically(Path.Combine(job.Folder, "versions.json"), JsonConvert.SerializeObject(entries, Formatting.Indented), overwrite: true);
                    List<HistoryEntry> targets = SelectTargets(job, entries);
                    Logger.Write(string.Format("Cloud version history loaded. Entries: {0}. Versions: {1}–{2}. Mode: {3}. Selected for collection: {4}.",
                        entries.Count, entries.Min(entry => entry.Version), entries.Max(entry => entry.Version), _mode, targets.Count),
                        _mode == DocumentEditHistoryCollectionMode.Watch && targets.Count == 0 ? LogLevel.Debug : LogLevel.Info);
                    // Setting _targets lets the waiting step handlers start work.
                    _targets = targets;
                    Publish(status => { status.Loading = false; status.Error = null; status.TotalTargets = targets.Count; status.Latest = entries.Max(entry => entry.Version); });
                    _event?.Raise();
                }
                catch (Exception exception)
                {
                    Logger.Write("Cloud version history could not be loaded.", LogLevel.Error);
                    /// Exceptions thrown through reflection are wrapped.
                    Logger.Write(exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception, LogLevel.Error);
                    Publish(status => { status.Loading = false; status.Error = "DocumentEditHistoryCollector_HistoryFailed".Translate(); });
                    /// Watching mode tries again after errors.
                    if (_mode == DocumentEditHistoryCollectionMode.Watch && !_stopRequested && ReferenceEquals(_job, job))
                        LoadTargets(job, WatchInterval);
                }
            }));
        }

        /// <summary>
        /// Example for watching: with snapshots up to version 40 and a history up to 43, versions
        /// 41, 42 and 43 are chosen in ascending order. The other modes keep versions whose local
        /// date is on or after the oldest date. All takes them newest first; the daily mode hands
        /// them to SelectDaily.
        /// </summary>
        private static List<HistoryEntry> SelectTargets(Job job, List<HistoryEntry> entries)
        {
            switch (_mode)
            {
                case DocumentEditHistoryCollectionMode.Watch:
                {
                    /// Without any collected snapshot only the newest version is collected, otherwise every newer one.
                    int newest = DocumentEditHistoryDatabase.GetCollectionFiles(job.SnapshotFolder, ".snapshot").Keys.DefaultIfEmpty(0).Max();
                    var fresh = newest == 0
                        ? entries.OrderByDescending(entry => entry.Version).Take(1)
                        : entries.Where(entry => entry.Version > newest);
                    return fresh.OrderBy(entry => entry.Version).ToList();
                }
                default:
                {
                    // Only the date part counts; a null oldest date keeps every version.
                    DateTime? oldest = _settings.OldestDate?.Date;
                    List<HistoryEntry> filtered = entries.Where(entry =>
                        oldest == null || entry.TimeUtc.ToLocalTime().Date >= oldest).ToList();
                    return _mode == DocumentEditHistoryCollectionMode.All ? filtered.OrderByDescending(entry => entry.Version).ToList() : SelectDaily(filtered);
                }
            }
        }

        /// No document is open, so the version list is read from Revit's cloud client.
        private static List<HistoryEntry> LoadHistory(Job job)
        {
            Assembly core = LoadRevitAssembly("RSCloudClient");
            Assembly client = LoadRevitAssembly("Autodesk.C4R.Versioning.Client");
            // The versioning client comes from a static Instance property and is obtained per
            // region.
            object provider = core.GetType("RSCloudClient.ModelPermission.VersioningClientProvider", true)
                .GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).GetValue(null);
            object versioning = provider.GetType().GetMethod("GetClient", new[] { typeof(string) }).Invoke(provider, new object[] { job.Region });
            Type criteriaType = client.GetType("Autodesk.C4R.Versioning.Client.Entities.ModelHistoryQueryCriteria", true);
            object order = Enum.Parse(client.GetType("Autodesk.C4R.Versioning.Client.Entities.ModelHistoryOrder", true), "VersionDescending");
            var getHistory = client.GetType("Autodesk.C4R.Versioning.Client.VersioningClientExtensions", true)
                .GetMethod("GetModelVersionsAsync");
            var result = new List<HistoryEntry>();
            // Pages are read by offset. With 250 versions the offsets 0, 100 and 200 return 100,
            // 100 and 50 entries, and the short page ends the loop. With exactly 200 versions, an
            // empty third page ends it.
            for (int offset = 0; ; offset += HistoryPageSize)
            {
                // The query criteria are constructed from the order, the offset and the page size.
                object criteria = Activator.CreateInstance(criteriaType, order, offset, HistoryPageSize);
                var task = (Task)getHistory.Invoke(null, new object[] { versioning, job.ProjectGuid, job.ModelGuid, criteria, TelretiaRuntime.Cancellation });
                // The asynchronous call is waited for synchronously; LoadTargets runs this method
                // on a background task.
                task.GetAwaiter().GetResult();
                object response = task.GetType().GetProperty("Result").GetValue(task);
                // A null result counts as an empty page, which ends the loop.
                var items = ((System.Collections.IEnumerable)response.GetType().GetProperty("Result").GetValue(response))?.Cast<object>().ToList() ?? new List<object>();
                foreach (object item in items)
                {
                    DateTime time = (DateTime)Read(item, "Time");
                    result.Add(new HistoryEntry
                    {
                        Version = (int)Read(item, "Version"),
                        TimeUtc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc),
                        User = Read(item, "User") as string ?? string.Empty,
                        Comment = Read(item, "Comment") as string ?? string.Empty
                    });
                    // Because the order is descending, the first entry is the newest; its raw time
                    // and kind are logged next to the local time shown.
                    if (result.Count == 1)
                        Logger.Write(string.Format("Newest cloud version {0}: '{1:O}' ({2}), shown as {3:g} local time.", result[0].Version, time, time.Kind, result[0].TimeUtc.ToLocalTime()));
                }
                if (items.Count < HistoryPageSize)
                    break;
            }
            if (result.Count == 0)
                throw new InvalidDataException("The version history is empty.");
            return result;
        }

        /// Prefers the instance Revit already loaded.
        private static Assembly LoadRevitAssembly(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name) ?? Assembly.Load(name);
        }

        /// <summary>
        /// Reads a property by name from a history item of the reflected client type.
        /// </summary>
        private static object Read(object item, string property)
        {
            return item.GetType().GetProperty(property).GetValue(item);
        }

        /// <summary>
        /// Example: a day with version 5 at 09:00 and version 6 at 16:00 gives version 5 for 07:00
        /// (2 h away) and version 6 for 14:00 (2 h against 5 h). A day with a single version gives
        /// it once, after duplicates are removed.
        /// </summary>
        private static List<HistoryEntry> SelectDaily(IEnumerable<HistoryEntry> entries)
        {
            DateTime today = DateTime.Now.Date;
            // Dates are local, and the versions of today are left out.
            var days = entries.GroupBy(entry => entry.TimeUtc.ToLocalTime().Date).Where(day => day.Key < today);
            // When two versions are equally close, the lower version wins.
            return days.SelectMany(day => DailyTimes.Select(time => day.OrderBy(entry => Math.Abs((entry.TimeUtc.ToLocalTime() - day.Key.Add(time)).Ticks)).ThenBy(entry => entry.Version).First()))
                .GroupBy(entry => entry.Version).Select(group => group.First())
                .OrderByDescending(entry => entry.Version).ToList();
        }

        /// <summary>
        /// Watching mode in one process: claims the first open version under the lock, handles it
        /// here through ProcessVersion and rebuilds the database after each success. When nothing
        /// is open, it rebuilds once more, clears the targets and schedules the next history check
        /// after WatchInterval.
        /// </summary>
        private static void CollectorStep(UIApplication application, Job job)
        {
            if (_exitRequested)
            {
                Logger.Write(string.Format("Cloud version collection ended on request. Collected: {0}. Failed: {1}.", _status.Collected, _status.Failed));
                End(application, job, exitRevit: true);
                return;
            }
            List<HistoryEntry> targets = _targets;
            // Null targets mean the history is still loading; LoadTargets raises the next step.
            if (targets == null)
                return;
            MarkStarted();
            if (_stopRequested)
            {
                Logger.Write(string.Format("Cloud version collection stopped because its window was closed. Collected: {0}.", _status.Collected));
                // No further step is raised, so the collector stays idle.
                DeleteDirectory(job.WorkFolder);
                return;
            }
            HistoryEntry entry = null;
            TextFileHelper.WithFileLock(job.LockPath, _ =>
            {
                State state = Scan(job, targets);
                entry = state.Open.FirstOrDefault();
                if (entry != null)
                {
                    using (Process current = Process.GetCurrentProcess())
                    {
                        // The claim names this process, so other processes see the version as
                        // blocked while this process runs.
                        WriteClaim(job, entry.Version, current, download: false);
                        state.Take(entry, download: false);
                    }
                }
                Publish(status => PublishState(status, state));
            });
            if (entry != null)
            {
                // ProcessVersion returns the outcome; the event raised afterwards continues with
                // the next version without waiting for a timer.
                VersionResult result = ProcessVersion(job, entry);
                ApplyResult(result, entry);
                /// The database is updated after every collected version.
                if (result.Success)
                    BuildDatabase(job, PublishDatabase);
                _event?.Raise();
                return;
            }
            BuildDatabase(job, PublishDatabase);
            _targets = null;
            LoadTargets(job, WatchInterval);
        }

        /// <summary>
        /// One controller cycle, run every ControlInterval. It checks the workers, applies the
        /// reader's results, scans and assigns downloads under the lock and keeps reading and
        /// database builds going. It then either ends, stops idle workers or plans more. Revit
        /// exits once no version is open or delayed, nothing is being read or assigned, and no
        /// database build is pending.
        /// </summary>
        private static void ControllerStep(UIApplication application, Job job)
        {
            List<HistoryEntry> targets = _targets;
            bool ending = _exitRequested || _stopRequested;
            // Before the targets have loaded there is nothing to do, unless the collection is
            // ending.
            if (targets == null && !ending)
                return;
            if (targets != null)
                MarkStarted();
            // Workers are checked first so that results of finished downloads are applied before
            // the scan.
            UpdateWorkers(job);
            while (ReadResults.TryDequeue(out var readResult))
            {
                ApplyResult(readResult.Result, readResult.Entry);
                if (readResult.Result.Success)
                    _databasePending = true;
            }
            DateTime now = DateTime.UtcNow;
            // Unknown free memory counts as unlimited.
            _freeMemory = SystemInfoHelper.TryGetPhysicalMemory(out _, out ulong free) ? free : ulong.MaxValue;
            State state = null;
            TextFileHelper.WithFileLock(job.LockPath, _ =>
            {
                // An ending collection scans with an empty target list, which still removes stale
                // claims and returns kept files.
                state = Scan(job, targets ?? new List<HistoryEntry>());
                if (!ending && !_readingFailed)
                    AssignDownloads(job, state);
            });
            bool reading = _reading != null && !_reading.IsCompleted;
            // Reading starts only when an open version lies in the pool and no reader is running.
            if (!ending && !reading && !_readingFailed && state.PooledCount > 0)
            {
                StartReading(job);
                reading = true;
            }
            UpdateDatabaseInBackground(job);
            // A build counts as pending while its task is kept, until a later cycle clears it.
            bool databasePending = _databasePending || _databaseUpdate != null;
            if (ending)
            {
                foreach (Worker worker in Workers.Where(worker => !worker.Stopped).ToList())
                    Stop(worker, "the collection ends");
                // When cancelled, the reader returns its current file to the pool.
                _readCancellation?.Cancel();
            }
            else
            {
                // Delayed versions keep the collection alive until their retry time has passed.
                if (state.Open.Count == 0 && state.Delayed == 0 && !reading && Workers.All(worker => worker.Task == null))
                {
                    if (!_collectionFinished)
                    {
                        foreach (Worker worker in Workers.Where(worker => !worker.Stopped).ToList())
                            Stop(worker, "the collection is finished");
                        _collectionFinished = true;
                        Logger.Write(string.Format("Cloud version collection finished. Collected: {0}. Downloaded: {1}. Failed: {2}. Duration: '{3:d\\.hh\\:mm\\:ss}'.",
                            _status.Collected, _status.Downloaded, _status.Failed, DateTime.UtcNow - _status.StartedUtc));
                    }
                    // Revit exits only after the last database build; until then the following
                    // cycles only poll.
                    if (!databasePending)
                    {
                        End(application, job, exitRevit: true);
                        return;
                    }
                }
                else
                {
                    // After a reading failure no new downloads are assigned, so idle workers are
                    // stopped while busy ones finish.
                    if (_readingFailed)
                        foreach (Worker worker in Workers.Where(worker => worker.Ready && worker.Task == null && !worker.Stopped).ToList())
                            Stop(worker, "reading stopped");
                    else
                        PlanWorkers(job, state);
                }
            }
            // One status row per running worker; the step time falls back to the idle time or the
            // start time.
            List<DocumentEditHistoryCollectorWorker> workers = Workers.Where(worker => !worker.Stopped)
                .Select(worker => new DocumentEditHistoryCollectorWorker
                {
                    ProcessId = worker.Process.Id,
                    Ready = worker.Ready,
                    Version = worker.Progress?.Version ?? 0,
                    StepKey = worker.Progress?.StepKey,
                    StepStartedUtc = worker.Progress?.StepStartedUtc ?? (worker.Ready ? worker.IdleSinceUtc : worker.StartedUtc)
                }).ToList();
            // The reader appears as the first row.
            DocumentEditHistoryCollectorWorker reader = _readingProgress;
            if (reader != null)
                workers.Insert(0, reader);
            Publish(status =>
            {
                PublishState(status, state);
                status.Workers = workers;
                status.RecentAverage = RecentAverage(now);
            });
            // Workers leave the list only once UpdateWorkers sees that their processes have
            // exited, so this waits for every stopped worker to end.
            if (ending && Workers.Count == 0 && !reading && !databasePending)
            {
                Logger.Write(string.Format("Cloud version collection {0}. Collected: {1}. Failed: {2}.",
                    _exitRequested ? "ended on request" : "stopped because its window was closed", _status.Collected, _status.Failed));
                // Closing the window only deletes the work folder; Revit exits only on an exit
                // request.
                End(application, job, exitRevit: _exitRequested);
                return;
            }
            // Each cycle that does not end schedules the next one.
            Poll(job, ControlInterval);
        }

        /// <summary>
        /// Worker cycle: ends Revit when the controller is gone; otherwise it waits for task.json,
        /// handles the version and answers with result.json.
        /// </summary>
        private static void WorkerStep(UIApplication application, Job job)
        {
            if (!IsOwnerActive(_owner))
            {
                Logger.Write(string.Format("Cloud version worker ends because its controlling process {0} stopped.", _owner.ProcessId));
                End(application, job, exitRevit: true);
                return;
            }
            string taskPath = Path.Combine(job.WorkFolder, TaskFileName);
            HistoryEntry entry = ReadJson<HistoryEntry>(taskPath, warn: true);
            if (entry == null)
            {
                Poll(job, WorkerPollInterval);
                return;
            }
            VersionResult result = ProcessVersion(job, entry);
            // The result is written before the task file is deleted, because the controller reads
            // the result as soon as the task file is missing.
            TextFileHelper.WriteFileAtomically(Path.Combine(job.WorkFolder, ResultFileName), JsonConvert.SerializeObject(result), overwrite: true);
            File.Delete(taskPath);
            _event?.Raise();
        }

        private static void MarkStarted()
        {
            if (_status.Started)
                return;
            Logger.Write("Cloud version collection started.");
            Publish(status => { status.Started = true; status.StartedUtc = DateTime.UtcNow; });
        }

        /// <summary>
        /// Marks the status as finished and deletes the work folder. With exitRevit, it also clears
        /// the job, so pending timers raise nothing, and posts Revit's exit command.
        /// </summary>
        private static void End(UIApplication application, Job job, bool exitRevit)
        {
            Publish(status => status.Finished = true);
            DeleteDirectory(job.WorkFolder);
            if (!exitRevit)
                return;
            _job = null;
            application.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.ExitRevit));
        }

        /// <summary>
        /// Schedules one step after the delay. A second call while one is pending is ignored, and
        /// no step is raised for a job that has been replaced.
        /// </summary>
        private static void Poll(Job job, TimeSpan delay)
        {
            if (Interlocked.Exchange(ref _pollPending, 1) == 1)
                return;
            Task.Delay(delay).ContinueWith(_ =>
            {
                Interlocked.Exchange(ref _pollPending, 0);
                if (ReferenceEquals(_job, job))
                    _event?.Raise();
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// For each worker: removes exited processes and returns their downloads to the pool, marks
        /// a worker ready when its work folder appears and closes startup dialogs. It also stops
        /// workers that start too slowly or have lost their folder, reads progress and applies
        /// finished results.
        /// </summary>
        private static void UpdateWorkers(Job job)
        {
            DateTime now = DateTime.UtcNow;
            // Example: starts averaging 3 min give a limit of 9 min; averages below 100 s keep the
            // 5 min minimum.
            TimeSpan startLimit = TimeSpan.FromTicks(Math.Max(MinimumStartLimit.Ticks, AverageStart().Ticks * StartLimitFactor));
            foreach (Worker worker in Workers.ToList())
            {
                if (worker.Process.HasExited)
                {
                    if (!worker.Stopped)
                        Logger.Write("Cloud version " + worker.Name + " ended unexpectedly" + (worker.Task != null ? string.Format(" while working on version {0}", worker.Task.Version) : string.Empty) + ".", LogLevel.Warning);
                    RemoveWorkFolder(job, worker.Folder);
                    DeleteDirectory(worker.TempFolder);
                    worker.Process.Dispose();
                    Workers.Remove(worker);
                    continue;
                }
                if (worker.Stopped)
                    continue;
                if (!worker.Ready)
                {
                    // The worker creates this folder in Start, so its appearance marks the end of
                    // the worker's Revit startup.
                    if (Directory.Exists(worker.Folder))
                    {
                        worker.Ready = true;
                        worker.IdleSinceUtc = now;
                        TimeSpan start = now - worker.StartedUtc;
                        Publish(status => { status.Starts++; status.StartTotal += start; status.LastStart = start; });
                        Starts.Enqueue(start);
                        if (Starts.Count > RecentStarts)
                            Starts.Dequeue();
                        Logger.Write(string.Format("Cloud version {0} ready after {1:F0} s.", worker.Name, start.TotalSeconds));
                    }
                    if (!worker.Ready)
                        CloseStartDialogs(worker);
                }
                if (!worker.Ready && now - worker.StartedUtc > startLimit)
                    Stop(worker, string.Format("it was not ready after {0:F0} min", startLimit.TotalMinutes), LogLevel.Warning);
                else if (worker.Ready && !Directory.Exists(worker.Folder))
                    Stop(worker, "its work folder is missing");
                else if (worker.Task != null)
                {
                    if (File.Exists(Path.Combine(worker.Folder, TaskFileName)))
                    {
                        var progress = ReadJson<DocumentEditHistoryCollectorWorker>(Path.Combine(worker.Folder, StepFileName), warn: false);
                        // A step file left from an earlier task is ignored by comparing the
                        // versions.
                        if (progress?.Version == worker.Task.Version)
                            worker.Progress = progress;
                    }
                    else
                    {
                        // A missing task file means the worker has finished; a missing or
                        // unreadable result is only logged.
                        string resultPath = Path.Combine(worker.Folder, ResultFileName);
                        VersionResult result = ReadJson<VersionResult>(resultPath);
                        // The result file is deleted so that the next task of this worker cannot
                        // pick it up again.
                        File.Delete(resultPath);
                        if (result != null)
                            ApplyResult(result, worker.Task);
                        else
                            Logger.Write(string.Format("Cloud version {0}: {1} left no result.", worker.Task.Version, worker.Name), LogLevel.Warning);
                        worker.Task = null;
                        worker.Progress = null;
                        worker.IdleSinceUtc = now;
                    }
                }
            }
        }

        /// Closes the visible dialogs of a starting worker, reporting each once.
        private static void CloseStartDialogs(Worker worker)
        {
            // First collects the worker's visible top-level windows of the standard Windows dialog
            // class, then closes them. The callback returns true so the enumeration continues over
            // all windows.
            uint processId = (uint)worker.Process.Id;
            var dialogs = new List<IntPtr>();
            EnumWindows((window, _) =>
            {
                GetWindowThreadProcessId(window, out uint windowProcessId);
                if (windowProcessId == processId && IsWindowVisible(window) && WindowClassName(window) == "#32770")
                    dialogs.Add(window);
                return true;
            }, IntPtr.Zero);
            foreach (IntPtr dialog in dialogs)
            {
                if (worker.ClosedDialogs.Add(dialog))
                    Logger.Write("Cloud version " + worker.Name + ": closing startup dialog. " + DialogText(dialog), LogLevel.Warning);
                // The close message is posted again at each cycle while the dialog stays open, but
                // only the first time is logged.
                PostMessage(dialog, WmClose, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Returns the first text element of the dialog through UI Automation, cut to 300
        /// characters, or an empty string when the dialog has gone away.
        /// </summary>
        private static string DialogText(IntPtr dialog)
        {
            try
            {
                System.Windows.Automation.AutomationElement text = System.Windows.Automation.AutomationElement.FromHandle(dialog)?.FindFirst(
                    System.Windows.Automation.TreeScope.Descendants,
                    new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty, System.Windows.Automation.ControlType.Text));
                string message = text?.Current.Name ?? string.Empty;
                return message.Length > 300 ? message.Substring(0, 300) + "…" : message;
            }
            catch (Exception exception) when (exception is System.Windows.Automation.ElementNotAvailableException || exception is COMException)
            {
                return string.Empty;
            }
        }

        private static string WindowClassName(IntPtr window)
        {
            var name = new System.Text.StringBuilder(256);
            if (GetClassName(window, name, name.Capacity) <= 0)
                return string.Empty;
            return name.ToString();
        }

        /// <summary>
        /// Gives each idle ready worker, the longest idle first, the next open version not yet in
        /// the pool. It stops when nothing is left or when pooled plus downloading files reach
        /// MaxPoolFiles; with 12 pooled and 2 downloading, one more download is assigned.
        /// </summary>
        private static void AssignDownloads(Job job, State state)
        {
            DateTime now = DateTime.UtcNow;
            foreach (Worker worker in Workers.Where(worker => worker.Ready && worker.Task == null && !worker.Stopped).OrderBy(worker => worker.IdleSinceUtc).ToList())
            {
                HistoryEntry entry = state.Open.FirstOrDefault(item => !state.Pooled.Contains(item.Version));
                if (entry == null || state.PooledCount + state.Downloading >= MaxPoolFiles)
                    return;
                // The claim names the worker's process, so the version stays blocked while that
                // worker runs.
                WriteClaim(job, entry.Version, worker.Process, download: true);
                TextFileHelper.WriteFileAtomically(Path.Combine(worker.Folder, TaskFileName), JsonConvert.SerializeObject(entry), overwrite: true);
                // Taking the entry out of the state keeps the counts right for the next worker in
                // this loop.
                state.Take(entry, download: true);
                worker.Task = entry;
                worker.AssignedUtc = now;
                worker.Progress = new DocumentEditHistoryCollectorWorker { Version = entry.Version, StepKey = StepDownloadKey, StepStartedUtc = now };
                Logger.Write(string.Format("Cloud version {0} assigned to {1} for download.", entry.Version, worker.Name), LogLevel.Debug);
            }
        }

        /// <summary>
        /// Mean of the recent start durations, or the default before any worker has been ready.
        /// </summary>
        private static TimeSpan AverageStart()
        {
            if (Starts.Count <= 0)
                return DefaultStartDuration;
            return TimeSpan.FromTicks((long)Starts.Average(item => item.Ticks));
        }

        /// <summary>
        /// Stops idle workers, the longest idle first, while nothing is left to download or more
        /// workers run than set. It then starts at most one worker when fewer run than set, fewer
        /// are starting or idle than downloads are needed, enough memory is free and the last start
        /// is at least WorkerStartSpacing ago.
        /// </summary>
        private static void PlanWorkers(Job job, State state)
        {
            List<Worker> running = Workers.Where(worker => !worker.Stopped).ToList();
            int downloadable = state.Downloadable;
            foreach (Worker worker in running.Where(worker => worker.Ready && worker.Task == null).OrderBy(worker => worker.IdleSinceUtc).ToList())
            {
                if (downloadable > 0 && running.Count <= _settings.Instances)
                    break;
                Stop(worker, downloadable == 0 ? "nothing is left to download" : "fewer instances are set");
                running.Remove(worker);
            }
            // Example: 10 downloadable versions with 12 pooled and 2 downloading give min(10, 15 −
            // 12 − 2) = 1 needed download.
            int needed = Math.Min(downloadable, MaxPoolFiles - state.PooledCount - state.Downloading);
            // Starting workers count as available, so a slow start does not trigger further
            // starts.
            int available = running.Count(worker => !worker.Ready || worker.Task == null);
            if (running.Count >= _settings.Instances || available >= needed || _freeMemory < MinimumFreeMemory
                || DateTime.UtcNow - _lastWorkerStartUtc < WorkerStartSpacing)
                return;
            Worker started = StartWorker(job);
            if (started != null)
                Workers.Add(started);
        }

        /// <summary>
        /// Returns the mean time per collected version over the last 30 minutes; for example, 10
        /// versions give 3 minutes. Returns null before the collection has run 30 minutes or when
        /// nothing was collected in that window.
        /// </summary>
        private static TimeSpan? RecentAverage(DateTime now)
        {
            while (CollectedUtc.Count > 0 && now - CollectedUtc.Peek() > RecentWindow)
                CollectedUtc.Dequeue();
            if (!_status.Started || now - _status.StartedUtc < RecentWindow || CollectedUtc.Count <= 0)
                return null;
            return TimeSpan.FromTicks(RecentWindow.Ticks / CollectedUtc.Count);
        }

        /// <summary>
        /// Starts another instance of this Revit executable as a worker, with its own temp folder
        /// and the work root in its environment. The temp folder's name uses the controller's id
        /// and its start time in seconds, which RemoveStaleWorkFolders parses to remove the folder
        /// once the controller has ended.
        /// </summary>
        private static Worker StartWorker(Job job)
        {
            // Set before the attempt, so a failed start also waits WorkerStartSpacing before the
            // next one.
            _lastWorkerStartUtc = DateTime.UtcNow;
            using (Process current = Process.GetCurrentProcess())
            {
                DateTime currentStartUtc = current.StartTime.ToUniversalTime();
                string argument = string.Format("{0}{1};{2:D};{3:D};{4}{5}:{6}",
                    ArgumentPrefix, job.Region, job.ProjectGuid, job.ModelGuid, WorkerPrefix, current.Id, currentStartUtc.Ticks);
                string tempFolder = Path.Combine(job.TempRoot,
                    string.Format("{0}-{1}", current.Id, currentStartUtc.Ticks / TimeSpan.TicksPerSecond),
                    (++_workerNumber).ToString(CultureInfo.InvariantCulture));
                try
                {
                    Directory.CreateDirectory(tempFolder);
                    var startInfo = new ProcessStartInfo(current.MainModule.FileName, "\"" + argument + "\" /nosplash") { UseShellExecute = false };
                    // TEMP and TMP point into the worker's own folder, so its temporary files are
                    // removed together with that folder.
                    startInfo.EnvironmentVariables["TEMP"] = startInfo.EnvironmentVariables["TMP"] = tempFolder;
                    startInfo.EnvironmentVariables[WorkRootVariable] = job.WorkRoot ?? string.Empty;
                    Process process = Process.Start(startInfo);
                    var worker = new Worker
                    {
                        Process = process,
                        StartedUtc = _lastWorkerStartUtc,
                        TempFolder = tempFolder,
                        Folder = Path.Combine(Path.GetDirectoryName(job.WorkFolder), string.Format("{0}-{1}", process.Id, process.StartTime.ToUniversalTime().Ticks))
                    };
                    Logger.Write("Cloud version " + worker.Name + " started.");
                    return worker;
                }
                catch (Exception exception) when (exception is Win32Exception || exception is InvalidOperationException
                    || exception is IOException || exception is UnauthorizedAccessException)
                {
                    Logger.Write("Cloud version worker could not be started.", LogLevel.Error);
                    Logger.Write(exception, LogLevel.Error);
                    return null;
                }
            }
        }

        /// <summary>
        /// Marks the worker as stopped before killing it, so UpdateWorkers later removes it without
        /// an unexpected-end warning; a second call does nothing.
        /// </summary>
        private static void Stop(Worker worker, string reason, LogLevel level = LogLevel.Info)
        {
            if (worker.Stopped)
                return;
            worker.Stopped = true;
            Logger.Write("Cloud version " + worker.Name + " stopped because " + reason + ".", level);
            try
            {
                worker.Process.Kill();
            }
            catch (Exception exception) when (exception is Win32Exception || exception is InvalidOperationException)
            {
                Logger.Write("Cloud version " + worker.Name + " could not be stopped. " + exception.Message, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Builds the state from the model folder's files while the caller holds the lock. A
        /// failure record with two attempts skips its version and deletes its pooled file, a live
        /// claim blocks its version, and a stale claim is deleted. Open holds the targets that are
        /// neither collected, skipped nor blocked, minus delayed versions not yet in the pool.
        /// </summary>
        private static State Scan(Job job, List<HistoryEntry> targets)
        {
            var state = new State();
            var collected = new HashSet<int>(DocumentEditHistoryDatabase.GetCollectionFiles(job.SnapshotFolder, ".snapshot").Keys);
            var skipped = new HashSet<int>();
            var delayed = new HashSet<int>();
            foreach (string file in Directory.EnumerateFiles(job.Folder, "v*.*"))
            {
                string extension = Path.GetExtension(file);
                // Names such as v12.claim parse to 12; other files matching v*.*, such as
                // versions.json, fail the parse and are ignored.
                if (!int.TryParse(Path.GetFileNameWithoutExtension(file).Substring(1), out int version))
                    continue;
                if (extension.Equals(".failed", StringComparison.OrdinalIgnoreCase))
                {
                    Failure failure = ReadJson<Failure>(file);
                    // Failures recorded by another reader build no longer count: the kept file
                    // returns to the pool and the version stays open.
                    if (failure?.Reader != null && failure.Reader != ReaderStamp)
                        ReturnKeptFile(job, version);
                    else if (failure?.Attempts >= MaxAttempts)
                        skipped.Add(version);
                    else if (failure?.RetryUtc > DateTime.UtcNow)
                        delayed.Add(version);
                }
                else if (extension.Equals(".claim", StringComparison.OrdinalIgnoreCase))
                {
                    Claim claim = ReadJson<Claim>(file);
                    if (IsLive(claim, file))
                    {
                        state.Blocked.Add(version);
                        // Only download claims count toward the pool limit.
                        if (claim?.Loader == true)
                            state.Downloading++;
                    }
                    else
                    {
                        Logger.Write("Stale cloud version claim removed: '" + Path.GetFileName(file) + "'.");
                        File.Delete(file);
                    }
                }
            }
            foreach (KeyValuePair<int, string> pooled in Directory.Exists(job.PoolFolder)
                ? DocumentEditHistoryDatabase.GetCollectionFiles(job.PoolFolder, ".rvt") : new SortedDictionary<int, string>())
            {
                // Pooled files of collected or skipped versions are no longer needed.
                if (collected.Contains(pooled.Key) || skipped.Contains(pooled.Key))
                    DeleteEntry(pooled.Value);
                else
                    state.Pooled.Add(pooled.Key);
            }
            foreach (KeyValuePair<int, string> kept in Directory.Exists(job.FailedFolder)
                ? DocumentEditHistoryDatabase.GetCollectionFiles(job.FailedFolder, ".rvt") : new SortedDictionary<int, string>())
            {
                // A kept failed file is dropped once its version has been collected after all.
                if (collected.Contains(kept.Key))
                    DeleteEntry(kept.Value);
            }
            // These counts cover only the current targets, not every file in the folder.
            state.Collected = targets.Count(entry => collected.Contains(entry.Version));
            state.Skipped = targets.Count(entry => skipped.Contains(entry.Version));
            state.Open = targets.Where(entry => !collected.Contains(entry.Version) && !skipped.Contains(entry.Version)
                && !state.Blocked.Contains(entry.Version)).ToList();
            // A delayed version that is already in the pool stays open, because it needs only
            // reading.
            state.Delayed = state.Open.RemoveAll(entry => delayed.Contains(entry.Version) && !state.Pooled.Contains(entry.Version));
            return state;
        }

        private static void PublishState(DocumentEditHistoryCollectorStatus status, State state)
        {
            status.TotalCollected = state.Collected;
            status.TotalSkipped = state.Skipped;
            status.InProgress = state.Blocked.Count;
            status.Pool = state.PooledCount;
            status.Version = 0;
        }

        /// <summary>
        /// Records the claiming process with its start time and machine, so IsLive can tell a live
        /// claim from one left by an ended process.
        /// </summary>
        private static void WriteClaim(Job job, int version, Process process, bool download)
        {
            TextFileHelper.WriteFileAtomically(job.ClaimPath(version), JsonConvert.SerializeObject(new Claim
            {
                ProcessId = process.Id,
                ProcessStartUtc = process.StartTime.ToUniversalTime(),
                MachineName = Environment.MachineName,
                RevitVersion = Globals.RevitVersionNumber,
                ClaimedUtc = DateTime.UtcNow,
                Loader = download
            }, Formatting.Indented), overwrite: true);
        }

        /// <summary>
        /// A failure is always counted, but only a success adds statistics. A successful download
        /// into the pool adds only the download figures, while a stored snapshot counts as
        /// collected with its capture time.
        /// </summary>
        private static void ApplyResult(VersionResult result, HistoryEntry entry)
        {
            Publish(status =>
            {
                if (result.Failed)
                    status.Failed++;
                if (!result.Success)
                    return;
                if (result.Download is TimeSpan download)
                {
                    status.Downloaded++;
                    status.DownloadTotal += download;
                    status.LastDownload = download;
                }
                if (result.Pooled)
                    return;
                CollectedUtc.Enqueue(DateTime.UtcNow);
                status.Collected++;
                status.TotalCollected++;
                status.CaptureTotal += result.Capture;
                status.LastCapture = result.Capture;
                status.LastVersion = "DocumentEditHistoryCollector_LastValue".Translate(
                    entry.Version, entry.TimeUtc.ToLocalTime().ToString("g"), entry.User, DocumentEditHistoryCollectorWindowHost.Format(result.Capture));
            });
        }

        /// <summary>
        /// Each reading run gets a new cancellation source; the old one is disposed first.
        /// </summary>
        private static void StartReading(Job job)
        {
            _readCancellation?.Dispose();
            _readCancellation = new CancellationTokenSource();
            CancellationToken cancellation = _readCancellation.Token;
            _reading = TelretiaRuntime.Track(Task.Run(() => ReadPool(job, cancellation)));
        }

        /// <summary>
        /// Takes pooled open versions one at a time until none is left, the token is cancelled, the
        /// job changes or reading fails. Each file is moved into this process's work folder under
        /// the lock and read outside it, so other processes can scan meanwhile.
        /// </summary>
        private static void ReadPool(Job job, CancellationToken cancellation)
        {
            try
            {
                while (!cancellation.IsCancellationRequested && ReferenceEquals(_job, job) && !_readingFailed)
                {
                    HistoryEntry entry = null;
                    TextFileHelper.WithFileLock(job.LockPath, _ =>
                    {
                        State state = Scan(job, _targets ?? new List<HistoryEntry>());
                        entry = state.Open.FirstOrDefault(item => state.Pooled.Contains(item.Version));
                        if (entry == null)
                            return;
                        using (Process current = Process.GetCurrentProcess())
                        {
                            WriteClaim(job, entry.Version, current, download: false);
                            // After the move the version is no longer in the pool, and the claim
                            // blocks it for other readers.
                            File.Move(job.PoolPath(entry.Version), ReadPath(job, entry.Version));
                        }
                    });
                    if (entry == null)
                        return;
                    ReadResults.Enqueue((ReadVersion(job, entry, cancellation), entry));
                    // The raised step applies the result on the main thread.
                    _event?.Raise();
                }
            }
            catch (Exception exception)
            {
                // Any unexpected error stops reading until StopBackgroundWork resets the flag.
                _readingFailed = true;
                Logger.Write("Reading of collected cloud versions stopped after an unexpected error.", LogLevel.Error);
                Logger.Write(exception, LogLevel.Error);
                Publish(status => status.Error = "DocumentEditHistoryCollector_ReadFailed".Translate());
            }
        }

        private static string ReadPath(Job job, int version)
        {
            return Path.Combine(job.WorkFolder, string.Format("v{0}.rvt", version));
        }

        /// <summary>
        /// Reads one moved file into a snapshot. Cancellation moves the file back to the pool.
        /// Other errors keep the file in the failed folder and record an attempt, and missing
        /// categories stop all further reading. The file and the claim are removed at the end in
        /// every case.
        /// </summary>
        private static VersionResult ReadVersion(Job job, HistoryEntry entry, CancellationToken cancellation)
        {
            var result = new VersionResult { Version = entry.Version };
            string path = ReadPath(job, entry.Version);
            using (Process current = Process.GetCurrentProcess())
            {
                _readingProgress = new DocumentEditHistoryCollectorWorker
                {
                    ProcessId = current.Id,
                    Ready = true,
                    Version = entry.Version,
                    StepKey = StepCaptureKey,
                    StepStartedUtc = DateTime.UtcNow
                };
            }
            Publish();
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                WriteFileSnapshot(job, entry, path, cancellation);
                result.Capture = stopwatch.Elapsed;
                result.Success = true;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                try
                {
                    File.Move(path, job.PoolPath(entry.Version));
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    Logger.Write(string.Format("Cloud version {0} not returned to the pool. {1}", entry.Version, exception.Message), LogLevel.Warning);
                }
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                RecordReadFailure(job, entry.Version, "read", path, exception);
                result.Failed = true;
                if (exception is DocumentEditHistoryFileReader.MissingCategoryException missing)
                {
                    _readingFailed = true;
                    string categories = string.Join(", ", missing.CategoryIds);
                    Logger.Write(string.Format("Reading and downloads of cloud versions stopped because version {0} holds categories missing from the category table: {1}.",
                        entry.Version, categories), LogLevel.Error);
                    Publish(status => status.Error = "DocumentEditHistoryCollector_MissingCategory".Translate(entry.Version, categories));
                }
            }
            finally
            {
                _readingProgress = null;
                // After a success the file is still here and is deleted; after a cancellation or
                // failure it has already been moved away.
                if (File.Exists(path))
                    DeleteEntry(path);
                File.Delete(job.ClaimPath(entry.Version));
            }
            return result;
        }

        /// <summary>
        /// The reader is shared, so calls to it are serialized by locking it. A file holding a
        /// different version from the one requested counts as a read failure. The snapshot takes
        /// its time and user from the history entry, and a successful write removes any failure
        /// record of the version.
        /// </summary>
        private static void WriteFileSnapshot(Job job, HistoryEntry entry, string path, CancellationToken cancellation)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            DocumentEditHistoryFileReader.Result read;
            lock (_reader)
                read = _reader.Read(path, cancellation);
            if (read.CloudVersion != entry.Version)
                throw new InvalidDataException(string.Format("The downloaded file holds version {0} instead of {1}.", read.CloudVersion, entry.Version));
            var snapshot = new DocumentEditHistorySnapshot
            {
                SnapshotId = Guid.NewGuid().ToString("D"),
                CreatedUtc = entry.TimeUtc,
                CreatedByRevitUserName = entry.User,
                CloudVersion = entry.Version,
                RevitVersionNumber = Globals.RevitVersionNumber ?? string.Empty,
                AddinVersion = Globals.AddinVersionNumber ?? string.Empty,
                Document = new DocumentEditHistoryDocumentSnapshot
                {
                    DocumentTitle = Path.GetFileNameWithoutExtension(read.CentralPath),
                    CloudProjectGuid = job.ProjectGuid.ToString("D"),
                    CloudModelGuid = job.ModelGuid.ToString("D"),
                    Region = job.Region
                },
                ElementCount = read.Elements.Count,
                Elements = read.Elements
            };
            // The snapshot's file name is derived from the version and its time.
            DocumentEditHistorySnapshotStorage.WriteBucketedSnapshot(
                Path.Combine(job.SnapshotFolder, DocumentEditHistoryDatabase.GetCollectionSnapshotName(entry.Version, entry.TimeUtc)), snapshot);
            File.Delete(job.FailurePath(entry.Version));
            Logger.Write(string.Format("Cloud version {0} read from the file. Elements: {1}. Element records: {2}, of them decoded {3}, the rest known from earlier versions. Duration: {4:F1} s.",
                entry.Version, snapshot.ElementCount, read.Scanned, read.Decoded, stopwatch.Elapsed.TotalSeconds));
        }

        /// <summary>
        /// Builds the history database from the model folder with up to DatabaseThreads threads.
        /// Progress, completion, a build held by another process (a null result) or a failure are
        /// all reported through the callback.
        /// </summary>
        private static void BuildDatabase(Job job, Action<DatabaseState> report)
        {
            try
            {
                DocumentEditHistoryCollectionBuild build = DocumentEditHistoryDatabase.BuildCollection(job.Folder, Math.Min(DatabaseThreads, Environment.ProcessorCount),
                    (number, count, _) => report(new DatabaseState { Number = number, Count = count }));
                if (build == null)
                    Logger.Write("History database not updated by this instance. Another process builds it.", LogLevel.Warning);
                report(new DatabaseState { Finished = true, Busy = build == null, Total = build?.Total ?? 0 });
            }
            catch (Exception exception)
            {
                Logger.Write("History database could not be built from the collected versions.", LogLevel.Error);
                Logger.Write(exception, LogLevel.Error);
                report(new DatabaseState { Finished = true, Failed = true });
            }
        }

        /// <summary>
        /// Chooses the status text; a finished build without a total leaves the earlier text in
        /// place.
        /// </summary>
        private static void PublishDatabase(DatabaseState state)
        {
            string text = state.Failed ? "DocumentEditHistoryCollector_DatabaseFailed".Translate()
                : state.Busy ? "DocumentEditHistoryCollector_DatabaseBusy".Translate()
                : !state.Finished ? "DocumentEditHistoryCollector_DatabaseBuilding".Translate(state.Number, state.Count)
                : state.Total > 0 ? "DocumentEditHistoryCollector_DatabaseReady".Translate(state.Total)
                : null;
            if (text != null)
                Publish(status => status.Database = text);
        }

        /// <summary>
        /// Runs at most one build at a time. When a finished build found the database busy, the
        /// request is kept for the next cycle. Otherwise a pending request starts a new build whose
        /// reports raise steps, so the controller sees its end promptly.
        /// </summary>
        private static void UpdateDatabaseInBackground(Job job)
        {
            if (_databaseUpdate != null)
            {
                if (!_databaseUpdate.IsCompleted)
                    return;
                if (_databaseOutcome?.Busy == true)
                    _databasePending = true;
                _databaseUpdate = null;
            }
            if (!_databasePending)
                return;
            _databasePending = false;
            _databaseOutcome = null;
            _databaseUpdate = TelretiaRuntime.Track(Task.Run(() => BuildDatabase(job, state =>
            {
                // Only the final report is kept as the outcome; progress reports only update the
                // text.
                if (state.Finished)
                    _databaseOutcome = state;
                PublishDatabase(state);
                _event?.Raise();
            })));
        }

        /// <summary>
        /// Closes WPF windows that appeared after the given set was taken and that run on other
        /// dispatcher threads, skipping windows from this module's assembly. Each window is closed
        /// on its own dispatcher.
        /// </summary>
        private static void CloseDownloadProgressWindows(HashSet<PresentationSource> windowsBefore)
        {
            foreach (var source in PresentationSource.CurrentSources.OfType<PresentationSource>().Where(source => !windowsBefore.Contains(source)).ToList())
            {
                if (source.Dispatcher.Thread != Thread.CurrentThread && !source.Dispatcher.HasShutdownStarted)
                    source.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!source.IsDisposed && source.RootVisual is System.Windows.Window leftover && !ReferenceEquals(leftover.GetType().Assembly, typeof(DocumentEditHistoryCollector).Assembly))
                        {
                            Logger.Write("Closing leftover Revit progress window '" + leftover.Title + "'.", LogLevel.Debug);
                            leftover.Close();
                        }
                    }));
            }
        }
        /// <summary>
        /// Runs each step on Revit's main thread and dispatches it by role. An unexpected error
        /// shuts the collection down; a worker then also exits Revit, while the other roles show a
        /// toast.
        /// </summary>
        private sealed class StepHandler : IExternalEventHandler
        {
            public string GetName() { return "DocumentEditHistory cloud version collection"; }

            public void Execute(UIApplication application)
            {
                using (IDisposable operation = TelretiaRuntime.EnterOperation())
                {
                    Job job = _job;
                    // When EnterOperation yields null or no job exists, the step does nothing.
                    if (operation == null || job == null)
                        return;
                    try
                    {
                        if (_role == Role.Controller)
                            ControllerStep(application, job);
                        else if (_role == Role.Collector)
                            CollectorStep(application, job);
                        else
                            WorkerStep(application, job);
                    }
                    catch (Exception exception)
                    {
                        Logger.Write("Cloud version collection stopped after an unexpected error.", LogLevel.Error);
                        Logger.Write(exception, LogLevel.Error);
                        bool worker = _role == Role.Worker;
                        if (!worker)
                            ToastService.Show(TitleKey.Translate(), "DocumentEditHistoryCollector_Stopped".Translate(), 6, ToastKind.Error);
                        Shutdown();
                        if (worker)
                            application.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.ExitRevit));
                    }
                }
            }
        }

        /// Cancels the file reading and waits up to 30 seconds for it and the database update.
        private static void StopBackgroundWork()
        {
            _readCancellation?.Cancel();
            // Tasks that do not end within 30 seconds are left running, and their errors are
            // ignored here.
            Task[] tasks = new[] { _reading, _databaseUpdate }.Where(task => task != null).ToArray();
            try { Task.WaitAll(tasks, TimeSpan.FromSeconds(30)); }
            catch (AggregateException) { }
            _databaseUpdate = null; _reading = null;
            _readCancellation?.Dispose(); _readCancellation = null;
            _readingProgress = null;
            _databaseOutcome = null;
            // Clears the failure flag and drops unapplied read results, so the next collection
            // starts fresh.
            _readingFailed = false;
            while (ReadResults.TryDequeue(out _))
            { }
        }

        /// <summary>
        /// Keeps watch.lock open without sharing for as long as this process watches, so another
        /// process fails to open it; the process that already holds it succeeds again.
        /// </summary>
        private static bool TryLockWatch(Job job)
        {
            if (_watchLock != null)
                return true;
            try
            {
                _watchLock = new FileStream(job.WatchLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves the failed file into the failed folder, replacing an older copy, then records the
        /// failure stamped with this reader build. Missing categories count as two attempts, which
        /// reaches MaxAttempts at once.
        /// </summary>
        private static void RecordReadFailure(Job job, int version, string step, string path, Exception exception)
        {
            try
            {
                Directory.CreateDirectory(job.FailedFolder);
                File.Delete(job.FailedPath(version));
                File.Move(path, job.FailedPath(version));
            }
            catch (Exception moveException) when (moveException is IOException || moveException is UnauthorizedAccessException)
            {
                Logger.Write(string.Format("Cloud version {0} file not kept after its failure. {1}", version, moveException.Message), LogLevel.Warning);
            }
            RecordFailure(job, version, step, exception, exception is DocumentEditHistoryFileReader.MissingCategoryException ? MaxAttempts : 1, reader: ReaderStamp);
        }

        /// Versions kept after a failure of another reader build return to the pool, because that failure no longer applies.
        private static void ReturnKeptFile(Job job, int version)
        {
            string keptPath = job.FailedPath(version);
            // Nothing moves when no file was kept or when the pool already holds the version.
            if (!File.Exists(keptPath) || File.Exists(job.PoolPath(version)))
                return;
            try
            {
                Directory.CreateDirectory(job.PoolFolder);
                File.Move(keptPath, job.PoolPath(version));
                Logger.Write(string.Format("Cloud version {0} returned to the pool, since another build reads it now.", version));
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Logger.Write(string.Format("Cloud version {0} not returned to the pool. {1}", version, exception.Message), LogLevel.Warning);
            }
        }

        /// Attempts add up unless the earlier failure was recorded by another reader build.
        private static void RecordFailure(Job job, int version, string step, Exception exception, int attempts, DateTime? retryUtc = null, string reader = null)
        {
            string path = job.FailurePath(version);
            Failure previous = ReadJson<Failure>(path);
            // Example: a first failure writes 1 attempt, and a second one by the same build writes
            // 2, after which Scan skips the version. A previous record without a reader stamp also
            // adds up.
            if (previous != null && (previous.Reader == null || previous.Reader == reader))
                attempts += previous.Attempts;
            TextFileHelper.WriteFileAtomically(path, JsonConvert.SerializeObject(new Failure
            {
                Attempts = attempts, Step = step, Error = exception?.Message ?? step,
                LastAttemptUtc = DateTime.UtcNow, RetryUtc = retryUtc, Reader = reader
            }, Formatting.Indented), overwrite: true);
            // With a retry time the version is only delayed and not reported as failed.
            if (retryUtc != null)
            {
                Logger.Write(string.Format("Cloud version {0} is not available yet ({1}) and is tried again after {2:t}.", version, step, retryUtc.Value.ToLocalTime()), LogLevel.Warning);
                return;
            }
            Logger.Write(string.Format("Cloud version {0} failed at step '{1}'. Attempt {2} of {3}.", version, step, attempts, MaxAttempts),
                attempts >= MaxAttempts ? LogLevel.Error : LogLevel.Warning);
            if (exception != null)
                Logger.Write(exception, LogLevel.Error);
        }

        /// <summary>
        /// JSON failure record: the attempts, the failing step and its message, and an optional
        /// retry time and reader stamp.
        /// </summary>
        private sealed class Failure
        {
            public int Attempts { get; set; }
            public string Step { get; set; }
            public string Error { get; set; }
            public DateTime LastAttemptUtc { get; set; }
            public DateTime? RetryUtc { get; set; }
            public string Reader { get; set; }
        }

        /// <summary>
        /// Removes temp folders and work folders of processes that no longer run, returning their
        /// downloads to the pool, and deletes .tmp files older than StaleTemporaryAge from the
        /// model and pool folders. Work folders are handled under the claims lock, so no scan sees
        /// a half-moved file.
        /// </summary>
        private static void RemoveStaleWorkFolders(Job job)
        {
            try
            {
                foreach (string folder in Directory.Exists(job.TempRoot) ? Directory.GetDirectories(job.TempRoot) : Array.Empty<string>())
                {
                    string[] parts = Path.GetFileName(folder).Split('-');
                    // Temp folder names hold start seconds while work folder names hold start
                    // ticks, matching StartWorker and Job.
                    if (parts.Length == 2 && int.TryParse(parts[0], out int processId) && long.TryParse(parts[1], out long seconds)
                        && !IsRunning(processId, new DateTime(seconds * TimeSpan.TicksPerSecond, DateTimeKind.Utc)))
                    {
                        Logger.Write("Temporary folder of ended collection process removed: '" + folder + "'.");
                        DeleteEntry(folder);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Logger.Write("Temporary folders of ended collection processes not checked. " + exception.Message, LogLevel.Warning);
            }
            string root = Path.GetDirectoryName(job.WorkFolder);
            if (!Directory.Exists(root))
                return;
            try
            {
                TextFileHelper.WithFileLock(job.LockPath, _ =>
                {
                    foreach (string folder in Directory.EnumerateDirectories(root))
                    {
                        string[] parts = Path.GetFileName(folder).Split('-');
                        if (parts.Length == 2 && int.TryParse(parts[0], out int processId) && long.TryParse(parts[1], out long ticks)
                            && !IsRunning(processId, new DateTime(ticks, DateTimeKind.Utc)))
                        {
                            Logger.Write("Work folder of ended collection process removed: '" + folder + "'.");
                            RemoveWorkFolder(job, folder);
                        }
                    }
                    // Only .tmp files last written before this time are removed.
                    DateTime oldest = DateTime.UtcNow - StaleTemporaryAge;
                    foreach (string folder in new[] { job.Folder, job.PoolFolder }.Where(Directory.Exists))
                        foreach (string file in Directory.EnumerateFiles(folder, "*.tmp").Where(file => File.GetLastWriteTimeUtc(file) < oldest).ToList())
                            DeleteEntry(file);
                });
            }
            catch (IOException exception)
            {
                Logger.Write("Work folders of ended collection processes not checked. " + exception.Message, LogLevel.Warning);
            }
        }

        /// Downloaded versions left in the work folder of an ended process return to the pool.
        private static void RemoveWorkFolder(Job job, string folder)
        {
            // When a task file is left, no file returns to the pool and all of them are deleted
            // together with the folder.
            if (!File.Exists(Path.Combine(folder, TaskFileName)))
            {
                foreach (KeyValuePair<int, string> file in DocumentEditHistoryDatabase.GetCollectionFiles(folder, ".rvt"))
                {
                    if (File.Exists(job.PoolPath(file.Key)))
                        continue;
                    try
                    {
                        Directory.CreateDirectory(job.PoolFolder);
                        File.Move(file.Value, job.PoolPath(file.Key));
                        Logger.Write(string.Format("Cloud version {0} returned to the pool from an ended collection process.", file.Key));
                    }
                    catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                    {
                        Logger.Write(string.Format("Cloud version {0} not returned to the pool. {1}", file.Key, exception.Message), LogLevel.Warning);
                    }
                }
            }
            DeleteDirectory(folder);
        }

        /// A claim that cannot be read counts as live for one minute after it was written.
        private static bool IsLive(Claim claim, string file)
        {
            if (claim == null)
                return File.GetLastWriteTimeUtc(file) > DateTime.UtcNow.AddMinutes(-1);
            // Claims from other machines always count as live, because their processes cannot be
            // checked here; a same-machine claim whose process has ended is stale.
            return !string.Equals(claim.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || IsRunning(claim.ProcessId, claim.ProcessStartUtc);
        }

        /// <summary>
        /// A process counts as running when its id exists and its start time lies within two
        /// seconds of the recorded one, which tells it apart from a later process with the same id.
        /// Denied access counts as running.
        /// </summary>
        private static bool IsRunning(int processId, DateTime startUtc)
        {
            try
            {
                using (Process process = Process.GetProcessById(processId))
                    return Math.Abs((process.StartTime.ToUniversalTime() - startUtc).TotalSeconds) < 2;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (Win32Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Returns null for a missing file, and also for unreadable or invalid JSON, logging a
        /// warning unless warn is false.
        /// </summary>
        private static T ReadJson<T>(string path, bool warn = true) where T : class
        {
            if (!File.Exists(path))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<T>(TextFileHelper.ReadFile(path, true));
            }
            catch (Exception exception) when (exception is IOException || exception is JsonException || exception is UnauthorizedAccessException)
            {
                if (warn)
                    Logger.Write("Cloud version collection file could not be read: '" + path + "'. " + exception.Message, LogLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// Deletes a folder recursively or a single file; failures are logged, never thrown.
        /// </summary>
        private static void DeleteEntry(string entry)
        {
            try
            {
                if (Directory.Exists(entry))
                    Directory.Delete(entry, true);
                else
                    File.Delete(entry);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Logger.Write("Cloud version collection cleanup failed for '" + entry + "'. " + exception.Message, LogLevel.Warning);
            }
        }

        private static void DeleteDirectory(string folder)
        {
            if (Directory.Exists(folder))
                DeleteEntry(folder);
        }

        /// <summary>
        /// The Windows close message posted to startup dialogs.
        /// </summary>
        private const uint WmClose = 0x0010;
        private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, System.Text.StringBuilder name, int capacity);
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

        /// Revit's method RelatedFileUtils.CreateFileFromCloudVersion, found by reflection.
        private static MethodInfo _download;
        /// <summary>
        /// Enum value parsed in Start for the download method's fourth parameter.
        /// </summary>
        private static object _fileType;
        /// <summary>
        /// Null until the history has loaded; the loading task writes it and the steps read it.
        /// </summary>
        private static volatile List<HistoryEntry> _targets;
        /// <summary>
        /// Set when the window is closed.
        /// </summary>
        private static volatile bool _stopRequested;
        /// The controller ends once the running versions are stored.
        private static volatile bool _exitRequested;
        private static DocumentEditHistoryCollectionMode _mode;
        private static Role _role;
        /// The controlling process of a worker; the worker ends once it closes.
        private static Owner _owner;
        private static volatile DocumentEditHistoryCollectorSettings _settings;
        /// <summary>
        /// Open while this process watches the model; Shutdown disposes it.
        /// </summary>
        private static FileStream _watchLock;
        private static DocumentEditHistoryCollectorWindowHost _window;
        /// <summary>
        /// The shared status, changed through Publish under StatusLock.
        /// </summary>
        private static DocumentEditHistoryCollectorStatus _status;
        /// <summary>
        /// The current job. It is null when no collection runs, which also stops pending timers
        /// from raising steps.
        /// </summary>
        private static Job _job;
        private static ExternalEvent _event;

        /// <summary>
        /// Progress or outcome of one database build, as reported by BuildDatabase.
        /// </summary>
        private sealed class DatabaseState
        {
            public int Number { get; set; }
            public int Count { get; set; }
            public int Total { get; set; }
            public bool Finished { get; set; }
            /// Another process builds the database.
            public bool Busy { get; set; }
            public bool Failed { get; set; }
        }

        /// <summary>
        /// Outcome of one version, also serialized as a worker's result file. Pooled marks a
        /// download that went into the pool and has not been read yet.
        /// </summary>
        private sealed class VersionResult
        {
            public int Version { get; set; }
            public bool Pooled { get; set; }
            public bool Success { get; set; }
            public bool Failed { get; set; }
            public TimeSpan? Download { get; set; }
            public long Size { get; set; }
            public TimeSpan Capture { get; set; }
        }

        /// <summary>
        /// Result of one Scan: pooled and blocked versions, the open targets and the counts for the
        /// status. Open shrinks as versions are taken.
        /// </summary>
        private sealed class State
        {
            internal HashSet<int> Pooled = new HashSet<int>();
            internal HashSet<int> Blocked = new HashSet<int>();
            internal List<HistoryEntry> Open;
            internal int Collected;
            internal int Skipped;
            internal int Delayed;
            internal int Downloading;
            /// <summary>
            /// Counts only open targets in the pool, not every pooled file.
            /// </summary>
            internal int PooledCount { get { return Open.Count(entry => Pooled.Contains(entry.Version)); } }
            internal int Downloadable { get { return Open.Count - PooledCount; } }
            /// <summary>
            /// Marks a version as taken within this state, so later choices under the same lock see
            /// it as blocked.
            /// </summary>
            internal void Take(HistoryEntry entry, bool download)
            {
                Open.Remove(entry); Pooled.Remove(entry.Version); Blocked.Add(entry.Version);
                if (download) Downloading++;
            }
        }
    }
}
