/*
 * Hooks a fixed set of handlers onto the host application's document, view, idle, dialog and
 * failure events and forwards each one to the add-in's modules through TelretiaModules.Invoke, which
 * takes a name string and a callback. Almost every handler first asks TelretiaRuntime.EnterOperation
 * for a scope and returns without doing anything when none is given, so module callbacks run only
 * inside a scope. Two pieces of static state are shared between handlers: an open-timing stopwatch
 * that DocumentOpening starts and DocumentOpened reads and clears, and a stopwatch with a flag
 * that Idling uses to raise one toast after log writes keep failing. Register must run before any
 * event can arrive, and Unregister detaches the same handlers and resets that state.
 */
namespace telretia.Core
{
    using System;
    using System.Diagnostics;
    using telretia.Core.Notifications;
    using telretia.Security;
    using telretia.UI.Ribbon;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Events;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Events;

    public static class RevitEvents
    {
#nullable enable
        /// <summary>
        /// One stopwatch serves every document, so if a second DocumentOpening arrives before the
        /// first DocumentOpened, it replaces the first stopwatch and the logged time is measured
        /// from the later start.
        /// </summary>
        private static Stopwatch? _documentOpenStopwatch;
        /// <summary>
        /// Stays null while the logger reports no write failure; the first idle tick with a failure
        /// creates it, and it is restarted whenever the toast could not be shown.
        /// </summary>
        private static Stopwatch? _logFailureStopwatch;
        /// <summary>
        /// Set once the failure toast has been shown, which stops further toasts until the logger
        /// recovers or Unregister runs.
        /// </summary>
        private static bool _logFailureNotified;
#nullable restore

        /// <summary>
        /// Each += adds another delegate, so calling Register twice without Unregister would run
        /// every handler twice per event.
        /// </summary>
        internal static void Register(UIControlledApplication application)
        {
            // This handler removes itself from the event on its first run, so it fires at most
            // once per registration.
            application.ControlledApplication.ApplicationInitialized += OnApplicationInitialized;
            application.ControlledApplication.DocumentOpening += OnDocumentOpening;
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;
            application.ControlledApplication.DocumentChanged += OnDocumentChanged;
            application
                .ControlledApplication
                .FailuresProcessing += FailuresProcessing;
            application.ControlledApplication.DocumentClosing += OnDocumentClosing;
            application.ControlledApplication.DocumentCreated += OnDocumentCreated;
            application.ControlledApplication.DocumentSaving += OnDocumentSaving;
            application.ControlledApplication.DocumentSavingAs += OnDocumentSavingAs;
            application.ControlledApplication.DocumentSaved += OnDocumentSaved;
            application.ControlledApplication.DocumentSavedAs += OnDocumentSavedAs;
            application
                .ControlledApplication
                .DocumentSynchronizingWithCentral +=
                OnDocumentSynchronizingWithCentral;
            application
                .ControlledApplication
                .DocumentSynchronizedWithCentral += OnDocumentSynchronizedWithCentral;
            application
                .ControlledApplication
                .DocumentReloadingLatest += OnDocumentReloadingLatest;
            application
                .ControlledApplication
                .DocumentReloadedLatest += OnDocumentReloadedLatest;
            application.ControlledApplication.DocumentPrinting += OnDocumentPrinting;
            application.ControlledApplication.DocumentPrinted += OnDocumentPrinted;
            application.ControlledApplication.FileExporting += OnFileExporting;
            application.ControlledApplication.FileExported += OnFileExported;
            // These five subscriptions are on the UI-level application object rather than on
            // ControlledApplication, unlike the rest of the list.
            application.ViewActivated += OnViewActivated;
            application.ViewActivating += OnViewActivating;
            application.Idling += OnIdling;
            application.DialogBoxShowing += OnDialogBoxShowing;
            application.SelectionChanged += OnSelectionChanged;
        }

