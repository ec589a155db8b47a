/*
 * Shows a borderless preview window that cycles through four embedded screenshots with captions
 * and hints, cross-fading between two stacked slide layers. The constructor loads and checks the
 * images once, and an image that fails leaves a null slot shown as placeholder text. A five-second
 * timer and the arrow buttons both go through ChangeSlide, which ignores requests while a fade
 * runs. Transition_Completed then moves the new slide to the current layer, clears the animations
 * and restarts the timer. Trial availability arrives asynchronously and only toggles the trial
 * button. OnClosed stops the timer and detaches handlers, so nothing updates the closed window.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace telretia.Core.Security.Windows
{
    /// <summary>
    /// SOLRONIX preview window with four bundled 830 × 540 pixel feature images and a trial offer.
    /// </summary>
    public partial class SOLRONIXAccessWindow : Window
    {
        /// <summary>
        /// The required physical pixel size of each image. Images of any other size are rejected,
        /// and the slideshow is sized to exactly these pixels.
        /// </summary>
        private const int ScreenshotWidth = 830;
        private const int ScreenshotHeight = 540;
        private readonly BitmapSource[] _screenshots = new BitmapSource[4];
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Non-null exactly while a fade runs. ChangeSlide uses it to refuse overlapping
        /// transitions.
        /// </summary>
        private DoubleAnimation _transition;
        private int _slideIndex;
        /// <summary>
        /// Set in OnClosed and checked by async and slide code that may run after the window has
        /// closed.
        /// </summary>
        private bool _closed;

        internal SOLRONIXAccessWindow(Task<telretia.Security.LicenseService.LicenseSnapshot> snapshotTask)
        {
            InitializeComponent();
            UI.StaticWindowHelpers.SetRevitAsOwner(this);
            UI.StaticWindowHelpers.SetMaxHeightToRevitWindow(this, 0.85);

            // Slots 0 to 3 load resources numbered 1 to 4.
            for (var i = 0; i < _screenshots.Length; i++)
                _screenshots[i] = LoadScreenshot(i + 1);

            // Fills the current layer with the first slide, without animation, before the window
            // is shown.
            ApplySlide(incoming: false);
            _timer.Tick += Timer_Tick;
            Loaded += Window_Loaded;
            DpiChanged += Window_DpiChanged;
            // A constructor cannot await, so the task is passed to TelretiaRuntime.Track instead.
            TelretiaRuntime.Track(LoadTrialAvailabilityAsync(snapshotTask));
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // This is the first point where the window's DPI is available.
            ApplyPixelSize(System.Windows.Media.VisualTreeHelper.GetDpi(this));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UI.StaticWindowHelpers.CenterOnRevitWindow(this);
            // The timer starts only after loading, so the first automatic change comes five
            // seconds after the window appears.
            _timer.Start();
        }

        /// <summary>
        /// Keeps the slideshow at the screenshots' physical pixel size when the DPI changes.
        /// </summary>
        private void Window_DpiChanged(object sender, DpiChangedEventArgs e)
        {
            ApplyPixelSize(e.NewDpi);
        }

        private void ApplyPixelSize(DpiScale dpi)
        {
            // Divides physical pixels by the DPI scale. For example, at scale 1.5, 830 / 1.5 ≈
            // 553.3 units wide and 540 / 1.5 = 360 units high, which still render as 830 × 540
            // pixels.
            Slideshow.Width = ScreenshotWidth / dpi.DpiScaleX;
            CurrentViewport.Height = IncomingViewport.Height = ScreenshotHeight / dpi.DpiScaleY;
            // Adds the 1-unit borders and 16-unit margins from the markup. At scale 1.0, that is
            // 830 + 2 + 32 = 864.
            RootBorder.Width = Slideshow.Width
                + RootBorder.BorderThickness.Left
                + RootBorder.BorderThickness.Right
                + ContentGrid.Margin.Left
                + ContentGrid.Margin.Right;
        }

        private static BitmapSource LoadScreenshot(int number)
        {
            // The 00 format pads the number, so slide 1 maps to Screenshot01.
            var resourceName = $"telretia.Core.Security.Resources.SOLRONIX.Screenshot{number:00}.png";

            try
            {
                using (var stream = typeof(SOLRONIXAccessWindow).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        return null;

                    // OnLoad decodes the whole stream immediately. This is required because the
                    // stream is disposed when the using block ends.
                    var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

                    if (frame.PixelWidth != ScreenshotWidth || frame.PixelHeight != ScreenshotHeight)
                    {
                        Logger.Write($"SOLRONIX preview image must be {ScreenshotWidth} x {ScreenshotHeight} pixels: {resourceName}", LogLevel.Warning);
                        return null;
                    }

                    // Freezing makes the bitmap read-only and shareable between both slide layers.
                    frame.Freeze();
                    return frame;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// Shows the trial button only when the license server offers a trial.
        /// </summary>
        private async Task LoadTrialAvailabilityAsync(Task<telretia.Security.LicenseService.LicenseSnapshot> snapshotTask)
        {
            try
            {
                var snapshot = await snapshotTask;

                // If the window has already closed, the button is not touched. A null snapshot or
                // an unavailable trial collapses it.
                if (!_closed)
                    TrialButton.Visibility = snapshot?.TrialAvailable == true
                        ? Visibility.Visible
                        : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // On failure, the button keeps its collapsed state from the markup.
                Logger.Write(ex, LogLevel.Warning);
            }
        }

        private void ApplySlide(bool incoming)
        {
            // Reads _slideIndex, so callers must update the index before calling this.
            var image = _screenshots[_slideIndex];
            var caption = StringTranslationExtensions.Translate($"SOLRONIX_PreviewCaption{_slideIndex + 1:00}");
            var hint = i18n.GetOptionalString($"SOLRONIX_PreviewHint{_slideIndex + 1:00}").Trim();
            // A hint appears only over a loaded image with non-empty text.
            var hintVisibility = image != null && hint.Length > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            var unavailable = image == null
                ? StringTranslationExtensions.Translate("SOLRONIX_PreviewUnavailable", _slideIndex + 1)
                : string.Empty;

            if (incoming)
            {
                IncomingImage.Source = image;
                IncomingCaption.Text = caption;
                IncomingPlaceholder.Text = unavailable;
                IncomingHintText.Text = hint;
                IncomingHint.Visibility = hintVisibility;
            }
            else
            {
                CurrentImage.Source = image;
                CurrentCaption.Text = caption;
                CurrentPlaceholder.Text = unavailable;
                CurrentHintText.Text = hint;
                CurrentHint.Visibility = hintVisibility;
            }

            // The position is 1-based, so index 1 reads as slide 2 of 4.
            SlidePosition.Text = StringTranslationExtensions.Translate("SOLRONIX_PreviewPosition", _slideIndex + 1, _screenshots.Length);
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            ChangeSlide(1);
        }

        private void PreviousSlide_Click(object sender, RoutedEventArgs e)
        {
            ChangeSlide(-1);
        }

        private void NextSlide_Click(object sender, RoutedEventArgs e)
        {
            ChangeSlide(1);
        }

        private void ChangeSlide(int direction)
        {
            // Ignoring requests during a fade keeps _slideIndex matched to the content of the
            // incoming layer.
            if (_transition != null || _closed)
                return;

            _timer.Stop();
            // Adding the length before the modulo keeps the index non-negative. For example, index
            // 0 with -1 gives (0 - 1 + 4) % 4 = 3, and index 3 with +1 gives 0.
            _slideIndex = (_slideIndex + direction + _screenshots.Length) % _screenshots.Length;
            ApplySlide(incoming: true);

            // Only this animation's Completed event ends the fade. The other three animations
            // reuse its 350 ms duration, so all four finish together.
            _transition = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350));
            _transition.Completed += Transition_Completed;
            CurrentSlide.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, _transition.Duration));
            CurrentCaption.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, _transition.Duration));
            IncomingCaption.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, _transition.Duration));
            IncomingSlide.BeginAnimation(OpacityProperty, _transition);
        }

        private void Transition_Completed(object sender, EventArgs e)
        {
            // Animation values remain after completion. Clear the animations before the next fade.
            _transition.Completed -= Transition_Completed;
            _transition = null;
            // Copies the new slide to the current layer. Removing the animations below then
            // restores the local opacities, 1 for the current layer and 0 for the incoming one, so
            // the view does not change visibly.
            ApplySlide(incoming: false);
            CurrentSlide.BeginAnimation(OpacityProperty, null);
            IncomingSlide.BeginAnimation(OpacityProperty, null);
            CurrentCaption.BeginAnimation(OpacityProperty, null);
            IncomingCaption.BeginAnimation(OpacityProperty, null);
            // Restarting gives each slide a full five seconds after any change, including a manual
            // one.
            _timer.Start();
        }

        private void Trial_Click(object sender, RoutedEventArgs e)
        {
            // When the window is shown modally, setting this closes it and returns true to the
            // caller.
            DialogResult = true;
        }

        private void LearnMore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A German Revit user interface gets the German page, and every other language
                // gets the English page.
                var url = Globals.RevitLanguage == Autodesk.Revit.ApplicationServices.LanguageType.German
                    ? "https://addin-vendor.example/add-in-solronix/"
                    : "https://addin-vendor.example/en/add-in-solronix-2/";
                // Shell execution opens the address with the system's default handler. Any failure
                // is logged and not rethrown.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Set first, so a pending trial lookup or slide change that runs later does nothing.
            _closed = true;
            _timer.Stop();
            _timer.Tick -= Timer_Tick;
            // Detaching means a fade still running cannot call ApplySlide or restart the timer
            // after the window closes.
            if (_transition != null)
                _transition.Completed -= Transition_Completed;
            CurrentSlide.BeginAnimation(OpacityProperty, null);
            IncomingSlide.BeginAnimation(OpacityProperty, null);
            CurrentCaption.BeginAnimation(OpacityProperty, null);
            IncomingCaption.BeginAnimation(OpacityProperty, null);
            base.OnClosed(e);
        }
    }
}
