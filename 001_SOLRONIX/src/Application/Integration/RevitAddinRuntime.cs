/*
 * Starts, updates and stops one add-in session inside the host. SOLRONIXAccess keeps the bound host and
 * a generation counter that feature code checks before it does work. Start binds the host,
 * initializes services, installs both panes, builds the ribbon and subscribes to events;
 * UpdateAccess then reapplies the access state to panes and ribbon. Stop runs its cleanup as named
 * steps that survive partial failure, and only after all of them succeed does it unbind the host
 * and retire the logger, so the next Start can bind again.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Application.Events;
using SOLRONIX.Application.Panes;
using SOLRONIX.Application.Ribbon;
using SOLRONIX.Configuration;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.ElementEditor.Views;
using SOLRONIX.Features.Isometrics.Views;
using SOLRONIX.Infrastructure.Files;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence;
using SOLRONIX.Revit.WorkingViews;
using SOLRONIX.Revit.WorkingViews.Caching;
using SOLRONIX.Revit.WorkingViews.State;

namespace SOLRONIX.Application.Integration
{
    // Access interface for SOLRONIX work. Enter grants an operation scope only
    // while a host is bound, active and reports the feature as available.
    public static class SOLRONIXAccess
    {
        /// <summary>
        /// Null outside a session; set only by Bind and cleared only by Unbind.
        /// </summary>
        internal static IR2PHost Host { get; private set; }

        // Advances on every bind/unbind so a callback enqueued before a
        // stop and drained after it cannot enter work of the new session.
        internal static long Generation { get; private set; }

        /// <summary>
        /// The comparison with true turns a null host into false rather than null.
        /// </summary>
        internal static bool IsActive => Host?.IsActive == true;

        public static bool IsAvailable => IsActive && Host.IsFeatureAvailable;

        /// <summary>
        /// Throws if a host is already bound, so a session whose Stop never reached its Host step
        /// blocks the next Start; a null host throws before Host or Generation change.
        /// </summary>
        internal static void Bind(IR2PHost host)
        {
            if (Host != null)
            {
                throw new InvalidOperationException(
                    "An SOLRONIX host is already attached.");
            }
            Host = host ?? throw new ArgumentNullException("host");
            Generation++;
        }

        internal static void Unbind()
        {
            Host = null;
            Generation++;
        }

        // True if the captured session is still current: the runtime is
        // still active in the same session.
        internal static bool IsCurrent(long generation)
        {
            // Example: a callback captured generation 3; Unbind makes it 4, so the check fails
            // even after a new host is bound at 5.
            return generation == Generation && IsActive;
        }

        // Gate for a session captured earlier (see IsCurrent). Returns null
        // if the session ended since; callers have no UI to notify then.
        internal static IDisposable Enter(long generation)
        {
            // Delegates with userInitiated false, so a stale session never shows the access
            // notice.
            return IsCurrent(generation) ? Enter(userInitiated: false) : null;
        }

        // Grants an operation scope only while the runtime is bound and the
        // feature is available. Inactive: null, silently. Unavailable: null,
        // with a user-facing access notice when userInitiated.
        public static IDisposable Enter(bool userInitiated = false)
        {
            // Host is read once, so the checks and the returned scope all refer to the same host
            // object.
            IR2PHost host = Host;
            if (host?.IsActive != true)
            {
                return null;
            }
            if (!host.IsFeatureAvailable)
            {
                if (userInitiated)
                {
                    host.ShowAccessNotice();
                }
                return null;
            }
            return host.EnterOperation();
        }
    }

    public sealed class SOLRONIXRuntime
    {
        private readonly Panes.DockPaneCoordinator _panes = new Panes.DockPaneCoordinator();
        private RevitEventSubscriptions _events;
        private RibbonController _ribbon;
        private UIApplication _context;
        private UIControlledApplication _application;
        /// <summary>
        /// Names of Stop steps that already succeeded; Start clears it so that each session's Stop
        /// runs every step.
        /// </summary>
        private readonly HashSet<string> _completedStopSteps =
            new HashSet<string>();

        public bool IsBusy => IsoPane.Instance?.IsBusy == true;

        public void Start(
            UIControlledApplication application,
            UIApplication context,
            RibbonPanel panel,
            IR2PHost host)
        {
            _completedStopSteps.Clear();
            // Binding happens first, so if any later step throws, the host stays bound and Stop's
            // early-return check still finds a session to clean up.
            SOLRONIXAccess.Bind(host);
            _application = application;
            _context = context;
            FileManager.Reset();

            if (!AddinInitializer.Initialize(application))
            {
                throw new InvalidOperationException(
                    "SOLRONIX initialization failed.");
            }

            PcfBuilder.StartRuntime();

            var elementEditor = new ElementEditorPane();
            // The boolean selects the pane: false for the element editor, true for the isometric
            // pane, matching the content steps in Stop.
            host.SetPaneContent(false, elementEditor);

            var isoPane = new IsoPane();
            host.SetPaneContent(true, isoPane);

            _ribbon = RibbonBuilder.Build(application, panel) ??
                throw new InvalidOperationException(
                    "SOLRONIX ribbon initialization failed.");
            // Events are subscribed only after the ribbon exists, because the workspace handler
            // receives the controller.
            _events = new RevitEventSubscriptions(
                application,
                new WorkspaceEventHandler(_ribbon, _panes),
                new DocumentEventHandler(_panes),
                _panes);
            _events.Subscribe();
            // Applies the initial access and view state before any event has fired.
            UpdateAccess(context);
        }

        public void UpdateAccess(UIApplication context)
        {
            // Outside an active session nothing is updated; a null context keeps the last one
            // seen.
            if (!SOLRONIXAccess.IsActive)
            {
                return;
            }

            _context = context ?? _context;
            bool accessEnabled = SOLRONIXAccess.IsAvailable;
            if (ElementEditorPane.Instance != null)
            {
                ElementEditorPane.Instance.IsEnabled = accessEnabled;
            }
            if (IsoPane.Instance != null)
            {
                IsoPane.Instance.IsEnabled = accessEnabled;
            }

            bool isFamilyDocument =
                _context?.ActiveUIDocument?.Document?.IsFamilyDocument == true;
            // Working-view detection is skipped when access is off, so the ribbon then treats the
            // view as ordinary and shows the working-view button.
            bool isWorkingView = accessEnabled &&
                WorkingViewService.IsWorkingView(
                    _context?.ActiveUIDocument?.ActiveGraphicalView);
            _ribbon?.Update(isFamilyDocument, isWorkingView);

            // Losing access cancels any running isometric work.
            if (!accessEnabled)
            {
                IsoPane.Instance?.CancelWork();
            }
            if (_context != null)
            {
                DockPaneCoordinator.EnforceWorkingViewVisibility(_context);
            }
        }

        public void RestorePanels(
            UIApplication context,
            bool elements,
            bool isometrics)
        {
            // The context is stored even when the panes are not shown.
            _context = context;
            if (!SOLRONIXAccess.IsAvailable || context?.ActiveUIDocument == null)
            {
                return;
            }
            if (elements)
            {
                ElementEditorPane.ShowPane(context);
            }
            if (isometrics)
            {
                IsoPane.ShowPane(context);
            }
        }

        /// <summary>
        /// Reports which panes were requested open, in the same pair that RestorePanels takes back.
        /// </summary>
        public void CapturePanels(out bool elements, out bool isometrics)
        {
            elements = ElementEditorPane.IsRequestedOpen;
            isometrics = IsoPane.IsRequestedOpen;
        }

        public void Stop(bool applicationShutdown)
        {
            // Nothing to stop when no session was started and no host is bound; a repeated call
            // after a complete stop returns here.
            if (_application == null && SOLRONIXAccess.Host == null)
            {
                return;
            }

            var errors = new List<Exception>();
            // Runs each cleanup action at most once per session: success records the name, and
            // failure adds a wrapped exception while later steps still run.
            void Step(string step, Action action)
            {
                if (_completedStopSteps.Contains(step))
                {
                    return;
                }
                try
                {
                    action();
                    _completedStopSteps.Add(step);
                }
                catch (Exception exception)
                {
                    errors.Add(new InvalidOperationException(
                        "SOLRONIX cleanup step failed: " + step, exception));
                }
            }

            // Accept no further Revit events. If any later step fails, Stop
            // may be retried; completed steps are skipped then.
            Step("Events", () => _events?.Unsubscribe());
            // Cancel feature work before cached graphics state disappears.
            Step("Isometrics", () => IsoPane.Shutdown(_context,
                applicationShutdown));
            Step("ElementEditor", ElementEditorPane.Shutdown);
            Step("Export", PcfBuilder.ReleaseRuntimeState);
            Step("WorkingViews", WorkingViewStateStore.Clear);
            Step("DocumentCaches", () =>
            {
                var failures = new List<Exception>();
                void ClearIsolated(System.Action action)
                {
                    try
                    {
                        action();
                    }
                    catch (Exception exception)
                    {
                        failures.Add(exception);
                    }
                }

                // Each document is cleared on its own, so one failing document does not keep the
                // others' caches; any failure leaves the whole step unrecorded, so a retry clears
                // every document again.
                if (_context != null)
                {
                    foreach (Document document in _context.Application.Documents)
                    {
                        ClearIsolated(() =>
                            DocumentDataStore.Invalidate(document));
                        ClearIsolated(() =>
                            WorkingViewStateStore.Remove(document));
                    }
                }
                if (failures.Count > 0)
                {
                    throw new AggregateException(
                        "SOLRONIX document cache cleanup failed.", failures);
                }
            });
            // Pane contents are detached only after both panes have shut down.
            Step("ElementContent", () => SOLRONIXAccess.Host?.SetPaneContent(
                false, content: null));
            Step("IsoContent", () => SOLRONIXAccess.Host?.SetPaneContent(
                true, content: null));

            // Any failure above stops Stop here with the host still bound and the logger running,
            // so a later retry has both available.
            if (errors.Count > 0)
            {
                throw new AggregateException(
                    "SOLRONIX could not be completely stopped.", errors);
            }

            // The access interface closes before callers are released. The
            // logger is the last SOLRONIX infrastructure component to retire, so
            // every cleanup step above — including the one that closes this
            // gate — can still report its own trace.
            Step("Host", SOLRONIXAccess.Unbind);
            Step("Logger", Logger.Shutdown);

            // Failures of the Host or Logger step are reported separately from the earlier cleanup
            // errors.
            if (errors.Count > 0)
            {
                throw new AggregateException(
                    "SOLRONIX could not be completely stopped.", errors);
            }
            // Fields are cleared only after every step has succeeded.
            _events = null;
            _ribbon = null;
            _context = null;
            _application = null;
        }
    }
}
