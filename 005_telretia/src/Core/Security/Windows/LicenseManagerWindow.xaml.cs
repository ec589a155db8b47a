/*
 * Runs the licence manager dialog. The constructor receives a pending snapshot task, and LoadAsync
 * awaits it and passes the result to ApplySnapshotToUi. That method creates or updates the
 * LicenseManagerViewModel held in DataContext and copies it into the named controls. The Release,
 * Trial and Refresh handlers each call a LicenseService method and send the returned snapshot down
 * the same path, so every field and button state reflects the latest snapshot. Ctrl+Shift+K
 * toggles ManualKeyMode, which shows the key entry row and makes Refresh activate the typed key.
 * Any change to which buttons are visible ends in UpdateActionButtonsLayout, which splits the
 * footer space left beside the version text.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using telretia.Core.Notifications;
using telretia.Security;
using telretia.UI;
using static telretia.Security.LicenseService;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Screen = System.Windows.Forms.Screen;

namespace telretia.Core.Security.Windows;

    public partial class LicenseManagerWindow : Window
        {
            /// <summary>
            /// One frozen brush per LicenseState, built once and shared by every window instance; a
            /// state missing here falls back to gray in ApplyViewModelToFields.
            /// </summary>
            private static readonly Dictionary<LicenseState, Brush> _indicatorBrushes = CreateIndicatorBrushes();

            private bool _manualKeyMode;

            /// <summary>
            /// Every real change reapplies the mode to the UI, so callers only assign the flag; the
            /// equality guard skips redundant refreshes when the value is unchanged.
            /// </summary>
            private bool ManualKeyMode
            {
                get => _manualKeyMode;
                set
                {
                    if (_manualKeyMode == value)
                        return;

                    _manualKeyMode = value;
                    ApplyWindowModeToUi();
                }
            }

            /// <summary>
            /// InitializeComponent must run first because everything after it touches named
            /// controls. DataContext is still null here, so ApplyWindowModeToUi hides Release and
            /// Trial until a snapshot arrives.
            /// </summary>
            internal LicenseManagerWindow(Task<LicenseSnapshot> snapshotTask)
            {
                InitializeComponent();

                StaticWindowHelpers.SetRevitAsOwner(this);
                StaticWindowHelpers.SetMaxHeightToRevitWindow(this, 0.75);

                // handledEventsToo lets the shortcut fire even when a focused control has already
                // marked the key as handled.
                AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), handledEventsToo: true);

                UserIdTextBox.Text = Globals.RevitLoginUserId ?? string.Empty;
                // This is only an initial value; the first applied snapshot overwrites the box
                // with the view model's LicenseKey.
                LicenseKeyTextBox.Text = Globals.RevitLoginUserId ?? string.Empty;
                VersionNumber.Text = Globals.AddinVersionNumber ?? "";

                ApplyWindowModeToUi();
                // Fire-and-forget: LoadAsync catches its own exceptions, so the constructor
                // returns without waiting for the snapshot.
                _ = LoadAsync(snapshotTask);
            }

            private void OnPreviewKeyDown(object sender, KeyEventArgs e)
            {
                try
                {
                    // When Alt is involved WPF reports Key.System and puts the real key in
                    // SystemKey, so both forms are checked for K.
                    Key pressedKey = e.Key == Key.System ? e.SystemKey : e.Key;
                    bool ctrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                    bool shiftDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

                    // Only Ctrl+Shift+K toggles the mode; any other key passes through untouched.
                    if (!ctrlDown || !shiftDown || pressedKey != Key.K)
                        return;

                    ManualKeyMode = !ManualKeyMode;
                    Logger.Write(
                        $"Manual license key mode toggled to {(ManualKeyMode ? "ON" : "OFF")}.",
                        LogLevel.Info);
                    // Marks the keystroke as consumed so later handlers on the route treat it as
                    // already dealt with.
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                }
            }

            /// <summary>
            /// Awaits the snapshot task from the constructor and applies it. A cancelled task ends
            /// silently, and other failures are only logged, leaving the fields at their initial
            /// values.
            /// </summary>
            private async Task LoadAsync(Task<LicenseSnapshot> snapshotTask)
            {
                // When EnterOperation returns null nothing runs; otherwise the scope is disposed
                // when the method ends, after the await.
                using var operation = TelretiaRuntime.EnterOperation();
                if (operation == null)
                    return;

                try
                {
                    Logger.Write("Loading initial license snapshot.", LogLevel.Info);
                    LicenseSnapshot snapshot = await snapshotTask;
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

            /// <summary>
            /// Syncs the key entry row and the Refresh button caption with ManualKeyMode, then
            /// refreshes the action buttons because the caption width affects their layout.
            /// </summary>
            private void ApplyWindowModeToUi()
            {
                bool showManualKeyEntry = ManualKeyMode;

                LicenseKeyLabel.Visibility = showManualKeyEntry ? Visibility.Visible : Visibility.Collapsed;
                LicenseKeyGrid.Visibility = showManualKeyEntry ? Visibility.Visible : Visibility.Collapsed;
                // The box is both read-only and disabled outside manual mode, so the hidden key
                // cannot be edited through keyboard focus.
                LicenseKeyTextBox.IsReadOnly = !showManualKeyEntry;
                LicenseKeyTextBox.IsEnabled = showManualKeyEntry;
                PasteKeyFromClipboardButton.IsEnabled = showManualKeyEntry;
                RefreshButton.Content = showManualKeyEntry
                    ? i18n.GetString("WindowButtonText_Acquire")
                    : i18n.GetString("WindowButtonText_Refresh");
                ApplyActionVisibility();
            }

            /// <summary>
            /// The single entry point for new license data. A null snapshot is ignored, so the
            /// window keeps showing the previous values.
            /// </summary>
            private void ApplySnapshotToUi(LicenseSnapshot snapshot)
            {
                if (snapshot == null)
                {
                    Logger.Write(
                        "ApplySnapshotToUi received null snapshot.",
                        LogLevel.Warning);
                    return;
                }

                try
                {
                    Logger.Write(
                        "Applying snapshot to license manager window.",
                        LogLevel.Debug);
                    // The first snapshot creates the view model and assigns it to DataContext;
                    // later snapshots update the same instance in place.
                    LicenseManagerViewModel viewModel = DataContext as LicenseManagerViewModel;

                    if (viewModel == null)
                    {
                        viewModel = new LicenseManagerViewModel(snapshot);
                        DataContext = viewModel;
                        Logger.Write(
                            "License manager view model created.",
                            LogLevel.Info);
                    }
                    else
                    {
                        viewModel.ApplySnapshot(snapshot);
                    }

                    // Fields are copied before ApplyActionVisibility runs, and both read the view
                    // model that was just updated.
                    ApplyViewModelToFields(viewModel);
                    ApplyActionVisibility();
                    Logger.Write(
                        "Snapshot applied to license manager window.",
                        LogLevel.Debug);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                    // Failures while displaying a snapshot are reported to the user as an error
                    // toast as well as logged.
                    ToastService.Show(
                        "LicenseManager_NotificationTitle".Translate(),
                        "LicenseManager_DisplayFailed".Translate(),
                        6,
                        ToastKind.Error);
                }
            }

            /// <summary>
            /// Copies the view model into the controls by direct assignment rather than through
            /// bindings. Any key typed into LicenseKeyTextBox is replaced by vm.LicenseKey, or by
            /// empty text when that is null.
            /// </summary>
            private void ApplyViewModelToFields(LicenseManagerViewModel vm)
            {
                LicenseKeyTextBox.Text = vm.LicenseKey ?? string.Empty;
                LicenseStatusTextBox.Text = GetStatusText(vm.Status);
                ExpiresAtTextBox.Text = vm.ExpiresOnDisplay;
                FreeLicensesTextBox.Text = vm.FreeSeatsDisplay;
                // One seat user per line; an empty list gives empty text rather than a blank line.
                ActiveUsersTextBox.Text = vm.SeatUsers.Count > 0
                    ? string.Join(Environment.NewLine, vm.SeatUsers)
                    : string.Empty;

                if (_indicatorBrushes.TryGetValue(vm.Status, out Brush statusBrush))
                {
                    StatusIndicatorCircle.Foreground = statusBrush;
                }
                else
                {
                    StatusIndicatorCircle.Foreground = Brushes.Gray;
                }

                // The indicator tooltip shows the same enum name as the status box.
                StatusIndicatorCircle.ToolTip = GetStatusText(vm.Status);

                KeyBasedInfoGrid.Visibility = vm.ShowSeatInfo ? Visibility.Visible : Visibility.Collapsed;
                ApplySeatLimitReachedVisibility(vm);
                // Chooses one of two title bar glyphs depending on IsActive.
                TitleBar.IconSymbol = vm.IsActive ? "\uE785" : "\uE72E";
            }

            /// <summary>
            /// Under NoMoreSeats the expiry and free-seat rows and their spacers collapse; the
            /// Active users rows stay, subject only to KeyBasedInfoGrid's own visibility.
            /// </summary>
            private void ApplySeatLimitReachedVisibility(LicenseManagerViewModel vm)
            {
                bool isSeatLimitReached = vm.Status == LicenseState.NoMoreSeats;
                Visibility visibility = isSeatLimitReached ? Visibility.Collapsed : Visibility.Visible;

                ExpiresAtLabel.Visibility = visibility;
                ExpiresAtTextBox.Visibility = visibility;
                ExpiresAtSpacer.Visibility = visibility;
                FreeLicensesLabel.Visibility = visibility;
                FreeLicensesTextBox.Visibility = visibility;
                Spacer1.Visibility = visibility;
            }

            /// <summary>
            /// Release needs an active licence that also allows release. Trial shows its button and
            /// its input grid together. With no view model yet, both stay collapsed.
            /// </summary>
            private void ApplyActionVisibility()
            {
                LicenseManagerViewModel viewModel = DataContext as LicenseManagerViewModel;
                bool showRelease = viewModel != null && viewModel.IsActive && viewModel.IsReleaseAllowed;
                bool showTrial = viewModel != null && viewModel.CanStartTrial;

                ReleaseButton.Visibility = showRelease ? Visibility.Visible : Visibility.Collapsed;
                TrialButton.Visibility = showTrial ? Visibility.Visible : Visibility.Collapsed;
                TrialInputGrid.Visibility = showTrial ? Visibility.Visible : Visibility.Collapsed;
                // The set of visible buttons may have changed, so the footer is laid out again;
                // RefreshButton is never collapsed, so at least one button always takes part.
                UpdateActionButtonsLayout();
            }

            private void FooterGrid_SizeChanged(object sender, SizeChangedEventArgs e)
            {
                UpdateActionButtonsLayout();
            }

            /// <summary>
            /// Gives every visible button the width of the widest one, at least
            /// Layout.Button.MinWidth. For example, three buttons at 90 with an 8 gap need 90*3 +
            /// 8*2 = 286. That width is capped by the footer width minus the version text width,
            /// and each button gets a star column with gap columns in between.
            /// </summary>
            private void UpdateActionButtonsLayout()
            {
                Button[] visibleButtons = ActionButtonsGrid.Children
                    .OfType<Button>()
                    .Where(button => button.Visibility == Visibility.Visible)
                    .ToArray();
                double gap = (double)FindResource("Layout.Gap.Related");
                double buttonWidth = (double)FindResource("Layout.Button.MinWidth");

                foreach (Button button in visibleButtons)
                {
                    // Measuring with unlimited space yields each button's natural width, including
                    // a caption that changed between Refresh and Acquire.
                    button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    buttonWidth = Math.Max(buttonWidth, button.DesiredSize.Width);
                }

                VersionNumber.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                // Before the first layout pass ActualWidth is 0, so the width is derived from the
                // window. With Width 460, a 1 border on each side and a 12 margin on each side,
                // this gives 460-1-1-12-12 = 434.
                double footerWidth = FooterGrid.ActualWidth > 0
                    ? FooterGrid.ActualWidth
                    : Width - RootBorder.BorderThickness.Left - RootBorder.BorderThickness.Right - ContentGrid.Margin.Left - ContentGrid.Margin.Right;
                // Clamped at 0 so a very wide version text cannot produce a negative width.
                double availableButtonsWidth = Math.Max(0, footerWidth - VersionNumber.DesiredSize.Width);
                double desiredButtonsWidth = buttonWidth * visibleButtons.Length + gap * Math.Max(0, visibleButtons.Length - 1);

                // When space is short the grid shrinks, and the star columns split whatever width
                // is left evenly.
                ActionButtonsGrid.Width = Math.Min(desiredButtonsWidth, availableButtonsWidth);
                ActionButtonsGrid.ColumnDefinitions.Clear();

                for (int index = 0; index < visibleButtons.Length; index++)
                {
                    if (index > 0)
                        ActionButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });

                    ActionButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    // Buttons land in even columns 0, 2, 4 because the odd columns are the fixed
                    // gaps.
                    Grid.SetColumn(visibleButtons[index], index * 2);
                }
            }

            /// <summary>
            /// Returns the trimmed key box text. Whitespace-only or empty text falls back to the
            /// login user ID, and to empty text when that is null as well.
            /// </summary>
            private string GetCurrentLicenseKey()
            {
                string manualKey = LicenseKeyTextBox.Text?.Trim();
                if (!string.IsNullOrWhiteSpace(manualKey))
                    return manualKey;

                return Globals.RevitLoginUserId ?? string.Empty;
            }

            /// <summary>
            /// Shows the raw enum name; the status box and the tooltip both rely on this single
            /// conversion.
            /// </summary>
            private static string GetStatusText(LicenseState status)
            {
                return status.ToString();
            }

            private static Dictionary<LicenseState, Brush> CreateIndicatorBrushes()
            {
                Dictionary<LicenseState, Brush> brushes = new Dictionary<LicenseState, Brush>
                {
                    [LicenseState.Unknown] = new SolidColorBrush(Color.FromRgb(140, 140, 140)),
                    [LicenseState.Valid] = new SolidColorBrush(Color.FromRgb(76, 187, 23)),
                    [LicenseState.Trial] = new SolidColorBrush(Color.FromRgb(179, 136, 255)),
                    [LicenseState.Inactive] = new SolidColorBrush(Color.FromRgb(173, 216, 230)),
                    [LicenseState.Expired] = new SolidColorBrush(Color.FromRgb(255, 77, 79)),
                    [LicenseState.NoMoreSeats] = new SolidColorBrush(Color.FromRgb(255, 165, 0))
                };

                // Freezing makes the brushes read-only, which lets the static instances be shared
                // by every window and thread.
                foreach (Brush brush in brushes.Values)
                    brush.Freeze();

                return brushes;
            }

            private void CopyIdToClipboard(object sender, RoutedEventArgs e)
            {
                try
                {
                    MSWindowsHelper.SetClipboardTextSafe(Globals.RevitLoginUserId ?? string.Empty);
                    Logger.Write("User ID copied to clipboard.", LogLevel.Info);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                }
            }

            /// <summary>
            /// Does nothing unless manual mode is on, matching the paste button being disabled
            /// outside that mode.
            /// </summary>
            private void PasteKeyFromClipboard(object sender, RoutedEventArgs e)
            {
                try
                {
                    if (!ManualKeyMode)
                        return;

                    LicenseKeyTextBox.Text = MSWindowsHelper.GetClipboardTextSafe() ?? string.Empty;
                    Logger.Write("License key pasted from clipboard.", LogLevel.Debug);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                }
            }

            /// <summary>
            /// Releases the seat through LicenseService and shows the snapshot it returns. If the
            /// view model is missing or release is not allowed, the call is refused before anything
            /// is disabled.
            /// </summary>
            private async void ButtonReleaseLicense(object sender, RoutedEventArgs e)
            {
                using var operation = TelretiaRuntime.EnterOperation();
                if (operation == null)
                    return;

                try
                {
                    LicenseManagerViewModel viewModel = DataContext as LicenseManagerViewModel;
                    if (viewModel == null || !viewModel.IsReleaseAllowed)
                    {
                        Logger.Write(
                            "License release ignored because the current license is not releasable.",
                            LogLevel.Info);
                        return;
                    }

                    Logger.Write("User requested license release.", LogLevel.Info);
                    // Disables the whole window content while the call runs so no second action
                    // can start; the finally block always re-enables it, including on early
                    // returns.
                    RootBorder.IsEnabled = false;

                    LicenseSnapshot snapshot = await LicenseService.ReleaseAsync();
                    // A null result leaves the UI unchanged apart from re-enabling it.
                    if (snapshot == null)
                    {
                        Logger.Write("ReleaseAsync returned null snapshot.", LogLevel.Warning);
                        return;
                    }

                    // After a successful release the key entry row is hidden again before the new
                    // snapshot is shown.
                    ManualKeyMode = false;
                    ApplySnapshotToUi(snapshot);
                    Logger.Write("License release completed and UI updated.", LogLevel.Info);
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

            /// <summary>
            /// Inputs are checked before any service call. The key passed on is the trimmed key box
            /// text as it stands, with no fallback to the login user ID.
            /// </summary>
            private async void ButtonGetTrialLicense(object sender, RoutedEventArgs e)
            {
                using var operation = TelretiaRuntime.EnterOperation();
                if (operation == null)
                    return;

                if (!ValidateTrialInputs())
                    return;

                string licenseKey = LicenseKeyTextBox.Text?.Trim() ?? string.Empty;
                string email = TrialEmailTextBox.Text.Trim();
                string company = TrialCompanyTextBox.Text.Trim();

                // A null result reaches ApplySnapshotToUi, which logs it and leaves the display
                // unchanged.
                LicenseSnapshot snapshot = await LicenseService.RequestTrialAsync(licenseKey, email, company);
                ApplySnapshotToUi(snapshot);
            }

            /// <summary>
            /// In manual mode this activates the entered key; otherwise it asks for an update using
            /// the current key. Either way the returned snapshot replaces the display.
            /// </summary>
            private async void ButtonRefreshLicense(object sender, RoutedEventArgs e)
            {
                using var operation = TelretiaRuntime.EnterOperation();
                if (operation == null)
                    return;

                try
                {
                    RootBorder.IsEnabled = false;

                    LicenseSnapshot snapshot;
                    // Because of the fallback in GetCurrentLicenseKey, whitespace typed in the box
                    // with login ID "abc" still yields "abc". The empty-key check below therefore
                    // triggers only when the login ID is also missing.
                    string licenseKey = GetCurrentLicenseKey();
                    if (ManualKeyMode)
                    {
                        if (string.IsNullOrWhiteSpace(licenseKey))
                        {
                            Logger.Write(
                                "Manual activation cancelled because no license key was entered.",
                                LogLevel.Warning);
                            return;
                        }

                        Logger.Write("User requested manual license activation.", LogLevel.Info);
                        snapshot = await LicenseService.ActivateAsync(licenseKey);
                    }
                    else
                    {
                        Logger.Write("User requested license refresh.", LogLevel.Info);
                        snapshot = await LicenseService.UpdateAsync(licenseKey);
                    }

                    if (snapshot == null)
                    {
                        Logger.Write(
                            "License operation returned null snapshot.",
                            LogLevel.Warning);
                        return;
                    }

                    // Manual mode is left only when the result is active; otherwise the key row
                    // stays open so the user can correct the key and retry.
                    if (snapshot.IsActive)
                        ManualKeyMode = false;

                    ApplySnapshotToUi(snapshot);
                    Logger.Write(
                        "License operation completed and UI updated.",
                        LogLevel.Info);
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

            /// <summary>
            /// Checks the e-mail first, then the company. The first failure focuses that box with
            /// its text selected and stops, so only one problem is reported per click.
            /// </summary>
            private bool ValidateTrialInputs()
            {
                string email = TrialEmailTextBox.Text?.Trim() ?? string.Empty;
                string company = TrialCompanyTextBox.Text?.Trim() ?? string.Empty;

                if (!IsValidEmailAddress(email))
                {
                    Logger.Write(
                        "Trial email validation failed.",
                        LogLevel.Warning);
                    FocusTextBox(TrialEmailTextBox);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(company))
                {
                    Logger.Write(
                        "Trial company validation failed.",
                        LogLevel.Warning);
                    FocusTextBox(TrialCompanyTextBox);
                    return false;
                }

                Logger.Write(
                    "Trial input validation completed successfully.",
                    LogLevel.Debug);
                return true;
            }

            private bool IsValidEmailAddress(string email)
            {
                if (string.IsNullOrWhiteSpace(email))
                    return false;

                return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase);
            }

            /// <summary>
            /// Selecting all lets the user overwrite the rejected value by simply typing.
            /// </summary>
            private void FocusTextBox(TextBox textBox)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
}
