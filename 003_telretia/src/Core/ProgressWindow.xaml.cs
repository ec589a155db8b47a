/*
 * Runs a progress window on its own STA thread with its own dispatcher, so it keeps painting and
 * answering Cancel while the calling thread is busy. ProgressDialog is the caller's handle to it.
 * Start builds the window on the new thread and waits only until it exists. Reports post throttled
 * updates to that dispatcher and throw once Cancel is pressed, and Dispose closes the window and
 * ends the thread. Both classes share one CancellationTokenSource: the window sets it and the
 * dialog checks it on every report.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using telretia.UI;

namespace telretia.Core;

/// <summary>
/// Non-modal progress window with a counter and a Cancel button.
/// </summary>
internal sealed class ProgressDialog : IDisposable
{
    /// <summary>
    /// Work that ends within 400 ms never shows the window; repeated identical statuses are sent at
    /// most every 100 ms.
    /// </summary>
    private const int ShowDelayMilliseconds = 400;
    private const int UpdateIntervalMilliseconds = 100;

    private readonly CancellationTokenSource _cancellation = new();
    private readonly Stopwatch _sinceUpdate = new();
    private Dispatcher? _dispatcher;
    private ProgressWindow? _window;
    private string? _status;

    private ProgressDialog() { }

    /// <summary>
    /// Starts the progress dialog and returns once its window is constructed.
    /// </summary>
    internal static ProgressDialog Start(string title)
    {
        var dialog = new ProgressDialog();
        // The event is set both before the dispatcher loop starts and in finally, so Start returns
        // even when construction throws; Report calls then post nothing because _dispatcher is
        // null.
        using var started = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                dialog._dispatcher = Dispatcher.CurrentDispatcher;
                dialog._window = new ProgressWindow(title, dialog._cancellation);
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ShowDelayMilliseconds) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    dialog._window.ShowCentered();
                };
                timer.Start();
                started.Set();
                // Blocks this thread until Dispose shuts the dispatcher down; IsBackground lets
                // the process exit even if that never happens.
                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                dialog._dispatcher = null;
                Logger.Write($"Progress window '{title}' failed.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
            }
            finally
            {
                started.Set();
            }
        })
        { IsBackground = true, Name = "Telretia progress" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        started.Wait();
        return dialog;
    }

    internal void Report(string status, int done, int total)
        => Update(status, done, total, true);

    internal void Report(string status) => Update(status, 0, 0, true);

    internal void ReportFinal(string status) => Update(status, 0, 0, false);

    /// <summary>
    /// The cancellation check comes first, so the worker gets OperationCanceledException at its
    /// next report after Cancel. A repeat of the same status within 100 ms is dropped even if the
    /// counts changed; a new status always goes through. Example: "Copying" at 0 and 50 ms sends
    /// once, and again at 120 ms.
    /// </summary>
    private void Update(string status, int done, int total, bool cancellable)
    {
        _cancellation.Token.ThrowIfCancellationRequested();
        if (status == _status && _sinceUpdate.IsRunning && _sinceUpdate.ElapsedMilliseconds < UpdateIntervalMilliseconds)
            return;

        _status = status;
        _sinceUpdate.Restart();
        _dispatcher?.BeginInvoke(new Action(() => _window!.Update(status, done, total, cancellable)));
    }

    /// <summary>
    /// _dispatcher is cleared first so later reports post nothing. CloseFinished runs at Send
    /// priority with a two-second timeout and marks the window finished, so Closing lets it go. The
    /// dispatcher shutdown then ends Dispatcher.Run and the thread.
    /// </summary>
    public void Dispose()
    {
        Dispatcher? dispatcher = _dispatcher;
        _dispatcher = null;
        if (dispatcher == null || dispatcher.HasShutdownStarted)
            return;

        dispatcher.Invoke(
            () => _window?.CloseFinished(),
            DispatcherPriority.Send,
            CancellationToken.None,
            TimeSpan.FromSeconds(2));
        dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
    }
}

internal partial class ProgressWindow : Window
{
    private readonly CancellationTokenSource _cancellation;
    private bool _finished;

    internal ProgressWindow(string title, CancellationTokenSource cancellation)
    {
        _cancellation = cancellation;
        InitializeComponent();
        Title = title;
        Closing += Window_Closing;
    }

    internal void ShowCentered()
    {
        // Skips showing when the work finished before the delay timer fired.
        if (_finished)
            return;

        Show();
        this.CenterOnRevitWindow();
    }

    internal void Update(string status, int done, int total, bool cancellable)
    {
        // After a cancel, updates are ignored so the cancelling text stays visible.
        if (_cancellation.IsCancellationRequested)
            return;

        StatusTextBlock.Text = status;
        // The bar's maximum is 1, so it shows a fraction, e.g. 3 of 12 gives 0.25; a total of zero
        // or less gives an indeterminate bar and no count.
        ProgressBar.IsIndeterminate = total <= 0;
        ProgressBar.Value = total <= 0 ? 0 : (double)done / total;
        CountTextBlock.Text = total <= 0 ? string.Empty
            : "Progress_Count".Translate(done.ToString("N0", CultureInfo.CurrentCulture), total.ToString("N0", CultureInfo.CurrentCulture));
        CancelButton.IsEnabled = cancellable;
    }

    internal void CloseFinished()
    {
        _finished = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => RequestCancel();

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Closes requested by the user are refused and turned into a cancel request while Cancel
        // is enabled; after ReportFinal they are simply refused.
        if (_finished)
            return;

        e.Cancel = true;
        if (CancelButton.IsEnabled)
            RequestCancel();
    }

    private void RequestCancel()
    {
        if (_cancellation.IsCancellationRequested)
            return;

        _cancellation.Cancel();
        CancelButton.IsEnabled = false;
        StatusTextBlock.Text = "Progress_Cancelling".Translate();
        CountTextBlock.Text = string.Empty;
        ProgressBar.IsIndeterminate = true;
    }
}
