/*
 * Routes the host application's lifecycle events to the add-in. Register subscribes one static
 * handler per event, and Unregister removes the same set and resets the shared timing state.
 * Almost every handler first calls TelretiaRuntime.EnterOperation and returns at once when it yields
 * null; otherwise it keeps that result until the handler ends, does its own bookkeeping and then
 * forwards the event to every module through TelretiaModules.Invoke. Paired events share state: the
 * open stopwatch spans opening and opened, printing and exporting switch output suppression on and
 * off, and sync or reload events bracket a central update. Idling also watches for logger write
 * failures and raises one error toast once they persist.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using telretia.Core.Notifications;
using telretia.Security;
using telretia.UI.Ribbon;

namespace telretia.Core
{
    /// <summary>
    /// Holds no instance state; the three fields below are shared by every handler and live until
    /// Unregister clears them.
    /// </summary>
    public static class RevitEvents
    {
        /// <summary>
        /// Started by OnDocumentOpening, then read and nulled by OnDocumentOpened; it stays null
        /// when an opened event arrives without a preceding opening event, and then no duration is
        /// logged.
        /// </summary>
        private static System.Diagnostics.Stopwatch _documentOpenStopwatch;
        /// <summary>
        /// Null while the logger reports no write failure; it is created on the first idle tick
        /// that sees a failure and restarted whenever the toast could not be shown.
        /// </summary>
        private static System.Diagnostics.Stopwatch _logFailureStopwatch;
        /// <summary>
        /// True once the failure toast was shown, so it appears at most once per unbroken run of
        /// failures; it is reset when the failure clears.
        /// </summary>
        private static bool _logFailureNotified;

        /// <summary>
        /// Must subscribe exactly the handlers that Unregister removes; an event added here without
        /// the matching removal stays attached after Unregister.
        /// </summary>
        internal static void Register(UIControlledApplication application)
        {
            application.ControlledApplication.ApplicationInitialized += OnApplicationInitialized;
            application.ControlledApplication.DocumentOpening += OnDocumentOpening;
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;
            application.ControlledApplication.DocumentChanged += OnDocumentChanged;
            application.ControlledApplication.FailuresProcessing += FailuresProcessing;
            application.ControlledApplication.DocumentClosing += OnDocumentClosing;
            application.ControlledApplication.DocumentCreated += OnDocumentCreated;
            application.ControlledApplication.DocumentSaving += OnDocumentSaving;
            application.ControlledApplication.DocumentSavingAs += OnDocumentSavingAs;
            application.ControlledApplication.DocumentSaved += OnDocumentSaved;
            application.ControlledApplication.DocumentSavedAs += OnDocumentSavedAs;
            application.ControlledApplication.DocumentSynchronizingWithCentral += OnDocumentSynchronizingWithCentral;
            application.ControlledApplication.DocumentSynchronizedWithCentral += OnDocumentSynchronizedWithCentral;
            application.ControlledApplication.DocumentReloadingLatest += OnDocumentReloadingLatest;
            application.ControlledApplication.DocumentReloadedLatest += OnDocumentReloadedLatest;
            application.ControlledApplication.DocumentPrinting += OnDocumentPrinting;
            application.ControlledApplication.DocumentPrinted += OnDocumentPrinted;
            application.ControlledApplication.FileExporting += OnFileExporting;
            application.ControlledApplication.FileExported += OnFileExported;
            application.ViewActivated += OnViewActivated;
            application.ViewActivating += OnViewActivating;
            application.Idling += OnIdling;
            application.DialogBoxShowing += OnDialogBoxShowing;
            application.SelectionChanged += OnSelectionChanged;
            application.ThemeChanged += OnThemeChanged;
        }
        /// <summary>
        /// Removing a handler that is no longer attached has no effect on a .NET event, so
        /// OnApplicationInitialized can be removed here even after it detached itself.
        /// </summary>
        internal static void Unregister(UIControlledApplication application)
        {
            application.ControlledApplication.ApplicationInitialized -= OnApplicationInitialized;
            application.ControlledApplication.DocumentOpening -= OnDocumentOpening;
            application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
            application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            application.ControlledApplication.FailuresProcessing -= FailuresProcessing;
            application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
            application.ControlledApplication.DocumentCreated -= OnDocumentCreated;
            application.ControlledApplication.DocumentSaving -= OnDocumentSaving;
            application.ControlledApplication.DocumentSavingAs -= OnDocumentSavingAs;
            application.ControlledApplication.DocumentSaved -= OnDocumentSaved;
            application.ControlledApplication.DocumentSavedAs -= OnDocumentSavedAs;
            application.ControlledApplication.DocumentSynchronizingWithCentral -= OnDocumentSynchronizingWithCentral;
            application.ControlledApplication.DocumentSynchronizedWithCentral -= OnDocumentSynchronizedWithCentral;
            application.ControlledApplication.DocumentReloadingLatest -= OnDocumentReloadingLatest;
            application.ControlledApplication.DocumentReloadedLatest -= OnDocumentReloadedLatest;
            application.ControlledApplication.DocumentPrinting -= OnDocumentPrinting;
            application.ControlledApplication.DocumentPrinted -= OnDocumentPrinted;
            application.ControlledApplication.FileExporting -= OnFileExporting;
            application.ControlledApplication.FileExported -= OnFileExported;
            application.ViewActivated -= OnViewActivated;
            application.ViewActivating -= OnViewActivating;
            application.Idling -= OnIdling;
            application.DialogBoxShowing -= OnDialogBoxShowing;
            application.SelectionChanged -= OnSelectionChanged;
            application.ThemeChanged -= OnThemeChanged;

            // Resetting the shared fields lets a later Register start without a stale open timer
            // or a remembered notification.
            _documentOpenStopwatch = null;
            _logFailureStopwatch = null;
            _logFailureNotified = false;
        }

        /// <summary>
        /// Shared by the print and export handlers: true is sent when output starts and false when
        /// it ends, so modules see a matched pair per document. Like the other handlers, it skips
        /// the modules when EnterOperation yields null.
        /// </summary>
        private static void SetOutputSuppressed(Document document, bool suppressed)
            {
                using var _ = TelretiaRuntime.EnterOperation();
                if (_ is null) return;
                TelretiaModules.Invoke(nameof(TelretiaModule.OnOutputSuppressed), module => module.OnOutputSuppressed(document, suppressed));
            }

        internal static void OnDocumentPrinting(object sender, DocumentPrintingEventArgs e)
        {
            SetOutputSuppressed(e.Document, true);
        }

        internal static void OnDocumentPrinted(object sender, DocumentPrintedEventArgs e)
        {
            SetOutputSuppressed(e.Document, false);
        }

        internal static void OnFileExporting(object sender, FileExportingEventArgs e)
        {
            SetOutputSuppressed(e.Document, true);
        }

        internal static void OnFileExported(object sender, FileExportedEventArgs e)
        {
            SetOutputSuppressed(e.Document, false);
        }
        /// <summary>
        /// Runs once, because it detaches itself before starting the session, so a repeated
        /// initialized event cannot start a second session. Any exception from detaching or from
        /// InitializeSession is logged rather than passed back to the host.
        /// </summary>
        internal static void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null) return;
            try
            {
                if (Globals.UIConApp is not null)
                    Globals.UIConApp.ControlledApplication.ApplicationInitialized -= OnApplicationInitialized;
                TelretiaRuntime.InitializeSession(Globals.UIApp);
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
            }
        }
        /// <summary>
        /// Runs on every idle tick, in this order: the log-failure check, the licence installer
        /// step, then the modules.
        /// </summary>
        internal static void OnIdling(object sender, IdlingEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null) return;
            if (Logger.HasWriteFailure)
            {
                // Created only once per failure streak, so the elapsed time counts from the first
                // idle tick that saw the failure.
                _logFailureStopwatch ??= System.Diagnostics.Stopwatch.StartNew();
                // Example: if a failure is first seen at 0 ms, ticks at 1000 ms and 2500 ms show
                // nothing, and the first tick at or after 3000 ms shows the toast.
                if (!_logFailureNotified && _logFailureStopwatch.ElapsedMilliseconds >= 3000)
                {
                    _logFailureNotified = telretia.Core.Notifications.ToastService.Show(
                        i18n.GetString("Logger_WriteFailedTitle"),
                        i18n.GetString("Logger_WriteFailed", Logger.LogFilePath ?? Globals.AddinLogDirectory),
                        duration: 6,
                        kind: telretia.Core.Notifications.ToastKind.Error);
                    // Show returns false when the toast could not be displayed; restarting the
                    // timer retries another 3000 ms later instead of on every tick.
                    if (!_logFailureNotified)
                        _logFailureStopwatch.Restart();
                }
            }
            else
            {
                // Clearing both fields means a later failure waits its own 3000 ms and can notify
                // again.
                _logFailureStopwatch = null;
                _logFailureNotified = false;
            }
            // Falls back to the global application when the sender is not a UIApplication.
            var uiApplication = sender as UIApplication ?? Globals.UIApp;

            // Wrapped on its own so that a licence error is logged and the modules still receive
            // the idle tick.
            try { LicenseService.HandleInstallerUpdateOnIdling(); }
            catch (Exception licenceUpdateException) { Logger.Write(licenceUpdateException); }

            TelretiaModules.Invoke(nameof(TelretiaModule.OnIdling), module => module.OnIdling(uiApplication));
        }

        /// <summary>
        /// Only the ribbon is refreshed; the theme change is not forwarded to modules.
        /// </summary>
        internal static void OnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null) return;
            Logger.Write($"Theme changed. Current theme: '{UIThemeManager.CurrentTheme}'.", LogLevel.Debug);
            RibbonMenu.UpdateRibbonState();
        }

        internal static void OnDocumentOpening(object sender, DocumentOpeningEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null)
                return;

            // A new timer replaces any timer left by an earlier opening that never reached
            // OnDocumentOpened.
            _documentOpenStopwatch = System.Diagnostics.Stopwatch.StartNew();

            TelretiaModules.Invoke(nameof(TelretiaModule.OnDocumentOpening), module => module.OnDocumentOpening(e));
        }

        internal static void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null)
                return;

            try
            {
                // Both branches stop the timer and then null it, so each opening is logged once.
                if (_documentOpenStopwatch is not null)
                {
                    _documentOpenStopwatch.Stop();

                    // The duration prints as minutes and seconds, so 75 seconds appears as 01:15.
                    // A cancelled open is logged only at Debug level; any other non-success is
                    // logged at Info.
                    if (e.Status == RevitAPIEventStatus.Succeeded)
                        Logger.Write($"Document '{e.Document?.Title ?? "<unknown>"}' opened in {_documentOpenStopwatch.Elapsed:mm\\:ss}.", LogLevel.Info);
                    else
                        Logger.Write($"Document opening finished without opening a document. Status: {e.Status}; duration: {_documentOpenStopwatch.Elapsed:mm\\:ss}.", e.Status == RevitAPIEventStatus.Cancelled ? LogLevel.Debug : LogLevel.Info);

                    _documentOpenStopwatch = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
            }

            // Modules are notified even if the logging block threw, because this call sits outside
            // the try.
            TelretiaModules.Invoke(nameof(TelretiaModule.OnDocumentOpened), module => module.OnDocumentOpened(e));
        }

        internal static void OnDocumentCreated(object sender, DocumentCreatedEventArgs e)
        {
            using var operation = TelretiaRuntime.EnterOperation();
            if (operation is null)
                return;

            try
            {
                _ = e.Status;
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
            }
        }

        internal static void OnDocumentSaving(object sender, DocumentSavingEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
        }

        internal static void OnDocumentSavingAs(object sender, DocumentSavingAsEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
        }

        /// <summary>
        /// Save and Save As reach the same module method; the last argument is false here and true
        /// in OnDocumentSavedAs. Saves that did not succeed are not forwarded.
        /// </summary>
        internal static void OnDocumentSaved(object sender, DocumentSavedEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null)
                return;
            try
            {
                if (e.Status != RevitAPIEventStatus.Succeeded)
                    return;
                TelretiaModules.Invoke(nameof(TelretiaModule.OnDocumentSaved), module => module.OnDocumentSaved(e.Document, false));
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
            }
        }

        internal static void OnDocumentSavedAs(object sender, DocumentSavedAsEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null)
                return;
            try
            {
                if (e.Status != RevitAPIEventStatus.Succeeded)
                    return;
                TelretiaModules.Invoke(nameof(TelretiaModule.OnDocumentSaved), module => module.OnDocumentSaved(e.Document, true));
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
            }
        }

        /// <summary>
        /// Synchronize and reload-latest share CentralUpdateStarting and CentralUpdateFinished. The
        /// synchronized flag tells modules which of the two finished, and succeeded is true only
        /// for status Succeeded.
        /// </summary>
        internal static void OnDocumentSynchronizingWithCentral(object sender, DocumentSynchronizingWithCentralEventArgs e)
        {
            CentralUpdateStarting(e.Document);
        }

        internal static void OnDocumentSynchronizedWithCentral(object sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            CentralUpdateFinished(e.Document, true, e.Status == RevitAPIEventStatus.Succeeded);
        }

        internal static void OnDocumentReloadingLatest(object sender, DocumentReloadingLatestEventArgs e)
        {
            CentralUpdateStarting(e.Document);
        }

        internal static void OnDocumentReloadedLatest(object sender, DocumentReloadedLatestEventArgs e)
        {
            CentralUpdateFinished(e.Document, false, e.Status == RevitAPIEventStatus.Succeeded);
        }

        private static void CentralUpdateStarting(Document document)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null) return;
            TelretiaModules.Invoke(nameof(TelretiaModule.OnCentralUpdateStarting), module => module.OnCentralUpdateStarting(document));
        }

        private static void CentralUpdateFinished(Document document, bool synchronized, bool succeeded)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null) return;
            TelretiaModules.Invoke(nameof(TelretiaModule.OnCentralUpdateFinished), module => module.OnCentralUpdateFinished(document, synchronized, succeeded));
        }

        /// <summary>
        /// Runs after every committed change, so the ribbon refresh is limited to changes in the
        /// current document.
        /// </summary>
        internal static void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null) return;
            try
            {
                // When e is null, the null-conditional call yields null and the ribbon refresh is
                // skipped.
                var doc = e?.GetDocument();
                if (doc is not null && doc.Equals(Globals.CurrentDocument))
                {
                    RibbonMenu.UpdateRibbonState();
                }

                // The tracker receives every change, including changes to documents that are not
                // current.
                DocumentChangeTracker.HandleDocumentChanged(e);
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
            }

            // Outside the try, so modules still receive the change when the ribbon or tracker step
            // threw.
            if (e is not null)
                TelretiaModules.Invoke(nameof(TelretiaModule.OnDocumentChanged), module => module.OnDocumentChanged(e));
        }

        internal static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null) return;
            TelretiaModules.Invoke(nameof(TelretiaModule.OnSelectionChanged), module => module.OnSelectionChanged(e));
        }

        /// <summary>
        /// The steps run in a fixed order: tool windows close first, then modules are told about
        /// the document, and its tracked changes are cleared only after the modules have run. The
        /// two tracked steps each sit in their own try, so a failure in one does not skip the next.
        /// </summary>
        internal static void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null) return;

            try
            {
                // Close tool windows of the document that is closing with the document.
                ModelessWindowManager.HandleDocumentClosing(e);
            }
            catch (Exception ex) { Logger.Write(ex); }

            TelretiaModules.Invoke(nameof(TelretiaModule.OnDocumentClosing), module => module.OnDocumentClosing(e.Document));

            try
            {
                // Reset document change tracking so no stale entries persist
                DocumentChangeTracker.Clear(e.Document);
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
            }
        }

        internal static void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null)
                return;

            // Activations that did not succeed, or that have no view, leave the globals untouched
            // and are not forwarded.
            if (e.Status != RevitAPIEventStatus.Succeeded || e.CurrentActiveView is null)
                return;

            try
            {
                // The globals are assigned before the window manager and ribbon calls, so both run
                // after the new view's document is recorded; a new UIDocument is built on every
                // activation.
                Globals.CurrentView = e.CurrentActiveView;
                Globals.CurrentDocument = e.CurrentActiveView.Document;
                Globals.IsFamilyDocument = e.CurrentActiveView.Document.IsFamilyDocument;
                Globals.CurrentUIDocument = new UIDocument(e.CurrentActiveView.Document);

                ModelessWindowManager.HandleViewActivated(e);

                RibbonMenu.UpdateRibbonState();
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
            }

            // Forwarded outside the try, so modules are notified even if updating the globals or
            // the ribbon threw.
            TelretiaModules.Invoke(nameof(TelretiaModule.OnViewActivated), module => module.OnViewActivated(e));
        }

        internal static void OnViewActivating(object sender, ViewActivatingEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
        }

        /// <summary>
        /// Modules receive the event arguments directly, and through them they can decide the
        /// dialog's result.
        /// </summary>
        internal static void OnDialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null) return;
            TelretiaModules.Invoke(nameof(TelretiaModule.OnDialogBoxShowing), module => module.OnDialogBoxShowing(e));
        }
        /// <summary>
        /// Modules receive the failure-processing arguments directly; this handler adds no logic
        /// beyond the EnterOperation guard.
        /// </summary>
        internal static void FailuresProcessing(object sender, FailuresProcessingEventArgs e)
        {
            using var _ = TelretiaRuntime.EnterOperation();
            if (_ is null) return;
            TelretiaModules.Invoke(nameof(TelretiaModule.OnFailuresProcessing), module => module.OnFailuresProcessing(e));
        }
    }
}