        /// <summary>
        /// Mirrors Register; removing a delegate that is not attached has no effect, so the
        /// self-removed ApplicationInitialized handler causes no error here.
        /// </summary>
        internal static void Unregister(UIControlledApplication application)
        {
            application.ControlledApplication.ApplicationInitialized -=
                OnApplicationInitialized;
            application.ControlledApplication.DocumentOpening -= OnDocumentOpening;
            application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
            application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            application
                .ControlledApplication
                .FailuresProcessing -= FailuresProcessing;
            application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
            application.ControlledApplication.DocumentCreated -= OnDocumentCreated;
            application.ControlledApplication.DocumentSaving -= OnDocumentSaving;
            application.ControlledApplication.DocumentSavingAs -= OnDocumentSavingAs;
            application.ControlledApplication.DocumentSaved -= OnDocumentSaved;
            application.ControlledApplication.DocumentSavedAs -= OnDocumentSavedAs;
            application
                .ControlledApplication
                .DocumentSynchronizingWithCentral -=
                OnDocumentSynchronizingWithCentral;
            application
                .ControlledApplication
                .DocumentSynchronizedWithCentral -= OnDocumentSynchronizedWithCentral;
            application
                .ControlledApplication
                .DocumentReloadingLatest -= OnDocumentReloadingLatest;
            application
                .ControlledApplication
                .DocumentReloadedLatest -= OnDocumentReloadedLatest;
            application.ControlledApplication.DocumentPrinting -= OnDocumentPrinting;
            application.ControlledApplication.DocumentPrinted -= OnDocumentPrinted;
            application.ControlledApplication.FileExporting -= OnFileExporting;
            application.ControlledApplication.FileExported -= OnFileExported;
            application.ViewActivated -= OnViewActivated;
            application.ViewActivating -= OnViewActivating;
            application.Idling -= OnIdling;
            application.DialogBoxShowing -= OnDialogBoxShowing;
            application.SelectionChanged -= OnSelectionChanged;

            // Resetting the shared state lets a later Register start with no leftover open timing
            // and lets the log-failure toast be shown again.
            _documentOpenStopwatch = null;
            _logFailureStopwatch = null;
            _logFailureNotified = false;
        }

        /// <summary>
        /// Print and export both go through this helper: their starting events pass true and their
        /// finished events pass false, and modules receive only the document and that flag, not the
        /// event arguments.
        /// </summary>
        private static void SetOutputSuppressed(Document document, bool suppressed)
        {
            using var scope = TelretiaRuntime.EnterOperation();
            // A null scope means the runtime declined the operation; using on a null value skips
            // Dispose, and returning here keeps module callbacks out. Later handlers follow the
            // same pattern.
            if (scope is null)
            {
                return;
            }

            TelretiaModules.Invoke("OnOutputSuppressed", module => module.OnOutputSuppressed(document, suppressed));
        }

        internal static void OnDocumentPrinting(
            object sender,
            DocumentPrintingEventArgs e
        )
        {
            SetOutputSuppressed(e.Document, true);
        }

        internal static void OnDocumentPrinted(
            object sender,
            DocumentPrintedEventArgs e
        )
        {
            SetOutputSuppressed(e.Document, false);
        }

        internal static void OnFileExporting(
            object sender,
            FileExportingEventArgs e
        )
        {
            SetOutputSuppressed(e.Document, true);
        }

        internal static void OnFileExported(
            object sender,
            FileExportedEventArgs e
        )
        {
            SetOutputSuppressed(e.Document, false);
        }

