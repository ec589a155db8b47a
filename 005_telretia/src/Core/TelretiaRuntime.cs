/*
 * Implements the loader-facing runtime. Start brings services up in a fixed order, and stopping is
 * a retryable, two-phase procedure. Running work is counted through EnterOperation handles and
 * tracked tasks under _workLock. PrepareStop waits while SOLRONIX, counted work or a module worker is
 * busy, then turns _accepting off, cancels and runs Cleanup. Each stop step that succeeds is
 * recorded, so a retry after a failure resumes where it stopped, and licence and panel state pass
 * to the next runtime through Host.Session.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using telretia.Core.Notifications;
using telretia.Core.Settings;
using telretia.Security;
using telretia.UI;
using telretia.UI.Forms;
using telretia.UI.Ribbon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace telretia.Core
{
    /// <summary>
    /// The central Telretia runtime.
    ///
    /// The runtime starts and stops the modules, the licensing service,
    /// the notifications, the ribbon, the SOLRONIX integration and the Revit
    /// event wiring for one loader session.
    /// </summary>
    public sealed class TelretiaRuntime : loader.ITelretiaRuntime
    {
        #region Fields & properties

        /// <summary>
        /// Static so that the static helpers (IsActive, Cancellation, EnterOperation, Track) reach
        /// the running instance; set by Start and cleared by Stop only while it still points to
        /// this instance.
        /// </summary>
        private static TelretiaRuntime _current;
        /// <summary>
        /// Guards _operations and _work and orders the switch-off of _accepting against
        /// EnterOperation, so no operation can begin between the final idle check and the
        /// switch-off.
        /// </summary>
        private readonly object _workLock = new object();
        private readonly List<Task> _work = new List<Task>();
        private CancellationTokenSource _cancellation = new CancellationTokenSource();
        private UIControlledApplication _application;
        /// <summary>
        /// _accepting gates new operations and is read with Volatile from any thread; _stopping
        /// means PrepareStop has passed its waiting checks; _cleaned means Cleanup has completed.
        /// </summary>
        private bool _accepting, _stopping, _cleaned;
        private int _operations;
        private bool _sessionStarted;
        private string _stopWaitReason;
        /// <summary>
        /// Names of stop steps that succeeded; RunStopStep skips them, so repeated PrepareStop or
        /// Stop calls resume after a failed attempt. Cleared on every Start.
        /// </summary>
        private readonly HashSet<string> _completedStopSteps = new HashSet<string>();
        private SOLRONIXRuntime _solronix;
        private bool _started;

        /// <summary>
        /// Session keys under which Cleanup stores whether the SOLRONIX panels were open, written with
        /// bool.ToString and read back by ReadFlag after the next Start.
        /// </summary>
        private const string ElementEditorOpenKey = "SOLRONIX.ElementEditorOpen";
        private const string IsoEditorOpenKey = "SOLRONIX.IsoEditorOpen";

        /// <summary>
        /// Build identifier of the loaded assembly, as written to the log.
        /// </summary>
        public string BuildId
        {
            // Uses only the simple assembly name, so two builds sharing that name report the same
            // BuildId.
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Name; }
        }

        /// <summary>
        /// False when no runtime is current and again as soon as stopping has switched _accepting
        /// off.
        /// </summary>
        internal static bool IsActive { get { return _current != null && Volatile.Read(ref _current._accepting); } }
        /// <summary>
        /// With no current runtime this gives CancellationToken.None, which never cancels; the
        /// source is replaced on each Start, so callers should read it afresh instead of keeping an
        /// old token.
        /// </summary>
        internal static CancellationToken Cancellation { get { return _current?._cancellation.Token ?? CancellationToken.None; } }
        /// <summary>
        /// True while this runtime is still the current one, started, not
        /// stopping and accepting work, so it can go on after a failed stop.
        /// </summary>
        public bool CanContinueAfterFailedStop
        {
            get
            {
                // Once _stopping is set, PrepareStop has passed the point where work is refused,
                // so a later failure no longer allows normal use.
                return ReferenceEquals(_current, this)
                    && _application != null
                    && !_stopping
                    && !_cleaned
                    && Volatile.Read(ref _accepting);
            }
        }
        /// <summary>
        /// Stays true until Stop has completed, because Stop clears _application only after its
        /// cleanup and logger shutdown succeeded.
        /// </summary>
        public bool CanRetryFailedStop { get { return _application != null; } }
        /// <summary>
        /// The loader host handed over at start. Its session keeps the
        /// values that survive a runtime reload.
        /// </summary>
        internal static loader.ILoaderHost Host { get; private set; }

        #endregion

        #region Lifecycle

        /// <summary>
        /// Hands the loader host next to the Revit application objects
        /// before the regular start procedure runs.
        /// </summary>
        public void Start(loader.ILoaderHost host, UIControlledApplication application, UIApplication context)
        {
            // Host has to be set before the other overload runs, because that overload reads
            // Host.Session for licence and panel state and passes Host to RegisterPanes; calling
            // it alone with no Host set fails there.
            Host = host ?? throw new ArgumentNullException("host");
            Start(application, context);
        }

        /// <summary>
        /// Shows a persistent notification that a new package is ready;
        /// its action asks the loader to activate that package.
        /// </summary>
        public void OfferPackage(string buildId)
        {
            Logger.Write("Telretia package is ready for activation: " + buildId);
            // The action captures buildId but reads Host only when clicked, so it reaches
            // whichever host is set at that time and does nothing if none is.
            if (Notifications.ToastService.ShowPersistent("LiveReload_UpdateTitle".Translate(),
                "LiveReload_UpdateMessage".Translate(), "LiveReload_UpdateAction".Translate(),
                new Action(delegate { Host?.ActivateOffered(buildId); }), ToastKind.Information) == false)
                Logger.Write("The package activation notice could not be shown; the package is used after the next Revit start.", LogLevel.Warning);
        }

        /// <summary>
        /// Starts settings, logging, localization, notifications, licensing,
        /// the ribbon, the modules and the SOLRONIX integration, and initializes
        /// the session when a UI application is already available.
        /// </summary>
        public void Start(UIControlledApplication application, UIApplication context)
        {
            // A second Start on the same instance is rejected until Stop has cleared _application.
            if (_application != null)
                throw new InvalidOperationException("The Telretia runtime is already started.");
            if (application == null)
                throw new ArgumentNullException("application");
            // Resets every per-start field so an instance can start again after a full Stop: the
            // old cancellation source is disposed and replaced, stop bookkeeping is cleared and
            // _current points here.
            _current = this; _application = application; _stopping = false; _cleaned = false; _sessionStarted = false; _stopWaitReason = null; _completedStopSteps.Clear(); _started = false; _cancellation.Dispose(); _cancellation = new CancellationTokenSource();
            lock (_workLock)
                _work.Clear();
            // Accepting is switched on before services and modules start, so operations they begin
            // during start are already counted.
            Volatile.Write(ref _accepting, true);
            Globals.Initialize(application, context);
            Settings.Settings.Reload();
            // Reading Unattended forces module discovery here, before any hook runs; the
            // unattended module's name, or null, goes to the logger.
            Logger.Initialize(TelretiaModules.Unattended?.Name);
            i18n.Initialize();
            ToastService.Initialize();
            LicenseService.StartRuntime();
            // The licence runtime is started before it restores the state a previous runtime
            // captured into the session.
            LicenseService.RestoreSession(Host.Session);
            RibbonMenu.Initialize(application);
            SOLRONIXHost.RegisterPanes(Host);
            TelretiaModules.Invoke("StartRuntime", delegate(TelretiaModule module) { module.StartRuntime(application); });
            _solronix = new SOLRONIXRuntime();
            // SOLRONIX starts after every module's StartRuntime and is given the ribbon panel that
            // AddSOLRONIXPanel creates.
            _solronix.Start(application, context, RibbonMenu.AddSOLRONIXPanel(application), new SOLRONIXHost());
            RevitEvents.Register(application);
            // Without a UI application, session setup is left to a later InitializeSession call,
            // which guards itself against running twice.
            if (context != null)
                InitializeSession(context);
            LicenseService.StartInitialSnapshotCreation();
            // Panels are restored only with a UI context, from the flags the previous runtime's
            // Cleanup stored; a missing key reads as closed.
            if (context != null)
                _solronix.RestorePanels(context, ReadFlag(ElementEditorOpenKey), ReadFlag(IsoEditorOpenKey));
            // Set only after every start step returned, so Cleanup captures licence and panel
            // state only for a completed start.
            _started = true;
            Logger.Write("Telretia runtime started: " + BuildId + ".");
        }

        internal static void InitializeSession(UIApplication application)
        {
            // Runs at most once per start, because _sessionStarted is reset only in Start; calls
            // arriving after stopping began are ignored because IsActive is then false.
            if (!IsActive || _current._sessionStarted || application == null)
                return;
            _current._sessionStarted = true;
            Globals.SetContext(application);
            if (Settings.Settings.HasLoadFailure)
            {
                telretiaDialog warning = new telretiaDialog(i18n.GetString("WindowTitle_Settings"), "Telretia.Settings.LoadFailed", TaskDialogIcon.TaskDialogIconError)
                { MainContent = i18n.GetString("Settings_LoadFailed", Settings.Settings.IniFilePath), CommonButtons = TaskDialogCommonButtons.Ok };
                // The modal warning blocks session setup until closed, so modules are initialized
                // only after the user has seen the settings failure.
                warning.ShowDialog();
            }
            // Every open, non-linked document gets InitializeDocument on every module before
            // StartSession, so modules already know the existing documents when their session
            // starts.
            foreach (Document document in application.Application.Documents)
            {
                if (!document.IsLinked)
                    TelretiaModules.Invoke("InitializeDocument", delegate(TelretiaModule module) { module.InitializeDocument(document); });
            }
            RibbonMenu.UpdateRibbonState();
            TelretiaModules.Invoke("StartSession", delegate(TelretiaModule module) { module.StartSession(application); });
            // CancellationToken.None leaves this check unlinked from the runtime's cancellation
            // source.
            LicenseService.StartInstallerUpdateCheckOnStartup(CancellationToken.None);
        }

        /// <summary>
        /// Tries to stop the runtime without waiting: new operations are
        /// rejected, commands are cancelled, and the active modules are
        /// asked to stop. If no operation and no module remains active, the
        /// runtime cleanup follows; otherwise <c>false</c> is returned. The
        /// method can be called repeatedly until it returns <c>true</c>.
        /// </summary>
        public bool PrepareStop()
        {
            // Errors are logged and then rethrown, so the loader still sees the failure.
            try { return PrepareStopCore(); }
            catch (Exception ex) { Logger.Write(ex, LogLevel.Error); throw; }
        }

        private bool PrepareStopCore()
        {
            // A runtime that was never started, or has already stopped, counts as stopped.
            if (_application == null)
                return true;
            // Waiting checks run only until _stopping is set; every early return leaves _accepting
            // true, so the runtime stays fully usable and the loader may call again.
            if (!_stopping)
            {
                if (_solronix?.IsBusy == true)
                    return WaitForStop("SOLRONIX export or Isogen process");
                lock (_workLock)
                {
                    // Finished tasks are pruned before counting, so only running work delays the
                    // stop; with operations at 0 and two tracked tasks, one of them finished, this
                    // waits with tasks=1.
                    _work.RemoveAll(task => task.IsCompleted);
                    if (_operations != 0 || _work.Count != 0)
                        return WaitForStop("operations=" + _operations + "; tasks=" + _work.Count);
                }
                // Modeless windows are closed before the modules are asked
                // to stop.
                ModelessWindowManager.CloseForRuntimeStop();
                TelretiaModules.Invoke("RequestStop", delegate(TelretiaModule module) { module.RequestStop(); });
                string active = string.Join(", ", TelretiaModules.All.Where(module => !module.IsStopped).Select(module => module.Name));
                if (active.Length != 0)
                    return WaitForStop("module workers: " + active);
                // Checked again because work may have begun while modules were asked to stop;
                // turning _accepting off inside the same lock ensures EnterOperation cannot start
                // one after this check.
                lock (_workLock)
                {
                    _work.RemoveAll(task => task.IsCompleted);
                    if (_operations != 0 || _work.Count != 0)
                        return WaitForStop("operations=" + _operations + "; tasks=" + _work.Count);
                    _stopping = true;
                    Volatile.Write(ref _accepting, false);
                }
            }

            List<Exception> errors = new List<Exception>();
            // These steps record success, so a retry runs only those that failed; the per-module
            // RequestStop here is tracked, unlike the untracked call above.
            RunStopStep("Cancel", delegate { _cancellation.Cancel(); }, errors);
            RunStopStep("InstallerUpdates", LicenseService.ShutdownInstallerUpdates, errors);
            foreach (TelretiaModule module in TelretiaModules.All)
                RunStopStep("RequestStop:" + module.Name, module.RequestStop, errors);
            if (errors.Count != 0)
                throw new AggregateException("The Telretia runtime could not prepare a safe stop.", errors);
            lock (_workLock)
            {
                _work.RemoveAll(task => task.IsCompleted);
                // Cancellation may leave work still finishing; false tells the loader to poll
                // again.
                if (_operations != 0 || _work.Count != 0 || TelretiaModules.All.Any(module => !module.IsStopped))
                    return false;
            }
            if (!_cleaned)
                Cleanup(false);
            // True only once the logger reports its shutdown complete; until then polling
            // continues, and Cleanup is not repeated because _cleaned is set.
            return Logger.IsShutdownComplete;
        }

        private static bool ReadFlag(string key)
        {
            string value;
            // Compared with bool.TrueString to match how Cleanup writes the flag with
            // bool.ToString.
            return Host.Session.TryGetValue(key, out value) && value == bool.TrueString;
        }

        private bool WaitForStop(string reason)
        {
            // The loader polls this repeatedly; only a change of the reason
            // is logged.
            if (_stopWaitReason != reason)
                Logger.Write("Runtime activation deferred; current commands remain available: " + reason);
            _stopWaitReason = reason;

            return false;
        }

        /// <summary>
        /// Stops the runtime: on application shutdown the cleanup runs
        /// directly, otherwise only after <see cref="PrepareStop"/>
        /// succeeded. Then the logger shutdown is finished and the
        /// singleton released.
        /// </summary>
        public void Stop(bool applicationShutdown)
        {
            if (_application == null)
                return;
            // A normal stop requires PrepareStop to succeed first, which also runs Cleanup; an
            // application shutdown skips every waiting check.
            if (!applicationShutdown && !PrepareStop())
                throw new InvalidOperationException("The Telretia runtime still has active work.");
            try
            {
                if (applicationShutdown)
                {
                    // On application shutdown running work is not waited for: accepting is
                    // switched off and cancellation signalled before cleanup.
                    Volatile.Write(ref _accepting, false);
                    _cancellation.Cancel();
                    if (!_cleaned)
                        Cleanup(true);
                }
                Logger.FinishShutdown();
                // Cleared only after the logger shutdown returns; if anything earlier throws,
                // _application stays set, so CanRetryFailedStop stays true and Stop can be called
                // again.
                _application = null;
                Globals.ClearContext();
                if (ReferenceEquals(_current, this))
                    _current = null;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                throw;
            }
        }

        private void Cleanup(bool applicationShutdown)
        {
            // Every step is attempted even after earlier ones fail, and all failures are thrown
            // together; _cleaned then stays false, so the next call repeats only the failed steps.
            List<Exception> errors = new List<Exception>();
            // After a completed start the license state and the open SOLRONIX
            // panels are stored in the loader session.
            if (_started)
            {
                // The captures come before the SOLRONIX and License stop steps, while those services
                // still hold the state being saved.
                RunStopStep("CaptureLicense", delegate
                {
                    LicenseService.CaptureSession(Host.Session);
                }, errors);
                RunStopStep("CapturePanels", delegate
                {
                    bool elementEditorOpen, isoEditorOpen;
                    _solronix.CapturePanels(out elementEditorOpen, out isoEditorOpen);
                    Host.Session[ElementEditorOpenKey] = elementEditorOpen.ToString();
                    Host.Session[IsoEditorOpenKey] = isoEditorOpen.ToString();
                }, errors);
            }
            RunStopStep("SOLRONIX", delegate { _solronix?.Stop(applicationShutdown); }, errors);
            RunStopStep("RevitEvents", delegate { RevitEvents.Unregister(_application); }, errors);
            RunStopStep("InstallerUpdates", LicenseService.ShutdownInstallerUpdates, errors);
            RunStopStep("Toasts", ToastService.Shutdown, errors);
            // On application shutdown the windows were never closed by PrepareStop; otherwise this
            // closes any opened since then.
            RunStopStep("Windows", ModelessWindowManager.CloseForRuntimeStop, errors);
            foreach (TelretiaModule module in TelretiaModules.All)
                RunStopStep("Module:" + module.Name, module.Shutdown, errors);
            RunStopStep("Changes", DocumentChangeTracker.ClearAll, errors);
            RunStopStep("Settings", Settings.Settings.Save, errors);
            RunStopStep("License", LicenseService.StopRuntime, errors);
            RunStopStep("Ribbon", delegate { RibbonMenu.Shutdown(_application, applicationShutdown); }, errors);
            if (errors.Count != 0)
                throw new AggregateException("The Telretia runtime could not be completely stopped.", errors);
            Logger.Write("Telretia runtime stopped: " + BuildId + ".");
            // The stop message is written before the logger begins shutting down; Stop finishes
            // that shutdown.
            Logger.BeginShutdown();
            _cleaned = true;
        }

        private void RunStopStep(string step, Action action, List<Exception> errors)
        {
            // Step names are unique per start. "InstallerUpdates" is shared by PrepareStop and
            // Cleanup, so once it succeeded in PrepareStop, Cleanup skips it.
            if (_completedStopSteps.Contains(step))
                return;
            try
            {
                action();
                _completedStopSteps.Add(step);
            }
            catch (Exception ex)
            {
                // Wrapping with the step name lets the aggregate exception show which steps
                // failed.
                errors.Add(new InvalidOperationException("Runtime cleanup step failed: " + step, ex));
            }
        }

        internal static IDisposable EnterOperation()
        {
            // Null means no operation was entered, either because no runtime is current or because
            // it no longer accepts work; a using statement accepts a null resource.
            TelretiaRuntime runtime = _current;
            if (runtime == null)
                return null;
            lock (runtime._workLock)
            {
                if (!Volatile.Read(ref runtime._accepting))
                    return null;
                // Counted under the same lock PrepareStop uses for its final idle check.
                runtime._operations++;
                return new Operation(runtime);
            }
        }

        internal static void UpdateSOLRONIXAccess()
        {
            _current?._solronix?.UpdateAccess(Globals.UIApp);
        }

        private sealed class Operation : IDisposable
        {
            private TelretiaRuntime _runtime;

            internal Operation(TelretiaRuntime runtime)
            {
                _runtime = runtime;
            }

            public void Dispose()
            {
                // Exchange makes Dispose idempotent: only the first call decrements, so disposing
                // twice cannot push _operations below the real count.
                TelretiaRuntime runtime = Interlocked.Exchange(ref _runtime, null);
                if (runtime != null)
                {
                    lock (runtime._workLock)
                        runtime._operations--;
                }
            }
        }

        /// <summary>
        /// Registers a task so PrepareStop waits for it, pruning finished ones on each add. Unlike
        /// EnterOperation, it adds tasks even after accepting stopped, and returns the same task
        /// for chaining.
        /// </summary>
        internal static T Track<T>(T task) where T : Task
        {
            TelretiaRuntime runtime = _current;
            if (runtime != null)
            {
                lock (runtime._workLock)
                {
                    runtime._work.RemoveAll(item => item.IsCompleted);
                    runtime._work.Add(task);
                }
            }
            return task;
        }

        #endregion

        #region Localization & status

        /// <summary>
        /// Looks up a localized string; null for a key without text, so the loader uses its own.
        /// </summary>
        public string GetString(string key)
        {
            string text = i18n.GetOptionalString(key);
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// Shows the status of the runtime path in the Telretia status dialog.
        /// </summary>
        public void ShowStatus(UIApplication application, string state, string build, string logPath)
        {
            telretiaDialog telretiaDialog = new telretiaDialog("LiveReload_Title".Translate(), "Telretia.LiveReload.Status", TaskDialogIcon.TaskDialogIconNone);
            // The state string is appended to a key prefix for translation, and a null build is
            // shown as "-".
            telretiaDialog.MainInstruction = ("LiveReload_State_" + state).Translate();
            telretiaDialog.MainContent = "LiveReload_Details".Translate(build ?? "-", logPath);
            telretiaDialog.CommonButtons = TaskDialogCommonButtons.Close;
            telretiaDialog.ShowDialog();
        }

        #endregion
    }
}
