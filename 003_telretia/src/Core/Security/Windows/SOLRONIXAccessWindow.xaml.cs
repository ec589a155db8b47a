/*
 * Frameless preview window that loads four embedded screenshots up front and shows them as a
 * crossfading slideshow, advanced every five seconds or by the arrow buttons. Two stacked layers,
 * Current and Incoming, each with image, caption, placeholder and hint, carry the crossfade. A
 * change fills Incoming and fades it in over Current; on completion the same slide is written into
 * Current and the opacities are reset. The trial button appears only once the supplied snapshot
 * task reports an available trial, and clicking it ends the dialog with true.
 */
using Autodesk.Revit.ApplicationServices;
using telretia.Security.LicenseService;
using telretia.UI;
using telretia.UI.UserControls;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace telretia.Core.Security.Windows
{
    public partial class SOLRONIXAccessWindow : Window
    {
        /// <summary>
        /// Screenshots must have exactly these pixel dimensions; any other size is rejected when
        /// loading.
        /// </summary>
        private const int ScreenshotWidth = 830;
        private const int ScreenshotHeight = 540;

        /// <summary>
        /// A slot stays null when its image is missing or has the wrong size; the slide then shows
        /// a placeholder text instead.
        /// </summary>
        private readonly BitmapSource[] _screenshots = new BitmapSource[4];
        private readonly DispatcherTimer _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        /// <summary>
        /// Non-null only while a crossfade runs, and it doubles as the busy flag that blocks
        /// further slide changes.
        /// </summary>
        private DoubleAnimation _transition;
        private int _slideIndex;
        /// <summary>
        /// Set on close and checked by the async trial lookup and by ChangeSlide, so neither
        /// touches the window afterwards.
        /// </summary>
        private bool _closed;

        internal SOLRONIXAccessWindow(Task<LicenseSnapshot> snapshotTask)
        {
            InitializeComponent();
            StaticWindowHelpers.SetRevitAsOwner(this);
            StaticWindowHelpers.SetMaxHeightToRevitWindow(this, 0.85);

            // Resources are numbered from one, so slot 0 loads Screenshot01.
            for (var i = 0; i < _screenshots.Length; i++)
                _screenshots[i] = LoadScreenshot(i + 1);

            ApplySlide(incoming: false);
            _timer.Tick += Timer_Tick;
            Loaded += Window_Loaded;
            DpiChanged += Window_DpiChanged;

            // The button stays collapsed until the task completes with a trial available.
            TelretiaRuntime.Track(LoadTrialAvailabilityAsync(snapshotTask));
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            // SourceInitialized greift vor dem ersten Layout und vermeidet DPI-Sprünge.
            ApplyPixelSize(VisualTreeHelper.GetDpi(this));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StaticWindowHelpers.CenterOnRevitWindow(this);
            _timer.Start();
        }

        private void Window_DpiChanged(object sender, DpiChangedEventArgs e) => ApplyPixelSize(e.NewDpi);

        /// <summary>
        /// Divides the fixed pixel size by the DPI scale so the screenshot maps one-to-one onto
        /// device pixels. At 150% scaling the width becomes 830 / 1.5 ≈ 553.3 units, and the root
        /// border adds 2 for its border and 32 for the content margin, giving about 587.3.
        /// </summary>
        private void ApplyPixelSize(DpiScale dpi)
        {
            Slideshow.Width = ScreenshotWidth / dpi.DpiScaleX;
            // Both viewports get the same height so the stacked slides overlap exactly during a
            // crossfade.
            CurrentViewport.Height = IncomingViewport.Height = ScreenshotHeight / dpi.DpiScaleY;
            RootBorder.Width = Slideshow.Width
                + RootBorder.BorderThickness.Left + RootBorder.BorderThickness.Right
                + ContentGrid.Margin.Left + ContentGrid.Margin.Right;
        }

        private static BitmapSource LoadScreenshot(int number)
        {
            var resourceName = $"telretia.Core.Security.Resources.SOLRONIX.Screenshot{number:00}.png";
            try
            {
                using (var stream = typeof(SOLRONIXAccessWindow).Assembly.GetManifestResourceStream(resourceName))
                {
                    // A missing resource yields null without a log entry; only a size mismatch or
                    // an exception is logged.
                    if (stream == null) return null;
                    // OnLoad decodes the pixels immediately, so the image remains usable after the
                    // stream is disposed; Freeze then makes it immutable.
                    var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    if (frame.PixelWidth != ScreenshotWidth || frame.PixelHeight != ScreenshotHeight)
                    {
                        Logger.Write($"SOLRONIX preview image must be {ScreenshotWidth} x {ScreenshotHeight} pixels: {resourceName}", LogLevel.Warning);
                        return null;
                    }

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

        private async Task LoadTrialAvailabilityAsync(Task<LicenseSnapshot> snapshotTask)
        {
            try
            {
                var snapshot = await snapshotTask;
                // The window may already be closed by the time the snapshot arrives.
                if (!_closed)
                {
                    TrialButton.Visibility = snapshot?.TrialAvailable == true
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // A failed lookup is only logged, and the trial button stays collapsed.
                Logger.Write(ex, LogLevel.Warning);
            }
        }

        private void ApplySlide(bool incoming)
        {
            var bitmap = _screenshots[_slideIndex];
            var caption = $"SOLRONIX_PreviewCaption{_slideIndex + 1:00}".Translate();
            var hint = i18n.GetOptionalString($"SOLRONIX_PreviewHint{_slideIndex + 1:00}").Trim();
            // The hint is shown only when it is non-blank and an image exists; the placeholder
            // text appears only when the image is missing.
            var hintVisibility = bitmap != null && hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            var placeholder = bitmap is null
                ? "SOLRONIX_PreviewUnavailable".Translate(_slideIndex + 1)
                : string.Empty;

            if (incoming)
            {
                IncomingImage.Source = bitmap;
                IncomingCaption.Text = caption;
                IncomingPlaceholder.Text = placeholder;
                IncomingHintText.Text = hint;
                IncomingHint.Visibility = hintVisibility;
            }
            else
            {
                CurrentImage.Source = bitmap;
                CurrentCaption.Text = caption;
                CurrentPlaceholder.Text = placeholder;
                CurrentHintText.Text = hint;
                CurrentHint.Visibility = hintVisibility;
            }

            SlidePosition.Text = "SOLRONIX_PreviewPosition".Translate(_slideIndex + 1, _screenshots.Length);
        }

        private void Timer_Tick(object sender, EventArgs e) => ChangeSlide(1);
        private void PreviousSlide_Click(object sender, RoutedEventArgs e) => ChangeSlide(-1);
        private void NextSlide_Click(object sender, RoutedEventArgs e) => ChangeSlide(1);

        private void ChangeSlide(int direction)
        {
            if (_transition != null || _closed) return;

            _timer.Stop();
            // Adding the length before the modulo keeps the index non-negative: at slide 0, going
            // back gives (0 - 1 + 4) % 4 = 3.
            _slideIndex = (_slideIndex + direction + _screenshots.Length) % _screenshots.Length;
            ApplySlide(incoming: true);

            // Only this animation's completion ends the transition; the other three fades share
            // its duration so they finish together.
            _transition = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350));
            _transition.Completed += Transition_Completed;
            CurrentSlide.BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, 0, _transition.Duration));
            CurrentCaption.BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, 0, _transition.Duration));
            IncomingCaption.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, _transition.Duration));
            IncomingSlide.BeginAnimation(OpacityProperty, _transition);
        }

        private void Transition_Completed(object sender, System.EventArgs e)
        {
            // Current receives the new slide before the animations are removed. Clearing them
            // restores the base opacities (Current 1, Incoming 0), so the swap is invisible.
            _transition.Completed -= Transition_Completed;
            _transition = null;
            ApplySlide(incoming: false);
            CurrentSlide.BeginAnimation(OpacityProperty, null);
            IncomingSlide.BeginAnimation(OpacityProperty, null);
            CurrentCaption.BeginAnimation(OpacityProperty, null);
            IncomingCaption.BeginAnimation(OpacityProperty, null);
            // Restarting here makes every manual click begin a fresh five-second interval.
            _timer.Start();
        }

        /// <summary>
        /// Setting DialogResult closes the window and reports true to the caller.
        /// </summary>
        private void Trial_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void LearnMore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The Revit UI language chooses between two pages.
                var url = Globals.RevitLanguage == LanguageType.German
                    ? "https://vendor.example/add-in-solronix/"
                    : "https://vendor.example/en/add-in-solronix-2/";
                // UseShellExecute is needed so the URL opens in the default browser instead of
                // being started as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // The flag is set first so pending callbacks bail out. Unhooking the timer and the
            // completion handler keeps a running fade from applying a slide or restarting the
            // timer after close.
            _closed = true;
            _timer.Stop();
            _timer.Tick -= Timer_Tick;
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
