/*
 * Window that shows the current license state and lets the user refresh, activate by hand, release
 * or request a trial. Each action asks LicenseService for a LicenseSnapshot, and ApplySnapshotToUi
 * folds it into one LicenseManagerViewModel held in DataContext before copying its values into the
 * named controls. Two things decide what is visible: the snapshot (status, seats, whether release
 * and trial are allowed) and ManualKeyMode, toggled by Ctrl+Shift+K. Every change in visible
 * footer buttons ends in UpdateActionButtonsLayout, which rebuilds the footer's columns. Async
 * handlers run inside a TelretiaRuntime operation and do nothing when none can be entered.
 */
using telretia.Core.Notifications;
using telretia.Security;
using static telretia.Security.LicenseService;
using telretia.UI;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace telretia.Core.Security.Windows;

/// <summary>
/// Interaction logic for LicenseManagerWindow.xaml
/// </summary>
public partial class LicenseManagerWindow : Window
{
    /// <summary>
    /// Static, so every window instance shares these frozen brushes; states missing from the map
    /// fall back to gray in ApplyViewModelToFields.
    /// </summary>
    private static readonly Dictionary<LicenseState, Brush> _indicatorBrushes = CreateIndicatorBrushes();
    private bool _manualKeyMode;

    private bool ManualKeyMode
    {
        get => _manualKeyMode;
        // Assigning the current value is a no-op; any real change re-runs ApplyWindowModeToUi, so
        // callers never refresh the mode UI themselves.
        set
        {
            if (_manualKeyMode == value)
                return;

            _manualKeyMode = value;
            ApplyWindowModeToUi();
        }
    }

    internal LicenseManagerWindow(Task<LicenseSnapshot> snapshotTask)
    {
        // Named controls exist only after InitializeComponent, so it must come first.
        InitializeComponent();
        StaticWindowHelpers.SetRevitAsOwner(this);
        StaticWindowHelpers.SetMaxHeightToRevitWindow(this, 0.75);
        // Passing true also delivers key presses that a child control has already handled, so the
        // shortcut works while a text box has focus.
        AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);
        UserIdTextBox.Text = Globals.RevitLoginUserId ?? string.Empty;
        // The key box starts with the login user id; the first snapshot then replaces it with the
        // view model's key or an empty string.
        LicenseKeyTextBox.Text = Globals.RevitLoginUserId ?? string.Empty;
        VersionNumber.Text = Globals.AddinVersionNumber ?? "";
        // No view model exists yet, so this also hides Release and Trial until the first snapshot
        // arrives.
        ApplyWindowModeToUi();
        // Not awaited; LoadAsync catches its own exceptions, so nothing escapes the constructor.
        _ = LoadAsync(snapshotTask);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            // While Alt is held WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var controlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            var shiftDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            // Only Ctrl+Shift+K, with either Ctrl and either Shift, toggles manual mode; every
            // other key passes through unhandled.
            if (!controlDown || !shiftDown || key != Key.K)
                return;

