/*
 * Runs a progress window on its own STA thread with its own dispatcher, so it repaints while the
 * calling thread is busy with the work. Start blocks until that thread has created the dispatcher
 * and window, then returns the dialog. The worker's Report calls post updates to the window, and
 * Dispose closes it and shuts its dispatcher down. The dialog and the window share one
 * CancellationTokenSource, which the Cancel button or the close box sets; the worker's next Report
 * then throws OperationCanceledException.
 */
using telretia.UI;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace telretia.Core
{
    // Background UI thread. It appears only if the work is still running after the delay:
    // short work never flashes a window and never needs a repaint from the UI thread that
    // is busy with the task.
    internal sealed class ProgressDialog : IDisposable
    {
        private const int ShowDelayMilliseconds = 400;
        /// <summary>
        /// Calls that repeat the last status within 100 ms are dropped even if their counts
        /// changed, so a tight loop reporting one status for items 1 to 10000 posts roughly one
        /// update per 100 ms, while a new status text is always sent.
        /// </summary>
        private const int UpdateIntervalMilliseconds = 100;

        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly Stopwatch _sinceUpdate = new Stopwatch();
        /// <summary>
        /// Assigned on the progress thread and read by the worker; it stays null when setup fails,
        /// so reports then only check for cancellation.
        /// </summary>
        private Dispatcher _dispatcher;
        private ProgressWindow _window;
        private string _status;

        private ProgressDialog()
        {
        }

        internal static ProgressDialog Start(string title)
        {
            ProgressDialog dialog = new ProgressDialog();
            using (ManualResetEventSlim started = new ManualResetEventSlim())
            {
                Thread thread = new Thread(() =>
                {
                    try
                    {
                        dialog._dispatcher = Dispatcher.CurrentDispatcher;
                        dialog._window = new ProgressWindow(title, dialog._cancellation);
                        DispatcherTimer timer = new DispatcherTimer
                        {
                            Interval = TimeSpan.FromMilliseconds(ShowDelayMilliseconds)
                        };
                        // The timer runs once: if the work ends within 400 ms, Dispose marks the
                        // window finished first and ShowCentered then returns without showing it.
                        timer.Tick += (_, _) =>
                        {
                            timer.Stop();
                            dialog._window.ShowCentered();
                        };
                        timer.Start();
                        // Signalling after setup guarantees that Start never returns before
                        // _dispatcher and _window are assigned; the finally also signals on
                        // failure, so Start cannot wait forever.
                        started.Set();
                        Dispatcher.Run();
                    }
                    catch (Exception e)
                    {
                        dialog._dispatcher = null;
                        Logger.Write($"Progress window '{title}' failed.", LogLevel.Error);
                        Logger.Write(e, LogLevel.Error);
                    }
                    finally
                    {
                        started.Set();
                    }
                })
                {
                    IsBackground = true,
                    Name = "Telretia progress"
                };

                // WPF windows need an STA thread, and a background thread does not keep the
                // process alive.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                started.Wait();
                return dialog;
            }
        }

        internal void Report(string status, int done, int total)
        {
            Update(status, done, total, true);
        }

        internal void Report(string status)
        {
            Update(status, 0, 0, true);
        }

        internal void ReportFinal(string status)
        {
            Update(status, 0, 0, false);
        }

        private void Update(string status, int done, int total, bool cancellable)
        {
            // Cancellation surfaces on the worker's thread at its next report, before any
            // throttling.
            _cancellation.Token.ThrowIfCancellationRequested();
            if (status == _status &&
                _sinceUpdate.IsRunning &&
                _sinceUpdate.ElapsedMilliseconds < UpdateIntervalMilliseconds)
            {
                return;
            }

            _status = status;
            _sinceUpdate.Restart();
            // BeginInvoke queues the update without waiting, so the worker never blocks on the
            // progress thread.
            _dispatcher?.BeginInvoke(new Action(() => _window.Update(status, done, total, cancellable)));
        }

        /// <summary>
        /// Closes the window synchronously at Send priority, waiting at most two seconds, then
        /// queues a shutdown that ends Dispatcher.Run and the thread. Clearing _dispatcher first
        /// makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            Dispatcher dispatcher = _dispatcher;
            _dispatcher = null;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
                return;

            dispatcher.Invoke(() => _window?.CloseFinished(), DispatcherPriority.Send,
                CancellationToken.None, TimeSpan.FromSeconds(2));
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
            if (_finished)
                return;

            Show();
            StaticWindowHelpers.CenterOnRevitWindow(this);
        }

        internal void Update(string status, int done, int total, bool cancellable)
        {
            // Updates queued before a cancel are ignored so they do not overwrite the cancelling
            // text.
            if (_cancellation.IsCancellationRequested)
                return;

            StatusTextBlock.Text = status;
            // A total of zero or less means the length is unknown: the bar runs indeterminate and
            // the count is blank; done 25 of total 200 sets Value 0.125 on the 0 to 1 bar.
            ProgressBar.IsIndeterminate = total <= 0;
            ProgressBar.Value = total <= 0 ? 0 : (double)done / total;
            CountTextBlock.Text = total <= 0
                ? string.Empty
                : StringTranslationExtensions.Translate("Progress_Count",
                    done.ToString("N0", CultureInfo.CurrentCulture),
                    total.ToString("N0", CultureInfo.CurrentCulture));
            CancelButton.IsEnabled = cancellable;
        }

        internal void CloseFinished()
        {
            _finished = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            RequestCancel();
        }

        /// <summary>
        /// Only CloseFinished really closes the window; the close box becomes a cancel request and
        /// does nothing while cancelling is disabled, as after ReportFinal.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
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
            StatusTextBlock.Text = StringTranslationExtensions.Translate("Progress_Cancelling");
            CountTextBlock.Text = string.Empty;
            ProgressBar.IsIndeterminate = true;
        }
    }
}
