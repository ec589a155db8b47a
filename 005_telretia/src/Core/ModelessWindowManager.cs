/*
 * Keeps at most one modeless WPF window open across the add-in, and closes it when Revit reports a
 * view switch, a document switch, a closing document or a runtime stop. Show asks a factory for
 * the window and checks the registry both before and after creating it. It then records the
 * window, its close triggers and its origin document, and shows it. The Revit event handlers
 * filter the shared _registrations list by trigger flag and document, and close the matching
 * windows on each window's own dispatcher. Each window's Closed event removes its own entry, so
 * every loop over the list walks a copy made with ToList or ToArray.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI;
using telretia.Core.Helper.Revit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace telretia.Core
{
    internal static class ModelessWindowManager
    {
        /// <summary>
        /// Shared registry of shown windows; every new entry first passes CanOpenWindow, which
        /// blocks while any other live entry exists, so at most one live window is listed.
        /// </summary>
        private static readonly List<ModelessWindowRegistration> _registrations =
            new List<ModelessWindowRegistration>();

        /// <summary>
        /// Returns false without showing anything when the factory is null, returns null, or
        /// another window is registered, and returns true once the window is shown; an exception
        /// from Show is rethrown after the registration is undone.
        /// </summary>
        internal static bool Show<TWindow>(Func<TWindow> createWindow,
            ModelessWindowCloseTrigger triggers,
            Document originDocument = null)
            where TWindow : Window
        {
            if (createWindow == null)
            {
                Logger.Write(
                    "Modeless window creation was blocked because the window factory is null.",
                    LogLevel.Warning);
                return false;
            }

            Type requestedType = typeof(TWindow);
            // This first check runs before the factory, so a blocked request never constructs a
            // window; it compares against the requested static type.
            if (!CanOpenWindow(requestedType))
                return false;

            TWindow window = createWindow();
            if (window == null)
            {
                Logger.Write(
                    $"Modeless window factory for '{requestedType.Name}' returned null.",
                    LogLevel.Warning);
                return false;
            }
            // The second check uses the runtime type, which may be a subclass of TWindow, and
            // excludes the new window from the comparison; if it fails, the new instance is never
            // shown.
            if (!CanOpenWindow(window.GetType(), window))
                return false;

            // Registering before Show attaches the Closed handler before the window can close, and
            // the catch removes the entry again so a failed Show leaves nothing blocking later
            // calls.
            RegisterCore(window, triggers, originDocument);
            try
            {
                window.Show();
                Logger.Write($"Modeless window '{window.GetType().Name}' shown.");
                return true;
            }
            catch
            {
                Unregister(window);
                throw;
            }
        }

        internal static void HandleViewActivated(ViewActivatedEventArgs e)
        {
            // Only successful activations are acted on; a failed or cancelled switch leaves every
            // window open.
            if (e == null || e.Status != RevitAPIEventStatus.Succeeded)
                return;

            View previousView = e.PreviousActiveView;
            View currentView = e.CurrentActiveView;
            if (currentView == null)
                return;

            // The very first activation has no previous view and only reaches the document check
            // below; switching from a plan to a section of the same document closes ViewChanged
            // windows because the view ids differ.
            if (previousView != null && IsDifferentView(previousView, currentView))
                CloseWindows(ModelessWindowCloseTrigger.ViewChanged, "View activated");

            // Runs on every successful activation, so moving to a view of another open document
            // closes DocumentChanged windows whose origin differs from the now active document.
            CloseWindowsForDocument(currentView.Document, "Active document changed");
        }

        internal static void HandleDocumentClosing(DocumentClosingEventArgs e)
        {
            if (e?.Document == null)
                return;

            Document closingDocument = e.Document;
            // Matches DocumentClosing windows whose origin is the closing document or is no longer
            // reported open; ToList copies the matches because each close fires Closed, which
            // removes entries during the loop.
            foreach (ModelessWindowRegistration registration in _registrations
                .Where(x => (x.Triggers & ModelessWindowCloseTrigger.DocumentClosing) != 0)
                .Where(x => !DocumentOrigin.IsOpen(x.OriginDocument) ||
                    DocumentOrigin.IsSame(x.OriginDocument, closingDocument))
                .ToList())
            {
                CloseWindow(registration.Window, $"Document closing: {closingDocument.Title}");
            }
        }

        /// <summary>
        /// Passing None closes nothing, because CloseWindows returns early for it.
        /// </summary>
        internal static void CloseAll(ModelessWindowCloseTrigger trigger, string reason)
        {
            CloseWindows(trigger, reason);
        }

        /// <summary>
        /// Calls Close directly instead of going through CloseWindow, so no dispatcher marshalling
        /// or error logging happens here.
        /// </summary>
        internal static void CloseForRuntimeStop()
        {
            RemoveDeadRegistrations();
            foreach (ModelessWindowRegistration registration in _registrations.ToArray())
            {
                Window window = registration.Window;
                window.Close();
                // Closed fires inside Close and removes the entry, so an entry that remains means
                // a Closing handler cancelled the close, and shutdown is aborted with an
                // exception.
                if (_registrations.Any(item => item.Window == window))
                {
                    throw new InvalidOperationException(
                        $"A Telretia window prevented runtime shutdown: {window.GetType().Name}");
                }
            }
        }

        private static void RegisterCore(Window window,
            ModelessWindowCloseTrigger triggers,
            Document originDocument)
        {
            // Dropping any earlier entry first keeps a window from being listed twice and from
            // having OnWindowClosed subscribed twice.
            Unregister(window);
            // Without an explicit origin, the current document is used, falling back to the active
            // UI document; if both are null, CloseWindowsForDocument never matches this window.
            originDocument ??= Globals.CurrentDocument ?? Globals.CurrentUIDocument?.Document;
            _registrations.Add(new ModelessWindowRegistration(window, triggers, originDocument));
            window.Closed += OnWindowClosed;
            Logger.Write(
                $"Registered modeless window '{window.GetType().Name}' " +
                $"with triggers '{triggers}' and document '{(DocumentOrigin.IsOpen(originDocument) ? originDocument.Title : "<none>")}'.",
                LogLevel.Debug);
        }

        private static void Unregister(Window window)
        {
            if (window == null)
                return;

            foreach (ModelessWindowRegistration registration in _registrations
                .Where(x => x.Window == window)
                .ToList())
            {
                registration.Window.Closed -= OnWindowClosed;
                _registrations.Remove(registration);
            }
        }

        /// <summary>
        /// Enforces the single window rule: a registered window of the same type or of any other
        /// type blocks the request and is brought to the front instead. The first branch only
        /// changes the log text, since the second would block the same case.
        /// </summary>
        private static bool CanOpenWindow(Type windowType, Window candidateWindow = null)
        {
            // Pruning first keeps a window whose native handle is gone from blocking new windows
            // forever.
            RemoveDeadRegistrations();

            ModelessWindowRegistration existing = _registrations.FirstOrDefault(x =>
                x.Window != candidateWindow && x.Window.GetType() == windowType);
            if (existing != null)
            {
                ActivateWindow(existing.Window);
                Logger.Write(
                    $"Blocked duplicate modeless window '{windowType.Name}'. " +
                    $"Existing window '{existing.Window.GetType().Name}' is already open.");
                return false;
            }

            ModelessWindowRegistration differentExisting = _registrations.FirstOrDefault(x =>
                x.Window != candidateWindow);
            if (differentExisting != null)
            {
                ActivateWindow(differentExisting.Window);
                Logger.Write(
                    $"Blocked modeless window '{windowType.Name}'. " +
                    $"Window '{differentExisting.Window.GetType().Name}' is already open.");
                return false;
            }

            return true;
        }

        private static void RemoveDeadRegistrations()
        {
            foreach (ModelessWindowRegistration registration in _registrations
                .Where(x => !IsWindowAlive(x.Window))
                .ToList())
            {
                registration.Window.Closed -= OnWindowClosed;
                _registrations.Remove(registration);
                Logger.Write(
                    $"Removed stale modeless window registration '{registration.Window.GetType().Name}'; " +
                    "its native window is no longer available.",
                    LogLevel.Warning);
            }
        }

        private static bool IsWindowAlive(Window window)
        {
            try
            {
                // A window counts as alive only while its dispatcher is running and it has a
                // native handle, so a created but never shown window, whose handle is zero, counts
                // as dead.
                return window != null &&
                    !window.Dispatcher.HasShutdownStarted &&
                    !window.Dispatcher.HasShutdownFinished &&
                    new WindowInteropHelper(window).Handle != IntPtr.Zero;
            }
            catch (Exception e)
            {
                Logger.Write(e, LogLevel.Debug);
                return false;
            }
        }

        private static void ActivateWindow(Window window)
        {
            if (window == null)
                return;

            try
            {
                if (window.Dispatcher.HasShutdownStarted || window.Dispatcher.HasShutdownFinished)
                    return;

                // When called from another thread, this re-runs itself synchronously on the
                // window's dispatcher and returns.
                if (!window.Dispatcher.CheckAccess())
                {
                    window.Dispatcher.Invoke(() => ActivateWindow(window));
                    return;
                }

                // A hidden window stays hidden; only a visible one is restored from minimised and
                // activated.
                if (!window.IsVisible)
                    return;

                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;

                window.Activate();
            }
            catch (Exception e)
            {
                Logger.Write(
                    $"Modeless window activation failed. Window: '{window.GetType().Name}'. " +
                    "The existing window remains registered.",
                    LogLevel.Warning);
                Logger.Write(e, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Entries without a recorded origin are skipped, so a window opened with no document
        /// survives document switches.
        /// </summary>
        private static void CloseWindowsForDocument(Document currentDocument, string reason)
        {
            foreach (ModelessWindowRegistration registration in _registrations
                .Where(x => (x.Triggers & ModelessWindowCloseTrigger.DocumentChanged) != 0)
                .Where(x => x.OriginDocument != null &&
                    !DocumentOrigin.IsSame(x.OriginDocument, currentDocument))
                .ToList())
            {
                CloseWindow(registration.Window, reason);
            }
        }

        private static void CloseWindows(ModelessWindowCloseTrigger trigger, string reason)
        {
            if (trigger == ModelessWindowCloseTrigger.None)
                return;

            foreach (ModelessWindowRegistration registration in _registrations
                .Where(x => (x.Triggers & trigger) != 0)
                .ToList())
            {
                CloseWindow(registration.Window, reason);
            }
        }

        /// <summary>
        /// Returns quietly when the dispatcher is shutting down, and otherwise closes on the
        /// window's own thread. Errors are logged, not thrown, so one failing window does not stop
        /// the loops that call this.
        /// </summary>
        private static void CloseWindow(Window window, string reason)
        {
            if (window == null)
                return;

            try
            {
                if (window.Dispatcher.HasShutdownStarted || window.Dispatcher.HasShutdownFinished)
                    return;

                if (!window.Dispatcher.CheckAccess())
                {
                    window.Dispatcher.Invoke(() => CloseWindow(window, reason));
                    return;
                }

                Logger.Write($"Closing modeless window '{window.GetType().Name}'. Reason: {reason}.");
                window.Close();
            }
            catch (Exception e)
            {
                Logger.Write(e, LogLevel.Error);
            }
        }

        /// <summary>
        /// Views from different documents always differ; within one document the element ids are
        /// compared through ToLongValue, so two View objects for the same view count as equal.
        /// </summary>
        private static bool IsDifferentView(View previousView, View currentView)
        {
            if (previousView == null || currentView == null)
                return false;

            if (!DocumentOrigin.IsSame(previousView.Document, currentView.Document))
                return true;

            return previousView.Id.ToLongValue() != currentView.Id.ToLongValue();
        }

        /// <summary>
        /// Removing the entry here is what frees the single window slot after a user closes the
        /// window.
        /// </summary>
        private static void OnWindowClosed(object sender, EventArgs e)
        {
            if (sender is Window window)
                Unregister(window);
        }

        /// <summary>
        /// Unchanging record of one shown window, the triggers that close it and the document it
        /// was opened for.
        /// </summary>
        private sealed class ModelessWindowRegistration
        {
            internal ModelessWindowRegistration(Window window,
                ModelessWindowCloseTrigger triggers,
                Document originDocument)
            {
                Window = window;
                Triggers = triggers;
                OriginDocument = originDocument;
            }

            internal Window Window { get; }
            internal ModelessWindowCloseTrigger Triggers { get; }
            internal Document OriginDocument { get; }
        }
    }
}
