/*
 * Shows the suggestion box while a project opens and closes it by itself three seconds after it
 * first renders, once the opening has finished, unless the user has clicked into or typed in the
 * text box. The service's Session calls BeginOpening, FinishOpening and Stop on the window's
 * thread, and each of these calls and every timer tick goes through TryCloseAutomatically. Send
 * writes the text on a worker thread to a uniquely named file in the target directory, and closing
 * is refused while that save runs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Security;
using telretia.UI;

namespace telretia.Modules.SuggestionBox;

public partial class SuggestionBoxWindow : Window
{
    private readonly string _userName;
    private readonly string _targetDirectory;
    private readonly SuggestionBoxWindowHost _host;
    /// <summary>
    /// Starts at first render; the three-second minimum display time is measured from that point.
    /// </summary>
    private readonly Stopwatch _visibleDuration = new();
    private readonly DispatcherTimer _minimumDisplayTimer = new(DispatcherPriority.Background);
    private bool _openingFinished;
    private bool _keepOpen;
    private bool _saving;
    private bool _stopping;

    public SuggestionBoxWindow()
        : this(SuggestionBoxService.TargetDirectory)
    {
    }

    /// <summary>
    /// Falls back to the Windows account name when the Revit user name is empty or blank.
    /// </summary>
    internal SuggestionBoxWindow(string targetDirectory)
        : this(
            string.IsNullOrWhiteSpace(Globals.RevitUserName) ? Environment.UserName : Globals.RevitUserName,
            targetDirectory)
    {
    }

    internal SuggestionBoxWindow(string userName, string targetDirectory)
    {
        _userName = userName;
        _targetDirectory = targetDirectory;
        InitializeComponent();
        _host = new SuggestionBoxWindowHost(this, Globals.MainWindowHandle);
        Loaded += (_, _) => StaticWindowHelpers.CenterOnRevitWindow(this);
        // Each tick rechecks whether the window may close; TryCloseAutomatically stops the timer
        // first, so the timer does not keep firing.
        _minimumDisplayTimer.Tick += (_, _) => TryCloseAutomatically();
        Closed += (_, _) => _minimumDisplayTimer.Stop();
        Closing += OnClosing;
    }

    [Conditional("DEBUG")]
    internal void Trace(string step)
    {
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        if (!_visibleDuration.IsRunning)
            _visibleDuration.Start();
        TryCloseAutomatically();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        Opacity = 1;
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        Opacity = 0.85;
    }

    internal void FinishOpening()
    {
        _openingFinished = true;
        _host.Refresh();
        TryCloseAutomatically();
    }

    /// <summary>
    /// Another opening has begun, so any pending automatic close is cancelled until FinishOpening
    /// is called again.
    /// </summary>
    internal void BeginOpening()
    {
        _openingFinished = false;
        _minimumDisplayTimer.Stop();
        _host.Refresh();
    }

    private void TryCloseAutomatically()
    {
        _minimumDisplayTimer.Stop();
        // Example: rendered at 0 s and opening finished at 1.2 s leaves 1.8 s remaining; when the
        // timer fires, elapsed is at least 3 s and the window closes.
        if (!_openingFinished || _keepOpen || _saving || !_visibleDuration.IsRunning)
            return;

        TimeSpan remainingDisplay = TimeSpan.FromSeconds(3) - _visibleDuration.Elapsed;
        if (remainingDisplay <= TimeSpan.Zero)
        {
            Close();
            return;
        }

        _minimumDisplayTimer.Interval = remainingDisplay;
        _minimumDisplayTimer.Start();
    }

    internal void Stop()
    {
        _stopping = true;
        // During a save the close is left to Send_Click, whose finally block closes the window
        // because _stopping is set.
        if (!_saving)
            Close();
    }

    private void SuggestionText_Changed(object sender, TextChangedEventArgs e)
    {
        // Clearing the text does not undo an earlier KeepOpen.
        if (SuggestionText.Text.Length > 0)
            KeepOpen();
    }

    private void SuggestionText_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        KeepOpen();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Only an unmodified Enter in the active window sends; Enter is then swallowed even when
        // sending is blocked, and key repeats are ignored so that one press sends only once.
        if (e.Handled ||
            !IsActive ||
            e.Key != Key.Enter ||
            e.KeyboardDevice.Modifiers != ModifierKeys.None)
        {
            return;
        }

        e.Handled = true;
        if (e.IsRepeat || !SendButton.IsEnabled || _stopping)
            return;

        KeepOpen();
        Send_Click(SendButton, new RoutedEventArgs());
    }

    private void KeepOpen()
    {
        _keepOpen = true;
        _minimumDisplayTimer.Stop();
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second send while the first file is still being written.
        if (_saving)
            return;
        if (!LicenseService.IsFeatureAvailable("rx"))
        {
            ShowStatus("SuggestionBox_LicenseUnavailable".Translate());
            return;
        }

        string body = SuggestionText.Text;
        if (string.IsNullOrWhiteSpace(body))
        {
            ShowStatus("SuggestionBox_Empty".Translate());
            SuggestionText.Focus();
            return;
        }

        DateTimeOffset submittedAt = DateTimeOffset.Now;
        string content = "SuggestionBox_Submission".Translate(_userName, submittedAt.ToString(
            "yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture), body);
        // A millisecond timestamp plus a new GUID keeps file names from colliding between users.
        string path = Path.Combine(_targetDirectory,
            $"Kummerkasten_{submittedAt:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.txt");
        bool saved = false;

        _saving = true;
        SendButton.IsEnabled = false;
        SuggestionText.IsReadOnly = true;
        ShowStatus("SuggestionBox_Saving".Translate());
        try
        {
            await TelretiaRuntime.Track(Task.Run(() =>
            {
                TextFileHelper.WriteFileAtomically(path, content, null, false);
            }));
            Logger.Write($"Suggestion saved. File: '{path}'.");
            saved = true;
        }
        catch (Exception exception)
        {
            Logger.Write($"Suggestion save failed. File: '{path}'. The input remains available.", LogLevel.Error);
            Logger.Write(exception, LogLevel.Error);
            ShowStatus("SuggestionBox_SaveFailed".Translate(path));
            // On failure the text stays and becomes editable again, so the user can retry.
            SendButton.IsEnabled = true;
            SuggestionText.IsReadOnly = false;
        }
        finally
        {
            // _saving is cleared before Close because OnClosing cancels any close while it is set.
            _saving = false;
            if (saved || _stopping)
                Close();
        }
    }

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        e.Cancel = _saving;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