        internal static void OnApplicationInitialized(
            object sender,
            ApplicationInitializedEventArgs e
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            try
            {
                // The handler detaches itself through Globals.UIConApp; if that global is null,
                // the subscription remains and the handler can run again.
                if (Globals.UIConApp is not null)
                {
                    Globals.UIConApp.ControlledApplication.ApplicationInitialized -=
                        OnApplicationInitialized;
                }

                // Any exception from session setup is logged and swallowed, so host startup
                // continues.
                TelretiaRuntime.InitializeSession(Globals.UIApp);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Idling fires repeatedly, so the log-failure check below is written to do almost nothing
        /// on most ticks.
        /// </summary>
        internal static void OnIdling(object sender, IdlingEventArgs e)
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            if (Logger.HasWriteFailure)
            {
                _logFailureStopwatch ??= Stopwatch.StartNew();
                // Example: the logger first reports a failure at t=0, which starts the stopwatch;
                // idle ticks before 3,000 ms return without showing anything, and the first tick
                // at or after 3,000 ms attempts the toast.
                if (
                    !_logFailureNotified
                    && _logFailureStopwatch!.ElapsedMilliseconds >= 3_000
                )
                {
                    // The return value of Show becomes the flag, so only a toast that was actually
                    // shown stops further attempts.
                    _logFailureNotified = ToastService.Show(
                        i18n.GetString( "Logger_WriteFailedTitle"),
                        i18n.GetString( "Logger_WriteFailed", Logger.LogFilePath ?? Globals.AddinLogDirectory),
                        6,
                        ToastKind.Error
                    );
                    // After a failed show, restarting the stopwatch makes the next attempt wait
                    // another 3,000 ms instead of retrying on every idle tick.
                    if (!_logFailureNotified)
                    {
                        _logFailureStopwatch.Restart();
                    }
                }
            }
            else
            {
                // Once writes succeed again, both values are reset, so a later failure gets its
                // own 3,000 ms delay and its own toast.
                _logFailureStopwatch = null;
                _logFailureNotified = false;
            }

            // Uses the sender when it is a UIApplication and otherwise falls back to the global
            // one, so modules always receive an application object.
            var application = sender as UIApplication ?? Globals.UIApp;
            try
            {
                // Exceptions from the installer check are caught here so that module idling below
                // still runs.
                LicenseService.HandleInstallerUpdateOnIdling();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }

            TelretiaModules.Invoke("OnIdling", module => module.OnIdling(application));
        }

        internal static void OnDocumentOpening(
            object sender,
            DocumentOpeningEventArgs e
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            // Starting the stopwatch before the modules run means their Opening work is counted in
            // the logged open time.
            _documentOpenStopwatch = Stopwatch.StartNew();
            TelretiaModules.Invoke("OnDocumentOpening", m => m.OnDocumentOpening(e));
        }

        internal static void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            try
            {
                // This is null when the Opening handler was skipped for lack of a scope or when a
                // previous Opened already consumed it, and in that case no time is logged.
                if (_documentOpenStopwatch is not null)
                {
                    _documentOpenStopwatch.Stop();

                    if (e.Status == RevitAPIEventStatus.Succeeded)
                    {
                        // The mm\:ss format shows only the minutes and seconds components, so 75.4
                        // s logs as 01:15, and 3,700 s (1 h 1 min 40 s) logs as 01:40 with the
                        // hour dropped.
                        Logger.Write(
                            String.Format(
                                "Document '{0}' opened in {1:mm\\:ss}.",
                                e.Document?.Title ?? "<unknown>",
                                _documentOpenStopwatch.Elapsed
                            ),
                            LogLevel.Info
                        );
                    }
                    else
                    {
                        // A cancelled open is logged as Info; any other non-success status is
                        // logged as Warning.
                        Logger.Write(
                            String.Format(
                                "Document opening finished without opening a document. Status: {0}; duration: {1:mm\\:ss}.",
                                e.Status,
                                _documentOpenStopwatch.Elapsed
                            ),
                            e.Status == RevitAPIEventStatus.Cancelled
                                ? LogLevel.Info
                                : LogLevel.Warning
                        );
                    }

                    // Clearing the stopwatch makes it one-shot, so an Opened event without a
                    // matching Opening logs nothing.
                    _documentOpenStopwatch = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }

            // This call sits outside the try block, so modules are told about the open even when
            // the timing log threw.
            TelretiaModules.Invoke("OnDocumentOpened", m => m.OnDocumentOpened(e));
        }

        internal static void OnDocumentCreated(
            object sender,
            DocumentCreatedEventArgs e
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            try
            {
                var _ = e.Status;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        internal static void OnDocumentSaving(
            object sender,
            DocumentSavingEventArgs e
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            _ = scope;
        }

        internal static void OnDocumentSavingAs(
            object sender,
            DocumentSavingAsEventArgs e
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            _ = scope;
        }

        /// <summary>
        /// Only successful saves reach modules; Save and Save As share the callback name and differ
        /// only in the flag, false here and true in OnDocumentSavedAs. Unlike most handlers, the
        /// module call is inside the try block, so its exceptions are logged here.
        /// </summary>
        internal static void OnDocumentSaved(
            object sender,
            DocumentSavedEventArgs e
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            try
            {
                if (e.Status != RevitAPIEventStatus.Succeeded)
                {
                    return;
                }

                TelretiaModules.Invoke("OnDocumentSaved", module => module.OnDocumentSaved(e.Document, false));
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        internal static void OnDocumentSavedAs(
            object sender,
            DocumentSavedAsEventArgs e
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            try
            {
                if (e.Status != RevitAPIEventStatus.Succeeded)
                {
                    return;
                }

                TelretiaModules.Invoke("OnDocumentSaved", module => module.OnDocumentSaved(e.Document, true));
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Synchronize and reload-latest both map to the same starting callback; only the finished
        /// callback tells the two apart through the synchronized flag.
        /// </summary>
        internal static void OnDocumentSynchronizingWithCentral(
            object sender,
            DocumentSynchronizingWithCentralEventArgs e
        )
        {
            CentralUpdateStarting(e.Document);
        }

        internal static void OnDocumentSynchronizedWithCentral(
            object sender,
            DocumentSynchronizedWithCentralEventArgs e
        )
        {
            // succeeded is true only for Succeeded, so cancelled and failed synchronizations both
            // arrive as false.
            CentralUpdateFinished(
                e.Document,
                synchronized: true,
                succeeded: e.Status == RevitAPIEventStatus.Succeeded
            );
        }

        internal static void OnDocumentReloadingLatest(
            object sender,
            DocumentReloadingLatestEventArgs e
        )
        {
            CentralUpdateStarting(e.Document);
        }

        internal static void OnDocumentReloadedLatest(
            object sender,
            DocumentReloadedLatestEventArgs e
        )
        {
            CentralUpdateFinished(
                e.Document,
                synchronized: false,
                succeeded: e.Status == RevitAPIEventStatus.Succeeded
            );
        }

        private static void CentralUpdateStarting(Document document)
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            TelretiaModules.Invoke("OnCentralUpdateStarting", module => module.OnCentralUpdateStarting(document));
        }

        /// <summary>
        /// Shared by both finished events; modules receive the document together with which
        /// operation ran and whether it succeeded.
        /// </summary>
        private static void CentralUpdateFinished(
            Document document,
            bool synchronized,
            bool succeeded
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            TelretiaModules.Invoke(
                "OnCentralUpdateFinished",
                module => module.OnCentralUpdateFinished(document, synchronized, succeeded)
            );
        }

        internal static void OnDocumentChanged(
            object sender,
            DocumentChangedEventArgs e
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            try
            {
                // The null-conditional call leaves doc null when the event arguments are null,
                // which skips the ribbon refresh.
                var doc = e?.GetDocument();

                // The ribbon is refreshed only for changes to the document that view activation
                // last recorded as current, not for background documents.
                if (doc != null && doc.Equals(Globals.CurrentDocument))
                {
                    RibbonMenu.UpdateRibbonState();
                }

                DocumentChangeTracker.HandleDocumentChanged(e);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }

            // Modules are called outside the try block and only with non-null arguments.
            if (e is not null)
            {
                TelretiaModules.Invoke("OnDocumentChanged", module => module.OnDocumentChanged(e));
            }
        }

        internal static void OnDocumentClosing(
            object sender,
            DocumentClosingEventArgs e
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            // Each cleanup step has its own try block, so a failure in the window manager does not
            // prevent modules or the change tracker from running.
            try
            {
                ModelessWindowManager.HandleDocumentClosing(e);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }

            TelretiaModules.Invoke("OnDocumentClosing", module => module.OnDocumentClosing(e.Document));
            try
            {
                // Clear runs after the modules, so the tracker has not yet been cleared for this
                // document while they handle the close.
                DocumentChangeTracker.Clear(e.Document);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        internal static void OnViewActivated(
            object sender,
            ViewActivatedEventArgs e
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            // Failed or cancelled activations and events with no active view leave the globals
            // unchanged and notify no modules.
            if (
                scope is null
                || e.Status != RevitAPIEventStatus.Succeeded
                || e.CurrentActiveView == null
            )
            {
                return;
            }

            try
            {
                // The globals are set before the window manager, the ribbon and the modules run,
                // so all of them read the newly active view and document; a new UIDocument is
                // created on every activation.
                Globals.CurrentView = e.CurrentActiveView;
                Globals.CurrentDocument = e.CurrentActiveView.Document;
                Globals.IsFamilyDocument = e.CurrentActiveView.Document.IsFamilyDocument;

                Globals.CurrentUIDocument = new UIDocument(
                    e.CurrentActiveView.Document
                );

                ModelessWindowManager.HandleViewActivated(e);
                RibbonMenu.UpdateRibbonState();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }

            TelretiaModules.Invoke("OnViewActivated", module => module.OnViewActivated(e));
        }

        internal static void OnViewActivating(
            object sender,
            ViewActivatingEventArgs e
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            _ = scope;
        }

        internal static void OnDialogBoxShowing(
            object sender,
            DialogBoxShowingEventArgs e
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            // Modules receive the dialog event arguments themselves, so any response they set is
            // applied to the dialog being shown.
            TelretiaModules.Invoke("OnDialogBoxShowing", module => module.OnDialogBoxShowing(e));
        }

        internal static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            TelretiaModules.Invoke(nameof(TelretiaModule.OnSelectionChanged), module => module.OnSelectionChanged(e));
        }

        internal static void FailuresProcessing(
            object sender,
            FailuresProcessingEventArgs e
        )
        {
            using var scope = TelretiaRuntime.EnterOperation();
            if (scope is null)
            {
                return;
            }

            // Modules receive the failure-processing arguments directly; no logging or exception
            // handling wraps this call.
            TelretiaModules.Invoke("OnFailuresProcessing", module => module.OnFailuresProcessing(e));
        }
    }
}
