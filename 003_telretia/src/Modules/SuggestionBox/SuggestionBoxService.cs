/*
 * Decides when the suggestion box appears and runs each window on its own STA thread with its own
 * dispatcher. Every document opening pushes one stack entry and every opened event pops one, so
 * nested openings pair up, and only the outermost opening of a project, with the setting on and
 * the feature licensed, starts or reuses a Session. The Session posts opening and stop signals to
 * the window's thread, and its Completion task tells Shutdown when that thread has ended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using telretia.Core;
using telretia.Core.Settings;
using Settings = telretia.Core.Settings.Settings;
using telretia.Security;

namespace telretia.Modules.SuggestionBox;

internal static class SuggestionBoxService
{
    internal const string TargetDirectory = @"Z:\09_Software\092_Softwareentwicklung\09292_Kummerkasten";
    /// <summary>
    /// One entry per opening still waiting for its opened event; a null entry means that opening
    /// has no session to notify.
    /// </summary>
    private static readonly Stack<Session> PendingOpenings = new();
    /// <summary>
    /// The most recent session, kept until Shutdown so that a later opening can reuse a window that
    /// is still on screen.
    /// </summary>
    private static Session? _active;

    internal static void OnDocumentOpening(DocumentType documentType, string targetDirectory = TargetDirectory)
    {
        bool isTopmostOpening = PendingOpenings.Count == 0;
        // The placeholder is pushed before any early return, so the matching OnDocumentOpened
        // still pops exactly this opening's entry.
        PendingOpenings.Push(null!);
        if (!isTopmostOpening ||
            documentType != DocumentType.Project || !Settings.ModuleSuggestionBoxActive.Value ||
            !LicenseService.IsFeatureAvailable("rx"))
            return;

        // A window that is still running, for example one kept open because the user is typing, is
        // put back into its opening state instead of a second window being started.
        if (_active is { Completion.Task.IsCompleted: false })
        {
            PendingOpenings.Pop();
            PendingOpenings.Push(_active);
            _active.BeginOpening();
            return;
        }

        var session = new Session(targetDirectory);
        _active = session;

        PendingOpenings.Pop();
        PendingOpenings.Push(session);
        Thread thread = new(session.Run)
        {
            IsBackground = true,
            Name = "Telretia suggestion box"
        };
        // WPF windows need a single-threaded apartment thread.
        thread.SetApartmentState(ApartmentState.STA);
        TelretiaRuntime.Track(session.Completion.Task);

        Logger.Write("Suggestion box requested while opening a project.");
        try
        {
            thread.Start();
        }
        catch
        {
            // If the thread cannot start, completing the task keeps tracked waits and Shutdown
            // from waiting on a session that will never run.
            session.Completion.TrySetResult(true);
            throw;
        }
    }

    internal static void OnDocumentOpened()
    {
        if (PendingOpenings.Count > 0)
            PendingOpenings.Pop()?.FinishOpening();
    }

    internal static void Shutdown()
    {
        PendingOpenings.Clear();

        Session? session = _active;
        if (session is null)
            return;

        session.Stop();
        // Waits up to two seconds for the window thread to end; on timeout _active stays set and
        // the exception reports the failure.
        if (!session.Completion.Task.Wait(TimeSpan.FromSeconds(2)))
            throw new InvalidOperationException("The suggestion box is still saving or closing.");

        _active = null;
    }

    private sealed class Session(string targetDirectory)
    {
        internal readonly TaskCompletionSource<bool> Completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        private readonly object _sync = new();
        private readonly Stopwatch _startupDuration = Stopwatch.StartNew();
        private Dispatcher? _dispatcher;
        private SuggestionBoxWindow? _window;
        private bool _finished;
        private bool _stopping;

        internal void Run()
        {
            try
            {
                // The directory check, which can be slow, runs before the lock is taken, so Stop
                // and the opening signals are not held up by it.
                bool directoryAvailable = Directory.Exists(targetDirectory);
                lock (_sync)
                {
                    if (_stopping)
                        return;

                    if (!directoryAvailable)
                    {
                        Logger.Write(
                            $"Suggestion box skipped because its target directory is unavailable: '{targetDirectory}'.",
                            LogLevel.Warning);
                        return;
                    }

                    // From here on, Stop no longer completes the task itself but posts a stop to
                    // this thread.
                    _dispatcher = Dispatcher.CurrentDispatcher;
                }

                SuggestionBoxWindow window = new(targetDirectory);
                lock (_sync)
                {
                    _window = window;
                    // A Stop that arrived while the window was being built returns here, and the
                    // finally block then shuts down the dispatcher.
                    if (_stopping)
                        return;
                }

                // Closing the window ends Dispatcher.Run below, which lets the finally block
                // complete the task.
                window.Closed += (_, _) => _dispatcher!.BeginInvokeShutdown(DispatcherPriority.Background);
                EventHandler? firstRendered = null;
                firstRendered = (_, _) =>
                {
                    window.ContentRendered -= firstRendered;
                    Logger.Write($"Suggestion box first rendered after {_startupDuration.ElapsedMilliseconds} ms.");
                };
                window.ContentRendered += firstRendered;
                window.Show();
                lock (_sync)
                {
                    // An opened event that arrived before the dispatcher existed was dropped by
                    // Post, so it is replayed now.
                    if (_finished)
                        Post(window.FinishOpening);
                }

                Dispatcher.Run();
            }
            catch (Exception exception)
            {
                Logger.Write("Suggestion box window failed.", LogLevel.Error);
                Logger.Write(exception, LogLevel.Error);
            }
            finally
            {
                lock (_sync)
                {
                    if (_dispatcher is not null && !_dispatcher.HasShutdownFinished)
                        _dispatcher.InvokeShutdown();
                    _window = null;
                    _dispatcher = null;
                }

                Completion.TrySetResult(true);
            }
        }

        internal void FinishOpening()
        {
            lock (_sync)
            {
                _finished = true;
                Post(() => _window?.FinishOpening());
            }
        }

        internal void BeginOpening()
        {
            lock (_sync)
            {
                _finished = false;
                Post(() => _window?.BeginOpening());
            }
        }

        internal void Stop()
        {
            lock (_sync)
            {
                _stopping = true;
                // No dispatcher means Run has not yet reached the window or has already ended;
                // completing here lets Shutdown's wait return, and Run returns when it sees
                // _stopping.
                if (_dispatcher is null)
                {
                    Completion.TrySetResult(true);
                    return;
                }

                Post(() => _window?.Stop());
            }
        }

        private void Post(Action action)
        {
            // Actions are dropped while no dispatcher exists or once its shutdown has begun.
            if (_dispatcher is { HasShutdownStarted: false })
                _dispatcher.BeginInvoke(DispatcherPriority.Background, action);
        }
    }
}
