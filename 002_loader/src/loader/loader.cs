/*
 * Loads a tool runtime package into the Revit session at startup, trying each startup candidate
 * from the package store in order and falling back when one fails, then adds two ribbon buttons
 * whose commands only queue a reload or show status. A throttled Idling handler polls for
 * installed or external package offers and for a per-process request file, and raises an external
 * event once a reload is queued. Execute swaps runtimes only while no document is modifiable: it
 * loads the candidate, stops the previous runtime, starts the candidate and checks that the open
 * documents and active view did not change, recovering to the previous runtime on failure. All
 * swap state lives in App's fields, and every step is written to a per-session log.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.Versioning; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using Autodesk.Revit.Attributes; using Autodesk.Revit.DB; using Autodesk.Revit.ApplicationServices; using Autodesk.Revit.UI; using Autodesk.Revit.UI.Events; using Autodesk.Revit.UI.Selection;

namespace loader
{
    /// <summary>
    /// Serves both as the external application and as the handler of its own external event, so
    /// OnIdling decides when to raise and Execute does the work inside a valid API context.
    /// </summary>
    public sealed class App : IExternalApplication, IExternalEventHandler
    {
        /// <summary>
        /// CreatePanel creates this tab only when no runtime is running, and Execute counts its
        /// panels for the activation log line.
        /// </summary>
        private const string TabName = "RX Toolbox";
        private readonly LoaderHost _host;
        private UIControlledApplication _application;
        /// <summary>
        /// Lets the ribbon commands reach the started instance; it is cleared when startup fails
        /// and on shutdown, so those commands then do nothing.
        /// </summary>
        internal static App Current { get; private set; }
        /// <summary>
        /// Directories of loaded package entry assemblies, compared case-insensitively; each newly
        /// added directory passes the whole set to Lease.
        /// </summary>
        private readonly HashSet<string> _loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private ExternalEvent _activation;
        private PackageStore _store;
        /// <summary>
        /// _runtime is the active runtime, _candidate the one being started and _previous the one
        /// it replaces; while Recover restarts the previous runtime, it is held in _candidate so a
        /// failure there is judged against it.
        /// </summary>
        private ITelretiaRuntime _runtime, _candidate, _previous;
        private string _logPath, _currentPath, _candidatePath, _context;
        /// <summary>
        /// _requested marks a queued reload until ResetRequest, _recovering routes the next Execute
        /// to Recover, _unsafe blocks activation for the rest of the session, _showingStatus pauses
        /// polling and activation while a dialog is open, _starting allows pane registration, and
        /// _startupNotice defers the failure dialog.
        /// </summary>
        private bool _german, _requested, _recovering, _unsafe, _showingStatus, _starting, _startupNotice;
        /// <summary>
        /// Passed to the runtime's status view and written to the request result file; the values
        /// used are Activated, Queued, Waiting, Disabled, Failed, ReloadRejected and CleanupFailed.
        /// </summary>
        private string _state = "Activated";
        /// <summary>
        /// UTC time before which OnIdling returns at once, spacing polls at least 250 ms apart.
        /// </summary>
        private DateTime _nextPoll;
        /// <summary>
        /// _lastRequestToken keeps a request file left in place from queuing again;
        /// _installedSelection and _externalOffer hold the last values read, so only changes are
        /// offered.
        /// </summary>
        private string _requestPath, _requestToken, _lastRequestToken, _installedSelection, _externalOffer, _offeredPath, _offerError, _requestedPath;
        private readonly object _logLock = new object();

        public App() { _host = new LoaderHost(this); }

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                _application = application;
                var revit = application.ControlledApplication.VersionNumber;
                // One data folder per Revit version; with VersionNumber 2024 it ends in
                // telretia\LiveReload\2024 under local application data, and logs and requests sit
                // below it.
                var product = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telretia", "LiveReload", revit);
                Directory.CreateDirectory(Path.Combine(product, "logs"));
                // The process id and start time name the log, so two running sessions do not share
                // a file.
                _logPath = Path.Combine(product, "logs", string.Format("session-{0}-{1:yyyyMMdd-HHmmss}.log", Process.GetCurrentProcess().Id, DateTime.Now));
                Write(string.Format("STARTING loader; contract={0}; Revit={1}; runtime={2}.", _host.Contract, revit, Environment.Version));
                // Single throws when the RevitYear metadata is missing or repeated, which fails
                // startup through the catch below.
                string year = typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(item => item.Key == "RevitYear").Value;
                // Both the running Revit version and the API assembly must match the build year: a
                // UI assembly with major version 24 gives 2024, so a loader whose RevitYear is
                // 2024 starts only under a Revit whose VersionNumber is 2024.
                var uiVersion = typeof(UIApplication).Assembly.GetName().Version; if (revit != year || uiVersion.Major + 2000 != int.Parse(year)) throw new NotSupportedException("The live loader does not match the Revit version or host runtime.");
                _german = application.ControlledApplication.Language == LanguageType.German;
                _store = new PackageStore(product, Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "runtime"));
                Directory.CreateDirectory(Path.Combine(product, "requests"));
                // The request file is named after this process id so a request can target one
                // Revit instance; the answer is written beside it with the .result extension.
                _requestPath = Path.Combine(product, "requests", Process.GetCurrentProcess().Id + ".request");
                // Runs before StartInitial and records the installed selection, so ReadOffers
                // later offers only a changed one.
                ProvideInstalledAtStartup();
                // Stores the external offer present at startup without offering it, so only an
                // offer written later reaches Offer.
                _externalOffer = _store.Read("offer.txt");
                _activation = ExternalEvent.Create(this);
                // Set before the runtime starts and before the buttons exist, so the commands can
                // reach this instance from then on.
                Current = this;
                StartInitial(application);
                // Built after StartInitial so labels can come from the started runtime, and so the
                // tab is created here only when no runtime is running.
                CreatePanel(application);
                application.Idling += OnIdling;
                if (_runtime == null) Write("STARTED without an active product runtime; Telretia is disabled in this session.");
                else
                {
                    Write(string.Format("STARTED {0}; pid={1}; runtime={2}.", _runtime.BuildId, Process.GetCurrentProcess().Id, Environment.Version));
                    StartCleanup();
                }
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                Write(exception.ToString());
                // Stops any runtime StartInitial already started and clears Current, so a failed
                // startup leaves nothing running.
                try { _runtime?.Stop(true); } catch (Exception cleanup) { Write(cleanup.ToString()); }
                _activation?.Dispose(); Current = null;
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            application.Idling -= OnIdling;
            _activation?.Dispose();
            Current = null;
            // While an activation waits, _runtime and _previous are the same instance; Distinct
            // keeps it from being stopped twice.
            foreach (var runtime in new ITelretiaRuntime[] { _candidate, _runtime, _previous }.Where(item => item != null).Distinct())
            {
                try { runtime.Stop(true); } catch (Exception exception) { Write(exception.ToString()); }
            }
            _candidate = _previous = null;
            _runtime = null;
            _store?.ReleaseLease();
            Write("Loader stopped.");
            return Result.Succeeded;
        }

        /// <summary>
        /// Queues a reload for OnIdling to raise. When activation is blocked, any pending file
        /// request is answered with Disabled at once. A call while a reload is already queued is
        /// dropped with its path, so the first requested path wins, and null means the latest
        /// build.
        /// </summary>
        internal void Request(string path = null)
        {
            if (_unsafe) { _state = "Disabled"; CompleteRequest(); return; }
            if (_requested) return;
            _requested = true;
            _requestedPath = path;
            _state = "Queued";
        }

        internal void ShowStatus(UIApplication application)
        {
            _showingStatus = true;
            // The runtime shows its own status, and the build id is passed only when no reload is
            // queued; with no runtime a loader notice is shown instead. _showingStatus keeps
            // OnIdling and Execute idle while the dialog is modal.
            try { var active = _runtime ?? _previous ?? _candidate; if (active != null) active.ShowStatus(application, _state, _requested ? null : _runtime?.BuildId, _logPath); else ShowNotice("Notice_Inactive", null); }
            finally { _showingStatus = false; }
        }

        internal bool RegisterPane(Guid id, string title, int minimumWidth)
        {
            // A pane id registered once stays valid across reloads, so a later runtime reusing it
            // gets true; a new id is registered only while StartInitial runs and is refused
            // afterwards.
            if (_host.Panes.IsRegistered(id)) return true;
            if (!_starting) return false;
            _host.Panes.Register(_application, id, title, minimumWidth);
            return true;
        }

        internal void ActivateOffered(string buildId)
        {
            // Only the latest offer can be activated: the build id must equal the offered path's
            // file name without extension, so after a newer offer an older id is logged and
            // ignored.
            var path = _offeredPath; if (path == null || Path.GetFileNameWithoutExtension(path) != buildId) { Write("Ignored an outdated package activation: " + buildId); return; }
            Write("Package activation confirmed: " + buildId);
            Request(path);
        }

        internal string ImportPackage(string directory)
        {
            var revit = _application.ControlledApplication.VersionNumber;
            var host = Environment.Version.Major;
            // The check given to ProvideExternal reads the package for this Revit version and host
            // runtime major version, rejects it when any listed file is not a .dll and verifies
            // the signature of every file; none of these exceptions is caught here.
            var build = _store.ProvideExternal(directory, PackageDescription.ReadEntry(directory), staged =>
            {
                var files = PackageDescription.Read(staged, revit, host).Files.ToArray();
                var unsigned = files.FirstOrDefault(file => !file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
                if (unsigned != null) throw new NotSupportedException("External packages may only contain signed libraries: " + Path.GetFileName(unsigned));
                foreach (var file in files) PackageSignature.Verify(file);
            });
            Write("IMPORTED " + Path.GetFileNameWithoutExtension(build) + ".");
            return Path.GetFileNameWithoutExtension(build);
        }

        private void ProvideInstalledAtStartup()
        {
            // A failure is logged and kept in _offerError so ReadOffers does not log it again;
            // _installedSelection stays unset, so a later poll retries and offers the selection.
            try { var selected = _store.ReadInstalled(); if (selected != null) _store.ProvideInstalled(selected); _installedSelection = selected; }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException)
            { Write("Installed package import failed; the cached selection is used: " + exception.Message); _offerError = exception.Message; }
        }

        private void StartInitial(UIControlledApplication application)
        {
            _starting = true;
            try
            {
                // An unreadable selection counts as no candidates and ends in the Disabled state
                // below.
                IReadOnlyList<string> candidates; try { candidates = _store.StartupCandidates(); } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { Write("Package selection could not be read: " + exception.Message); candidates = Array.Empty<string>(); }
                if (candidates.Count == 0) Write("No valid product package is selected.");
                // Candidates are tried in order until one starts, and the first entry is the
                // selection, so starting any later one is logged as a fallback. A failed candidate
                // is stopped if it was loaded, marked failed, and the loop continues; the first
                // success marks the package good and returns before the Disabled state is set.
                foreach (var path in candidates) { ITelretiaRuntime runtime = null; try { runtime = Load(path); runtime.Start(_host, application, null); _runtime = runtime; _currentPath = path; if (path != candidates[0]) Write("Started the last successfully started package instead of the failed selection: " + path); TryStore(() => _store.MarkGood(path), "record the started package"); return; } catch (Exception exception) { Write(string.Format("Package startup failed: {0}{1}{2}", path, Environment.NewLine, exception)); if (runtime != null) { try { runtime.Stop(true); } catch (Exception cleanup) { Write("Failed package cleanup failed: " + cleanup); } } TryStore(() => _store.MarkFailed(path), "record the failed package"); } }
                // The failure dialog waits for the first Idling call.
                _state = "Disabled"; _startupNotice = true;
            }
            finally { _starting = false; }
        }

        private void CreatePanel(UIControlledApplication application)
        {
            // Runtime strings take priority; without a runtime, or when it returns null,
            // LoaderText supplies them, and unknown keys come back as the key itself.
            Func<string, string> Text = key => _runtime?.GetString(key) ?? LoaderText.Get(_german, key);
            // An existing tab of the same name raises Revit's ArgumentException, which is ignored.
            if (_runtime == null) { try { application.CreateRibbonTab(TabName); } catch (Autodesk.Revit.Exceptions.ArgumentException) { } }
            var assembly = typeof(App).Assembly.Location;
            var panel = application.CreateRibbonPanel(TabName, Text("LiveReload_Panel"));
            // Both buttons run command classes from this assembly, and those commands only reach
            // the loader through App.Current.
            var reload = new PushButtonData("Telretia.Reload", Text("LiveReload_Reload"), assembly, typeof(ReloadCommand).FullName) { ToolTip = Text("LiveReload_ReloadTooltip"), LongDescription = Text("LiveReload_ReloadLongDescription") };
            panel.AddItem(reload);
            var status = new PushButtonData("Telretia.ReloadStatus", Text("LiveReload_Status"), assembly, typeof(StatusCommand).FullName) { ToolTip = Text("LiveReload_StatusTooltip"), LongDescription = Text("LiveReload_StatusLongDescription") };
            panel.AddItem(status);
        }

        private void OnIdling(object sender, IdlingEventArgs args)
        {
            // Returns at once while a dialog is open or until 250 ms have passed since the last
            // poll; an idle call 100 ms after a poll does nothing.
            if (_showingStatus || DateTime.UtcNow < _nextPoll) return;
            _nextPoll = DateTime.UtcNow.AddMilliseconds(250);
            if (_startupNotice) { _startupNotice = false; ShowNotice("Notice_StartupFailed", "Notice_StartupFailedContent"); }
            // While blocked, only the request file is read, so each new request is answered with
            // Disabled through Request; offers are ignored.
            if (_unsafe) { ReadRequest(); return; }
            // The flag is checked again after each step, so a request queued while offers are read
            // skips the request file.
            if (!_requested) ReadOffers();
            if (!_requested) ReadRequest();
            if (!_requested) return;
            // Raised on every throttled poll while a reload is queued; Execute returns early until
            // it can act, so the raise repeats until ResetRequest.
            _activation.Raise();
        }

        private void ShowNotice(string instruction, string content)
        {
            _showingStatus = true;
            // Dialog texts always come from LoaderText in Revit's language; null content shows an
            // empty body.
            try { new TaskDialog(LoaderText.Get(_german, "Notice_Title")) { MainInstruction = LoaderText.Get(_german, instruction), MainContent = content == null ? string.Empty : LoaderText.Get(_german, content), CommonButtons = TaskDialogCommonButtons.Close }.Show(); }
            catch (Exception exception) { Write("Loader notice could not be shown: " + exception); }
            finally { _showingStatus = false; }
        }

        private void ReadOffers()
        {
            try
            {
                var installed = _store.ReadInstalled();
                // Compared against the last value read, not against the running package, so only a
                // changed installed selection is provided and offered.
                if (installed != null && installed != _installedSelection)
                {
                    var path = _store.ProvideInstalled(installed);
                    _installedSelection = installed;
                    Offer(path);
                }
                var external = _store.Read("offer.txt");
                if (external != null && external != _externalOffer) { _externalOffer = external; Offer(_store.Resolve(external)); }
                // Cleared after a full successful pass, so a failure with the same message after a
                // success is logged again.
                _offerError = null;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException)
            { if (_offerError != exception.Message) Write("Package offer is pending: " + exception.Message); _offerError = exception.Message; }
        }

        private void Offer(string path)
        {
            // Offering the running path or the path already offered does nothing
            // (case-insensitive). Without a runtime the path is only recorded in _offeredPath.
            if (string.Equals(path, _currentPath, StringComparison.OrdinalIgnoreCase) || string.Equals(path, _offeredPath, StringComparison.OrdinalIgnoreCase)) return;
            _offeredPath = path;
            var build = Path.GetFileNameWithoutExtension(path);
            Write("OFFERED " + build + ".");
            if (_runtime == null) return;
            try { _runtime.OfferPackage(build); }
            catch (Exception exception) { Write("The active runtime could not offer the package: " + exception); }
        }

        /// <summary>
        /// The request file holds a GUID written as 32 hex digits without hyphens. Each new token
        /// queues one reload and is answered later by CompleteRequest; a repeated token or any
        /// other text is ignored, so the file can stay in place.
        /// </summary>
        private void ReadRequest()
        {
            try
            {
                if (_requestPath == null || !File.Exists(_requestPath)) return;
                var token = File.ReadAllText(_requestPath).Trim();
                Guid parsed;
                if (token == _lastRequestToken || !Guid.TryParseExact(token, "N", out parsed)) return;
                _lastRequestToken = token; _requestToken = token; Request(null);
            }
            catch (IOException exception) { Write(exception.Message); }
            catch (UnauthorizedAccessException exception) { Write(exception.Message); }
        }

        private void CompleteRequest()
        {
            if (_requestToken == null) return;
            // The result file has three lines: the token, the state and the active build id, or an
            // empty line when no runtime is active.
            try { File.WriteAllLines(Path.ChangeExtension(_requestPath, ".result"), new[] { _requestToken, _state, _runtime?.BuildId ?? string.Empty }); }
            catch (IOException exception) { Write(exception.Message); }
            catch (UnauthorizedAccessException exception) { Write(exception.Message); }
            // Cleared even when the write failed, so each request is answered at most once.
            _requestToken = null;
        }

        public string GetName() { return "Telretia runtime activation"; }

        public void Execute(UIApplication application)
        {
            // Acts only for a queued, unblocked reload while no dialog is open and no document is
            // inside a transaction; a skipped call is retried when OnIdling raises again.
            if (!_requested || _unsafe || _showingStatus || application.Application.Documents.Cast<Document>().Any(document => document.IsModifiable)) return;
            try
            {
                if (_recovering) { Recover(application); return; }
                if (_candidate == null)
                {
                    _candidatePath = _requestedPath ?? ReadLatest();
                    // True when the active runtime reports a retryable failed stop without being
                    // able to continue after it; the same package is then reloaded anyway so the
                    // remaining cleanup runs.
                    var retryCleanup = ReadRecoveryFlag(_runtime, "CanRetryFailedStop") && !ReadRecoveryFlag(_runtime, "CanContinueAfterFailedStop");
                    // Requesting the package that is already running only answers the request.
                    if (_runtime != null && _candidatePath == _currentPath && !retryCleanup) { _state = "Activated"; ResetRequest(); return; }
                    // Loaded once per activation; while waiting for the previous runtime, later
                    // calls skip this block and reuse _candidate.
                    _candidate = Load(_candidatePath);
                    _previous = _runtime;
                }
                // Captured just before stopping so VerifyContext can detect a document or view
                // change during the swap.
                _context = GetContext(application);
                // When PrepareStop returns false nothing changes and a later raise tries again;
                // the Waiting message is logged only on the first such call.
                try { if (_previous != null && !_previous.PrepareStop()) { if (_state != "Waiting") Write("Activation is waiting for the previous runtime to become ready: " + _previous.BuildId); _state = "Waiting"; return; } _previous?.Stop(false); }
                catch (Exception exception)
                {
                    // A previous runtime that can continue or retry stays active; otherwise
                    // activation is blocked for the session, no runtime stays active and any file
                    // request is answered with Failed.
                    if (RetainAfterStopFailure(_previous, exception)) return;
                    _unsafe = true;
                    _runtime = null;
                    _state = "Failed";
                    Write("Runtime stop failed; activation blocked: " + exception);
                    CompleteRequest();
                    return;
                }
                // Cleared before the start, so a failed start leaves no active runtime until
                // Recover brings one back.
                _runtime = null;
                try
                {
                    _candidate.Start(_host, _application, application);
                    // A changed document or view context counts as a failed start and leads to
                    // recovery.
                    VerifyContext(application);
                    _runtime = _candidate;
                    _currentPath = _candidatePath;
                    _state = "Activated";
                    Write(string.Format("ACTIVATED {0}; context=unchanged; panels={1}.", _runtime.BuildId, _application.GetRibbonPanels(TabName).Count));
                    var started = _currentPath;
                    if (_store != null) TryStore(() => _store.MarkGood(started), "record the activated package");
                    ResetRequest();
                }
                catch (Exception exception) { Write("Candidate startup failed: " + exception); _recovering = true; _state = "Waiting"; }
            }
            catch (Exception exception) { Write(exception.ToString()); _state = "Failed"; ResetRequest(); }
        }

        /// <summary>
        /// Stops the failed candidate once it is ready, then restarts the previous runtime and
        /// checks the context again. The state ends as Failed when a runtime is back and Disabled
        /// when none was running.
        /// </summary>
        private void Recover(UIApplication application)
        {
            try
            {
                _context = GetContext(application);
                // Until the candidate is ready the request stays queued and Recover is tried again
                // on a later raise.
                if (!_candidate.PrepareStop()) return;
                _candidate.Stop(false);
                _candidate = null;
                if (_previous != null)
                {
                    // The previous runtime sits in _candidate during its restart, so a failure is
                    // judged by its flags and a later Recover stops it.
                    var previous = _previous; _previous = null; _candidate = previous;
                    previous.Start(_host, _application, application);
                    VerifyContext(application);
                    _runtime = previous; _candidate = null;
                    Write("RESTORED " + _runtime.BuildId + "; context=unchanged.");
                }
                _state = _runtime == null ? "Disabled" : "Failed";
                ResetRequest();
            }
            catch (Exception exception)
            {
                // When the runtime in _candidate can retry its stop, only the queued request is
                // dropped; _recovering and _candidate stay set, so the next reload request resumes
                // Recover.
                if (ReadRecoveryFlag(_candidate, "CanRetryFailedStop")) { _state = "CleanupFailed"; _requested = false; Write("Runtime recovery cleanup failed; another reload request can retry cleanup: " + exception); CompleteRequest(); return; }
                _unsafe = true;
                _state = "Disabled";
                Write("Runtime recovery failed; activation blocked: " + exception);
                CompleteRequest();
            }
        }

        /// <summary>
        /// Keeps the previous runtime active after its stop threw when it reports
        /// CanContinueAfterFailedStop (state ReloadRejected) or CanRetryFailedStop (state
        /// CleanupFailed). Returns false, leaving the caller to block activation, when neither flag
        /// is set or this handling fails.
        /// </summary>
        private bool RetainAfterStopFailure(ITelretiaRuntime previous, Exception exception)
        {
            try
            {
                var unchanged = ReadRecoveryFlag(previous, "CanContinueAfterFailedStop");
                if (!unchanged && !ReadRecoveryFlag(previous, "CanRetryFailedStop")) return false;
                _runtime = previous;
                _state = unchanged ? "ReloadRejected" : "CleanupFailed";
                Write((unchanged ? "Reload rejected before runtime shutdown; previous commands remain available: " : "Runtime cleanup failed; another reload request can retry the remaining cleanup steps: ") + exception);
                ResetRequest();
                return true;
            }
            catch (Exception cleanup) { Write("Runtime recovery state could not be established: " + cleanup); return false; }
        }

        /// <summary>
        /// Reads an optional capability by reflection, so runtimes without it still work: only a
        /// public, non-indexed bool instance property with a public getter counts. A null runtime,
        /// a missing or mismatched property, or a throwing getter all give false.
        /// </summary>
        private bool ReadRecoveryFlag(ITelretiaRuntime runtime, string name)
        {
            try
            {
                var property = runtime?.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                return property != null && property.PropertyType == typeof(bool) && property.GetIndexParameters().Length == 0 && property.GetMethod?.IsPublic == true && (bool)property.GetValue(runtime, null);
            }
            catch (Exception exception) { Write("Runtime recovery capability could not be read: " + exception); return false; }
        }

        /// <summary>
        /// Answers the file request first, while _state still holds the outcome, then clears every
        /// activation field.
        /// </summary>
        private void ResetRequest() { CompleteRequest(); _requested = false; _recovering = false; _candidate = null; _previous = null; _requestedPath = null; }

        private string ReadLatest()
        {
            return _store.Resolve(_store.Read("latest.txt"));
        }

        private ITelretiaRuntime Load(string path)
        {
            // Reads the package for this Revit version and host runtime major version, then
            // validates it against the folder holding Revit's API assembly.
            var package = PackageDescription.Read(path, _application.ControlledApplication.VersionNumber, Environment.Version.Major);
            package.ValidateHosts(Path.GetDirectoryName(typeof(UIApplication).Assembly.Location));
            // The lease is updated only when a new entry directory is added.
            if (_loaded.Add(Path.GetDirectoryName(package.EntryPath))) TryStore(() => _store.Lease(_loaded), "record the loaded packages");
            return package.Load();
        }

        /// <summary>
        /// Runs on a pool thread with the store and log path copied to locals; Write locks because
        /// it is then called from two threads.
        /// </summary>
        private void StartCleanup() { var store = _store; var log = _logPath; Task.Run(() => { try { Write("Package cache cleanup finished: " + store.Cleanup(log) + "."); } catch (Exception exception) { Write("Package cache cleanup failed: " + exception.Message); } }); }

        /// <summary>
        /// Only I/O and access errors are logged and swallowed; other exceptions reach the caller.
        /// </summary>
        private void TryStore(Action action, string step)
        {
            try { action(); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            { Write("Package cache could not " + step + ": " + exception.Message); }
        }

        private static string GetContext(UIApplication application)
        {
            // Hash codes of the open documents, sorted and joined by semicolons, then a bar and
            // the active view's UniqueId: documents hashing to 812 and 47 with view V give
            // "47;812|V", and with no active document the part after the bar is empty.
            return string.Join(";", application.Application.Documents.Cast<Document>().Select(document => document.GetHashCode().ToString()).OrderBy(value => value)) + "|" + application.ActiveUIDocument?.ActiveView?.UniqueId;
        }

        private void VerifyContext(UIApplication application) { if (_context != GetContext(application)) throw new InvalidOperationException("The Revit document/view context changed during activation."); }

        /// <summary>
        /// Always writes to trace output, and appends a timestamped line to the session log under a
        /// lock; before _logPath is set, or on a file error, the log line is dropped.
        /// </summary>
        private void Write(string message)
        {
            Trace.WriteLine(message);
            lock (_logLock)
            {
                try { if (_logPath != null) File.AppendAllText(_logPath, string.Format("{0:O} {1}{2}", DateTime.Now, message, Environment.NewLine)); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ReloadCommand : IExternalCommand
    {
        /// <summary>
        /// Only queues a reload; the swap happens later through Idling and the external event.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) { App.Current?.Request(); return Result.Succeeded; }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class StatusCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) { App.Current?.ShowStatus(commandData.Application); return Result.Succeeded; }
    }

    /// <summary>
    /// Keeps one Pane per id for the whole session, so Revit registration happens once and later
    /// runtimes only swap content.
    /// </summary>
    internal sealed class DockPanes
    {
        private readonly Dictionary<Guid, Pane> _panes = new Dictionary<Guid, Pane>();

        internal bool IsRegistered(Guid id) { return _panes.ContainsKey(id); }

        internal void Register(UIControlledApplication application, Guid id, string title, int minimumWidth)
        {
            if (_panes.ContainsKey(id)) return;
            var pane = new Pane(minimumWidth);
            application.RegisterDockablePane(new DockablePaneId(id), title, pane);
            _panes[id] = pane;
        }

        internal bool SetContent(Guid id, FrameworkElement content)
        {
            Pane pane;
            if (!_panes.TryGetValue(id, out pane)) return false;
            // Wraps content in a Frame with hidden navigation and its own journal; null clears it,
            // and an unregistered id returns false.
            pane.Content = content == null ? null : new System.Windows.Controls.Frame { Content = content, NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden, JournalOwnership = System.Windows.Navigation.JournalOwnership.OwnsJournal };
            return true;
        }

        private sealed class Pane : System.Windows.Controls.ContentControl, IDockablePaneProvider
        {
            private readonly int _minimumWidth;

            internal Pane(int minimumWidth) { _minimumWidth = minimumWidth; }

            public void SetupDockablePane(DockablePaneProviderData data)
            {
                data.FrameworkElement = this;
                // Hidden by default and docked left with the requested minimum width.
                data.VisibleByDefault = false;
                data.InitialState = new DockablePaneState { DockPosition = DockPosition.Left, MinimumWidth = _minimumWidth };
            }
        }
    }

    internal sealed class LoaderHost : ILoaderHost
    {
        /// <summary>
        /// Supports matches these names exactly and is case-sensitive.
        /// </summary>
        private static readonly string[] Capabilities = { "Session", "Panes", "OfferPackage", "ImportPackage" };
        private readonly App _app;
        /// <summary>
        /// Created once with App, so its entries outlive individual runtime reloads.
        /// </summary>
        public IDictionary<string, string> Session { get; } = new Dictionary<string, string>();
        internal DockPanes Panes { get; } = new DockPanes();
        internal LoaderHost(App app) { _app = app; }
        /// <summary>
        /// Written to the log at startup.
        /// </summary>
        public int Contract { get { return 3; } }

        public bool Supports(string capability) { return Capabilities.Contains(capability); }

        public bool RegisterPane(Guid id, string title, int minimumWidth) { return _app.RegisterPane(id, title, minimumWidth); }

        public bool SetPaneContent(Guid id, System.Windows.FrameworkElement content) { return Panes.SetContent(id, content); }

        public void ActivateOffered(string buildId) { _app.ActivateOffered(buildId); }

        public string ImportPackage(string directory) { return _app.ImportPackage(directory); }
    }

    internal static class LoaderText
    {
        /// <summary>
        /// Tooltip and long description share one text, the title is the same in both languages,
        /// and unknown keys return the key itself.
        /// </summary>
        internal static string Get(bool german, string key)
        {
            switch (key)
            {
                case "LiveReload_Panel": return german ? "Live-Entwicklung" : "Live development";
                case "LiveReload_Reload": return german ? "Neuesten Build laden" : "Load latest build";
                case "LiveReload_ReloadTooltip":
                case "LiveReload_ReloadLongDescription": return german ? "Fordert das Neuladen des Add-ins in dieser Revit-Instanz an." : "Requests an add-in reload in this Revit instance.";
                case "LiveReload_Status": return german ? "Ladestatus" : "Reload status";
                case "LiveReload_StatusTooltip":
                case "LiveReload_StatusLongDescription": return german ? "Zeigt den Status des Loaders und des aktiven Add-in-Pakets." : "Shows the loader and active add-in package status.";
                case "Notice_Title": return "RX Toolbox";
                case "Notice_StartupFailed": return german ? "Die RX Toolbox konnte nicht gestartet werden." : "RX Toolbox could not be started.";
                case "Notice_StartupFailedContent": return german ? "Die Werkzeuge der RX Toolbox stehen in dieser Revit-Sitzung nicht zur Verfügung. Über „Neuesten Build laden“ im Tab RX Toolbox erneut versuchen oder Revit neu starten. Bleibt das Problem bestehen, die RX Toolbox neu installieren." : "The RX Toolbox tools are not available in this Revit session. Try again with \"Load latest build\" on the RX Toolbox tab or restart Revit. If the problem persists, reinstall RX Toolbox.";
                case "Notice_Inactive": return german ? "Die RX Toolbox ist in dieser Revit-Sitzung nicht aktiv." : "RX Toolbox is not active in this Revit session.";
                default: return key;
            }
        }
    }
}
