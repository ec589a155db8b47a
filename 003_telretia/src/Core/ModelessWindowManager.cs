/*
 * Keeps at most one registered floating window open at a time and closes registered windows when
 * the active view or document changes, when a document closes, or when the runtime stops. Show
 * checks the open rule twice: once for the requested type before the factory runs, and once for
 * the real type of the window it returns. It then registers and shows that window. All methods
 * share one static registration list. A window's Closed handler removes its own entry, and entries
 * whose native window is gone are pruned before each open check and before a runtime stop. Each
 * activate or close is run on the window's own dispatcher thread.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using telretia.Core.Helper.Revit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace telretia.Core;

internal static class ModelessWindowManager
{
    /// <summary>
    /// One entry per registered window; Unregister drops every entry for a window before
    /// RegisterCore adds one, so a window never has two. The list has no lock, and only calls on
    /// the windows themselves are moved to their dispatchers.
    /// </summary>
    private static readonly List<ModelessWindowRegistration> _registrations = [];

    /// <summary>
    /// Returns false without showing anything when the factory is null, when the factory returns
    /// null, or when another window is already registered. In that last case the existing window is
    /// brought forward instead.
    /// </summary>
    internal static bool Show<TWindow>(
        Func<TWindow> createWindow,
        ModelessWindowCloseTrigger triggers,
        Document? originDocument = null) where TWindow : Window
    {
        if (createWindow == null)
        {
            Logger.Write(
                "Modeless window creation was blocked because the window factory is null.",
                LogLevel.Warning);
            return false;
        }

        var requestedWindowType = typeof(TWindow);
        // Checked with the declared type and no candidate before the factory runs, so a blocked
        // request never constructs a window; with a null candidate every registration counts as
        // another window.
        if (!CanOpenWindow(requestedWindowType, null))
            return false;

        TWindow window = createWindow();
        if (window == null)
        {
            Logger.Write(
                $"Modeless window factory for '{requestedWindowType.Name}' returned null.",
                LogLevel.Warning);
            return false;
        }

        Type actualWindowType = window.GetType();
        // The new window is passed as the candidate so it is not counted against itself; its
        // runtime type may be a subtype of TWindow.
        if (!CanOpenWindow(actualWindowType, window))
            return false;

        // Registering before Show attaches the Closed handler before the window can close; if Show
        // throws, the entry is removed again and the exception rethrown.
        RegisterCore(window, triggers, originDocument);
        try
        {
            window.Show();
            Logger.Write(
                $"Modeless window '{window.GetType().Name}' shown.",
                LogLevel.Info);
            return true;
        }
        catch
        {
            Unregister(window);
            throw;
        }
    }

    /// <summary>
    /// Failed or empty activations are ignored. Example: switching from a plan to a section in the
    /// same model closes ViewChanged windows, while DocumentChanged windows whose origin is that
    /// model stay open.
    /// </summary>
    internal static void HandleViewActivated(ViewActivatedEventArgs e)
    {
        if (e == null || e.Status != RevitAPIEventStatus.Succeeded)
            return;

        View previousView = e.PreviousActiveView;
        View currentView = e.CurrentActiveView;
        if (currentView == null)
            return;

        // On a first activation with no previous view, no ViewChanged window is closed.
        if (previousView != null && IsDifferentView(previousView, currentView))
            CloseWindows(ModelessWindowCloseTrigger.ViewChanged, "View activated");

        CloseWindowsForDocument(currentView.Document, "Active document changed");
    }

    internal static void HandleDocumentClosing(DocumentClosingEventArgs e)
    {
        if (e?.Document == null)
            return;

        Document closingDocument = e.Document;
        // The matches are copied with ToList because each Close raises Closed, which unregisters
        // and changes _registrations; closing while enumerating the live list would throw.
        List<ModelessWindowRegistration> registrationsToClose = _registrations
            .Where(x => (x.Triggers & ModelessWindowCloseTrigger.DocumentClosing) != 0)
            .Where(x => !DocumentOrigin.IsOpen(x.OriginDocument)
                || DocumentOrigin.IsSame(x.OriginDocument, closingDocument))
            .ToList();

        foreach (ModelessWindowRegistration registration in registrationsToClose)
            CloseWindow(registration.Window, $"Document closing: {closingDocument.Title}");
    }

    internal static void CloseAll(ModelessWindowCloseTrigger trigger, string reason)
    {
        CloseWindows(trigger, reason);
    }

    /// <summary>
    /// Closes every registered window whatever its triggers, working from a snapshot. A window that
    /// cancels its own Closing never raises Closed, keeps its entry, and makes this method throw,
    /// so the stop aborts with the remaining windows still open.
    /// </summary>
    internal static void CloseForRuntimeStop()
    {
        // Pruning first keeps Close from being called on windows whose native window is already
        // gone.
        RemoveDeadRegistrations();
        foreach (ModelessWindowRegistration registration in _registrations.ToArray())
        {
            Window window = registration.Window;
            window.Close();
            if (_registrations.Any(item => ReferenceEquals(item.Window, window)))
            {
                throw new InvalidOperationException(
                    "A Telretia window prevented runtime shutdown: " + window.GetType().Name);
            }
        }
    }

    /// <summary>
    /// When no origin is given, it falls back to the current document, then the current UI
    /// document's document. It may still be null, and CloseWindowsForDocument skips null origins.
    /// </summary>
    private static void RegisterCore(Window window, ModelessWindowCloseTrigger triggers, Document? originDocument)
    {
        Unregister(window);
        originDocument ??= Globals.CurrentDocument ?? Globals.CurrentUIDocument?.Document;
        _registrations.Add(new(window, triggers, originDocument));
        window.Closed += OnWindowClosed;
        Logger.Write(
            $"Registered modeless window '{window.GetType().Name}' with triggers '{triggers}' and document '{(DocumentOrigin.IsOpen(originDocument) ? originDocument!.Title : "<none>")}'.",
            LogLevel.Debug);
    }

    /// <summary>
    /// Matches by reference and detaches the Closed handler for each removed entry; a null or
    /// unregistered window is a no-op.
    /// </summary>
    private static void Unregister(Window? window)
    {
        if (window == null)
            return;

        var registrations = _registrations.Where(x => ReferenceEquals(x.Window, window)).ToList();
        foreach (ModelessWindowRegistration registration in registrations)
        {
            registration.Window.Closed -= OnWindowClosed;
            _registrations.Remove(registration);
        }
    }

    /// <summary>
    /// Any registered window other than the candidate blocks the open; the same-type check only
    /// gives a more specific log message first. Example: with window A open, a request for type B
    /// activates A and returns false. True comes back only when, after pruning, no other entry
    /// remains.
    /// </summary>
    private static bool CanOpenWindow(Type windowType, Window? candidateWindow)
    {
        RemoveDeadRegistrations();

        ModelessWindowRegistration? duplicate = _registrations.FirstOrDefault(
            x => !ReferenceEquals(x.Window, candidateWindow) && x.Window.GetType() == windowType);
        if (duplicate != null)
        {
            ActivateWindow(duplicate.Window);
            Logger.Write(
                $"Blocked duplicate modeless window '{windowType.Name}'. Existing window '{duplicate.Window.GetType().Name}' is already open.",
                LogLevel.Info);
            return false;
        }

        ModelessWindowRegistration? existing = _registrations.FirstOrDefault(
            x => !ReferenceEquals(x.Window, candidateWindow));
        if (existing != null)
        {
            ActivateWindow(existing.Window);
            Logger.Write(
                $"Blocked modeless window '{windowType.Name}'. Window '{existing.Window.GetType().Name}' is already open.",
                LogLevel.Info);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Detaching the handler on removal means a later Closed from that window cannot reach
    /// OnWindowClosed.
    /// </summary>
    private static void RemoveDeadRegistrations()
    {
        List<ModelessWindowRegistration> deadRegistrations = _registrations
            .Where(x => !IsWindowAlive(x.Window))
            .ToList();

        foreach (ModelessWindowRegistration registration in deadRegistrations)
        {
            registration.Window.Closed -= OnWindowClosed;
            _registrations.Remove(registration);
            Logger.Write(
                $"Removed stale modeless window registration '{registration.Window.GetType().Name}'; its native window is no longer available.",
                LogLevel.Warning);
        }
    }

    /// <summary>
    /// A window counts as alive only while its dispatcher is not shutting down and it has a native
    /// handle. Any exception while reading these is logged at debug level and treated as dead.
    /// </summary>
    private static bool IsWindowAlive(Window? window)
    {
        try
        {
            return window != null
                && !window.Dispatcher.HasShutdownStarted
                && !window.Dispatcher.HasShutdownFinished
                && new WindowInteropHelper(window).Handle != IntPtr.Zero;
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Debug);
            return false;
        }
    }

    /// <summary>
    /// When called off the window's thread, it re-enters itself synchronously through
    /// Dispatcher.Invoke. Hidden windows are left alone, and minimized ones are restored before
    /// Activate. Failures are logged, and the window stays registered.
    /// </summary>
    private static void ActivateWindow(Window? window)
    {
        if (window == null)
            return;

        try
        {
            if (window.Dispatcher.HasShutdownStarted || window.Dispatcher.HasShutdownFinished)
                return;

            if (!window.Dispatcher.CheckAccess())
            {
                window.Dispatcher.Invoke(() => ActivateWindow(window));
                return;
            }

            if (!window.IsVisible)
                return;

            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;

            window.Activate();
        }
        catch (Exception ex)
        {
            Logger.Write(
                $"Modeless window activation failed. Window: '{window.GetType().Name}'. The existing window remains registered.",
                LogLevel.Warning);
            Logger.Write(ex, LogLevel.Warning);
        }
    }

    /// <summary>
    /// Only windows with the DocumentChanged flag and a non-null origin are considered; those whose
    /// origin is not the newly active document are closed.
    /// </summary>
    private static void CloseWindowsForDocument(Document currentDocument, string reason)
    {
        List<ModelessWindowRegistration> registrationsToClose = _registrations
            .Where(x => (x.Triggers & ModelessWindowCloseTrigger.DocumentChanged) != 0)
            .Where(x => x.OriginDocument != null && !DocumentOrigin.IsSame(x.OriginDocument, currentDocument))
            .ToList();

        foreach (ModelessWindowRegistration registration in registrationsToClose)
            CloseWindow(registration.Window, reason);
    }

    /// <summary>
    /// Triggers are matched bitwise, so a registration carrying several flags closes when any one
    /// of them matches.
    /// </summary>
    private static void CloseWindows(ModelessWindowCloseTrigger trigger, string reason)
    {
        if (trigger == ModelessWindowCloseTrigger.None)
            return;

        List<ModelessWindowRegistration> registrationsToClose = _registrations
            .Where(x => (x.Triggers & trigger) != 0)
            .ToList();

        foreach (ModelessWindowRegistration registration in registrationsToClose)
            CloseWindow(registration.Window, reason);
    }

    /// <summary>
    /// Close runs synchronously on the window's dispatcher thread and is skipped once that
    /// dispatcher is shutting down. Errors are logged and not rethrown, so one failing window does
    /// not stop the callers' loops. The entry is removed only by OnWindowClosed.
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

            Logger.Write(
                $"Closing modeless window '{window.GetType().Name}'. Reason: {reason}.",
                LogLevel.Info);
            window.Close();
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
        }
    }

    /// <summary>
    /// Views in different documents always differ; within one document the element ids are compared
    /// as long values, so two lookups of the same view compare equal.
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
    /// Removes the entry whenever a registered window finishes closing, whoever closed it.
    /// </summary>
    private static void OnWindowClosed(object? sender, EventArgs e)
    {
        if (sender is Window window)
            Unregister(window);
    }

    private sealed class ModelessWindowRegistration
    {
        internal ModelessWindowRegistration(
            Window window,
            ModelessWindowCloseTrigger triggers,
            Document? originDocument)
        {
            Window = window;
            Triggers = triggers;
            OriginDocument = originDocument;
        }

        internal Window Window { get; }

        internal ModelessWindowCloseTrigger Triggers { get; }

        internal Document? OriginDocument { get; }
    }
}