            ManualKeyMode = !ManualKeyMode;
            Logger.Write($"Manual license key mode toggled to {(ManualKeyMode ? "ON" : "OFF")}.", LogLevel.Info);
            e.Handled = true;
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
        }
    }

    private async Task LoadAsync(Task<LicenseSnapshot> snapshotTask)
    {
        // A null operation ends the method at once; otherwise the using disposes it after the
        // awaited work completes.
        using var runtimeOperation = TelretiaRuntime.EnterOperation();
        if (runtimeOperation is null)
            return;

        try
        {
            Logger.Write("Loading initial license snapshot.");
            var snapshot = await snapshotTask;
            ApplySnapshotToUi(snapshot);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
        }
    }

    private void ApplyWindowModeToUi()
    {
        var manualMode = ManualKeyMode;
        LicenseKeyLabel.Visibility = manualMode ? Visibility.Visible : Visibility.Collapsed;
        LicenseKeyGrid.Visibility = manualMode ? Visibility.Visible : Visibility.Collapsed;
        // Outside manual mode the key box is both read-only and disabled, and Paste is disabled
        // too, so the key can change only through snapshots.
        LicenseKeyTextBox.IsReadOnly = !manualMode;
        LicenseKeyTextBox.IsEnabled = manualMode;
        PasteKeyFromClipboardButton.IsEnabled = manualMode;
        // In manual mode the Refresh button becomes the Acquire action, which ButtonRefreshLicense
        // routes to ActivateAsync.
        RefreshButton.Content = manualMode ? i18n.GetString("WindowButtonText_Acquire") : i18n.GetString("WindowButtonText_Refresh");
        ApplyActionVisibility();
    }

    private void ApplySnapshotToUi(LicenseSnapshot snapshot)
    {
        if (snapshot is null)
        {
            Logger.Write("ApplySnapshotToUi received null snapshot.", LogLevel.Warning);
            return;
        }

        try
        {
            Logger.Write("Applying snapshot to license manager window.", LogLevel.Debug);
            // The first snapshot creates the view model and sets DataContext; later snapshots
            // update that same instance in place.
            var viewModel = DataContext as LicenseManagerViewModel;
            if (viewModel is null)
            {
                viewModel = new LicenseManagerViewModel(snapshot);
                DataContext = viewModel;
                Logger.Write("License manager view model created.");
            }
            else
            {
                viewModel.ApplySnapshot(snapshot);
            }

            ApplyViewModelToFields(viewModel);
            // Run after the view model update because it reads Release and Trial permissions from
            // DataContext.
            ApplyActionVisibility();
            Logger.Write("Snapshot applied to license manager window.", LogLevel.Debug);
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
            // A failure while displaying is logged and shown as an error toast; the fields keep
            // whatever they already had.
            ToastService.Show(
                "LicenseManager_NotificationTitle".Translate(),
                "LicenseManager_DisplayFailed".Translate(),
                6,
                ToastKind.Error
            );
        }
    }

    private void ApplyViewModelToFields(LicenseManagerViewModel vm)
    {
        LicenseKeyTextBox.Text = vm.LicenseKey ?? string.Empty;
        LicenseStatusTextBox.Text = GetStatusText(vm.Status);
        ExpiresAtTextBox.Text = vm.ExpiresOnDisplay;
        FreeLicensesTextBox.Text = vm.FreeSeatsDisplay;
        // Seat users are listed one per line; the box wraps and scrolls once it reaches its
        // maximum height.
        ActiveUsersTextBox.Text = vm.SeatUsers.Count > 0
                                    ? string.Join(Environment.NewLine, vm.SeatUsers)
                                    : string.Empty;
        StatusIndicatorCircle.Foreground = _indicatorBrushes.TryGetValue(vm.Status, out var brush) ? brush : Brushes.Gray;
        StatusIndicatorCircle.ToolTip = GetStatusText(vm.Status);
        KeyBasedInfoGrid.Visibility = vm.ShowSeatInfo ? Visibility.Visible : Visibility.Collapsed;
        ApplySeatLimitReachedVisibility(vm);
        TitleBar.IconSymbol = vm.IsActive ? "\uE785" : "\uE72E";
    }

    private void ApplySeatLimitReachedVisibility(LicenseManagerViewModel vm)
    {
        // At the seat limit the expiry and free-seat rows are hidden; Active users stays,
        // following ShowSeatInfo.
        var seatLimitReached = vm.Status == LicenseState.NoMoreSeats;
        var visibility = seatLimitReached ? Visibility.Collapsed : Visibility.Visible;
        ExpiresAtLabel.Visibility = visibility;
        ExpiresAtTextBox.Visibility = visibility;
        ExpiresAtSpacer.Visibility = visibility;
        FreeLicensesLabel.Visibility = visibility;
        FreeLicensesTextBox.Visibility = visibility;
        Spacer1.Visibility = visibility;
    }

    private void ApplyActionVisibility()
    {
        var viewModel = DataContext as LicenseManagerViewModel;
        // Release needs an active license that also allows release; without a view model both
        // actions stay hidden.
        var showRelease = viewModel is not null && viewModel.IsActive && viewModel.IsReleaseAllowed;
        var showTrial = viewModel is not null && viewModel.CanStartTrial;

        ReleaseButton.Visibility = showRelease ? Visibility.Visible : Visibility.Collapsed;
        TrialButton.Visibility = showTrial ? Visibility.Visible : Visibility.Collapsed;
        // The trial e-mail and company fields appear and disappear together with the Trial button.
        TrialInputGrid.Visibility = showTrial ? Visibility.Visible : Visibility.Collapsed;
        UpdateActionButtonsLayout();
    }

    private void FooterGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateActionButtonsLayout();
    }

    /// <summary>
    /// Gives all visible footer buttons the same width, that of the widest natural button but at
    /// least the MinWidth resource, and lays them out left to right with fixed gaps.
    /// </summary>
    private void UpdateActionButtonsLayout()
    {
        var buttons = ActionButtonsGrid.Children
            .OfType<Button>()
            .Where(button => button.Visibility == Visibility.Visible)
            .ToArray();

        var gap = (double)FindResource("Layout.Gap.Related");
        var minWidth = (double)FindResource("Layout.Button.MinWidth");
        foreach (var button in buttons)
        {
            // Measuring with unlimited space yields each button's natural width, independent of
            // its current column.
            button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            minWidth = Math.Max(minWidth, button.DesiredSize.Width);
        }

        VersionNumber.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        // Before the first layout ActualWidth is 0, so the width is derived from the window: 460 −
        // 1 − 1 − 12 − 12 = 434 with the XAML values.
        var footerWidth = FooterGrid.ActualWidth > 0
            ? FooterGrid.ActualWidth
            : Width - RootBorder.BorderThickness.Left - RootBorder.BorderThickness.Right - ContentGrid.Margin.Left - ContentGrid.Margin.Right;
        var maxContainerWidth = Math.Max(0, footerWidth - VersionNumber.DesiredSize.Width);
        // Example: three buttons, width 90, gap 8 gives 90 × 3 + 8 × 2 = 286, capped at the footer
        // width minus the version text so the row never overlaps it.
        var buttonsWidth = Math.Min(minWidth * buttons.Length + gap * Math.Max(0, buttons.Length - 1), maxContainerWidth);
        ActionButtonsGrid.Width = buttonsWidth;

        // Columns are rebuilt on every call: star, gap, star, gap, star for three buttons, so
        // button i sits in column i × 2.
        ActionButtonsGrid.ColumnDefinitions.Clear();
        for (var i = 0; i < buttons.Length; i++)
        {
            if (i > 0)
                ActionButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });

            ActionButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(buttons[i], i * 2);
        }
    }


    /// <summary>
    /// Falls back to the login user id when the key box is blank or whitespace.
    /// </summary>
    private string GetCurrentLicenseKey()
    {
        var licenseKey = LicenseKeyTextBox.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(licenseKey))
            return licenseKey;

        return Globals.RevitLoginUserId ?? string.Empty;
    }

    /// <summary>
    /// The status text is the enum member's name as it is.
    /// </summary>
    private static string GetStatusText(LicenseState status) => status.ToString();

    private static Dictionary<LicenseState, Brush> CreateIndicatorBrushes()
    {
        var brushes = new Dictionary<LicenseState, Brush>
        {
            [LicenseState.Unknown] = new SolidColorBrush(Color.FromRgb(140, 140, 140)),
            [LicenseState.Valid] = new SolidColorBrush(Color.FromRgb(76, 187, 23)),
            [LicenseState.Trial] = new SolidColorBrush(Color.FromRgb(179, 136, 255)),
            [LicenseState.Inactive] = new SolidColorBrush(Color.FromRgb(173, 216, 230)),
            [LicenseState.Expired] = new SolidColorBrush(Color.FromRgb(255, 77, 79)),
            [LicenseState.NoMoreSeats] = new SolidColorBrush(Color.FromRgb(255, 165, 0))
        };

        foreach (var brush in brushes.Values)
            brush.Freeze();

        return brushes;
    }

    private void CopyIdToClipboard(object sender, RoutedEventArgs e)
    {
        try
        {
            MSWindowsHelper.SetClipboardTextSafe(Globals.RevitLoginUserId ?? string.Empty);
            Logger.Write("User ID copied to clipboard.");
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
        }
    }

    private void PasteKeyFromClipboard(object sender, RoutedEventArgs e)
    {
        try
        {
            // Does nothing outside manual mode, even if the button is reached while disabled.
            if (!ManualKeyMode)
                return;

            // A null clipboard result clears the key box.
            LicenseKeyTextBox.Text = MSWindowsHelper.GetClipboardTextSafe() ?? string.Empty;
            Logger.Write("License key pasted from clipboard.", LogLevel.Debug);
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
        }
    }

    private async void ButtonReleaseLicense(object sender, RoutedEventArgs e)
    {
        using var runtimeOperation = TelretiaRuntime.EnterOperation();
        if (runtimeOperation is null)
            return;

        try
        {
            // Rechecks the permission here, in addition to the button's visibility, before
            // releasing.
            if (DataContext is not LicenseManagerViewModel viewModel ||
                !viewModel.IsReleaseAllowed)
            {
                Logger.Write("License release ignored because the current license is not releasable.");
                return;
            }

            Logger.Write("User requested license release.");
            // Disabling the root border locks the whole window during the call; finally re-enables
            // it, including after early returns.
            RootBorder.IsEnabled = false;

            var snapshot = await LicenseService.ReleaseAsync();
            if (snapshot is null)
            {
                Logger.Write("ReleaseAsync returned null snapshot.", LogLevel.Warning);
                return;
            }

            // Manual mode is switched off before the snapshot is applied, so the mode UI and the
            // key text both reflect the released state.
            ManualKeyMode = false;
            ApplySnapshotToUi(snapshot);
            Logger.Write("License release completed and UI updated.");
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
        }
        finally
        {
            RootBorder.IsEnabled = true;
        }
    }

    private async void ButtonGetTrialLicense(object sender, RoutedEventArgs e)
    {
        using var runtimeOperation = TelretiaRuntime.EnterOperation();
        if (runtimeOperation is null)
            return;

        // Only the first invalid field receives focus, and the request is not sent.
        if (!ValidateTrialInputs())
            return;

        // The key box may be empty here; it is trimmed and passed on unchanged.
        var licenseKey = LicenseKeyTextBox.Text?.Trim() ?? string.Empty;
        var email = TrialEmailTextBox.Text.Trim();
        var company = TrialCompanyTextBox.Text.Trim();
        var snapshot = await telretia.Security.LicenseService.RequestTrialAsync(licenseKey, email, company);
        ApplySnapshotToUi(snapshot);
    }

    private async void ButtonRefreshLicense(object sender, RoutedEventArgs e)
    {
        using var runtimeOperation = TelretiaRuntime.EnterOperation();
        if (runtimeOperation is null)
            return;

        try
        {
            RootBorder.IsEnabled = false;
            LicenseSnapshot? snapshot;
            var licenseKey = GetCurrentLicenseKey();
            // Manual mode activates the typed key and insists on a non-blank one; otherwise a
            // refresh is sent with the key, or the login user id when the box is blank.
            if (ManualKeyMode)
            {
                if (string.IsNullOrWhiteSpace(licenseKey))
                {
                    Logger.Write("Manual activation cancelled because no license key was entered.", LogLevel.Warning);
                    return;
                }

                Logger.Write("User requested manual license activation.");
                snapshot = await LicenseService.ActivateAsync(licenseKey);
            }
            else
            {
                Logger.Write("User requested license refresh.");
                snapshot = await LicenseService.UpdateAsync(licenseKey);
            }

            if (snapshot is null)
            {
                Logger.Write("License operation returned null snapshot.", LogLevel.Warning);
                return;
            }

            // An active result leaves manual mode; an inactive one keeps it so the user can try
            // another key.
            if (snapshot.IsActive)
                ManualKeyMode = false;

            ApplySnapshotToUi(snapshot);
            Logger.Write("License operation completed and UI updated.");


        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
        }
        finally
        {
            RootBorder.IsEnabled = true;
        }
    }

    private bool ValidateTrialInputs()
    {
        // Null text is treated as empty, so both checks below fail instead of throwing.
        var email = TrialEmailTextBox.Text?.Trim() ?? string.Empty;
        var company = TrialCompanyTextBox.Text?.Trim() ?? string.Empty;
        if (!IsValidEmailAddress(email))
        {
            Logger.Write("Trial email validation failed.", LogLevel.Warning);
            FocusTextBox(TrialEmailTextBox);
            return false;
        }

        if (string.IsNullOrWhiteSpace(company))
        {
            Logger.Write("Trial company validation failed.", LogLevel.Warning);
            FocusTextBox(TrialCompanyTextBox);
            return false;
        }

        Logger.Write("Trial input validation completed successfully.", LogLevel.Debug);
        return true;
    }

    private bool IsValidEmailAddress(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        return Regex.IsMatch(
            email,
            @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
            RegexOptions.IgnoreCase);
    }

    private void FocusTextBox(TextBox textBox)
    {
        textBox.Focus();
        // Selecting all lets the user type over the rejected value directly.
        textBox.SelectAll();
    }
}
