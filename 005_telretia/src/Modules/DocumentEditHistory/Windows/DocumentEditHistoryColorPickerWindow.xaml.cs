/*
 * Modal color picker that keeps hue (0 to 360), saturation and value (0 to 1) as its state and
 * derives SelectedColor from them. Dragging in the square sets saturation from x and value from y,
 * and dragging in the vertical bar sets hue from y. Every change recolors the square's base,
 * recomputes SelectedColor and moves both markers. The constructor converts the initial color to
 * HSV, but brushes and markers are applied on Loaded, once layout has given the fields real sizes.
 * OK and Cancel only set DialogResult and close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using telretia.Core.Autodesk;
using telretia.Core.Autodesk.Themes;
using telretia.Core.Helper.Logging;

namespace telretia.Modules.DocumentEditHistory.Windows
{
    public partial class DocumentEditHistoryColorPickerWindow : Window
    {
        private bool _isDraggingColor;
        private bool _isDraggingHue;
        private double _hue;
        private double _saturation;
        private double _value;

        /// <summary>
        /// Holds the last picked color even after Cancel, so it means something only when
        /// ShowDialog returns true. After Loaded it is always opaque, because the conversion back
        /// from HSV uses FromRgb.
        /// </summary>
        public Color SelectedColor { get; private set; }

        internal DocumentEditHistoryColorPickerWindow(Color initialColor)
        {
            InitializeComponent();

            SelectedColor = initialColor;
            ConvertRgbToHsv(initialColor, out _hue, out _saturation, out _value);

            Loaded += Window_Loaded;
        }

        /// <summary>
        /// The initial preview must be painted before UpdateSelectedColor overwrites SelectedColor
        /// with the HSV round trip, which drops alpha and can shift a component by rounding.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            InitialColorPreview.Background = new SolidColorBrush(SelectedColor);
            HueBarRectangle.Fill = CreateHueBrush();

            UpdateHueRectangle();
            UpdateSelectedColor();
            UpdateMarkers();
        }

        /// <summary>
        /// Capturing the mouse keeps move and release events arriving while the pointer is outside
        /// the square; the clamps turn outside positions into edge values.
        /// </summary>
        private void ColorArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingColor = true;
            ColorArea.CaptureMouse();
            UpdateColorSelection(e.GetPosition(ColorArea));
        }

        private void ColorFields_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Re-position the markers when the dialog is resized so the cursors stay on
            // the colour fields instead of drifting to the previous layout's coordinates.
            UpdateMarkers();
        }

        private void ColorArea_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDraggingColor)
            {
                UpdateColorSelection(e.GetPosition(ColorArea));
            }
        }

        /// <summary>
        /// The release point is applied as well, so the final position counts even if no move event
        /// followed the last drag step.
        /// </summary>
        private void ColorArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDraggingColor = false;
            ColorArea.ReleaseMouseCapture();
            UpdateColorSelection(e.GetPosition(ColorArea));
        }

        private void HueArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingHue = true;
            HueArea.CaptureMouse();
            UpdateHueSelection(e.GetPosition(HueArea));
        }

        private void HueArea_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDraggingHue)
            {
                UpdateHueSelection(e.GetPosition(HueArea));
            }
        }

        private void HueArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDraggingHue = false;
            HueArea.ReleaseMouseCapture();
            UpdateHueSelection(e.GetPosition(HueArea));
        }

        /// <summary>
        /// The 1.0 floor avoids dividing by a zero size before layout. Example: point (150, 60) in
        /// a 300×240 square gives saturation 0.5 and value 1 − 0.25 = 0.75.
        /// </summary>
        private void UpdateColorSelection(Point point)
        {
            double width = Math.Max(1.0, ColorArea.ActualWidth);
            double height = Math.Max(1.0, ColorArea.ActualHeight);

            _saturation = Clamp(point.X / width, 0.0, 1.0);
            _value = Clamp(1.0 - (point.Y / height), 0.0, 1.0);

            UpdateSelectedColor();
            UpdateMarkers();
        }

        private void UpdateHueSelection(Point point)
        {
            double height = Math.Max(1.0, HueArea.ActualHeight);
            // The top of the bar is hue 0 and the bottom is 360: y 80 of 240 gives 120, pure
            // green.
            _hue = Clamp(point.Y / height, 0.0, 1.0) * 360.0;

            UpdateHueRectangle();
            UpdateSelectedColor();
            UpdateMarkers();
        }

        private void UpdateHueRectangle()
        {
            // Fills only the pure hue at full saturation and value; the white and black gradients
            // layered over it in XAML produce the rest of the square.
            HueRectangle.Fill = new SolidColorBrush(ConvertHsvToRgb(_hue, 1.0, 1.0));
        }

        private void UpdateSelectedColor()
        {
            SelectedColor = ConvertHsvToRgb(_hue, _saturation, _value);
            SelectedColorPreview.Background = new SolidColorBrush(SelectedColor);
        }

        /// <summary>
        /// Centers each marker on its value by subtracting half its size. The hue marker is 26 wide
        /// over a bar 22 wide inside its 24-wide bordered column, so a left of −2 centers it.
        /// </summary>
        private void UpdateMarkers()
        {
            double colorWidth = Math.Max(1.0, ColorArea.ActualWidth);
            double colorHeight = Math.Max(1.0, ColorArea.ActualHeight);
            double hueHeight = Math.Max(1.0, HueArea.ActualHeight);

            Canvas.SetLeft(ColorMarker, (_saturation * colorWidth) - (ColorMarker.Width / 2.0));
            Canvas.SetTop(ColorMarker, ((1.0 - _value) * colorHeight) - (ColorMarker.Height / 2.0));

            Canvas.SetLeft(HueMarker, -2);
            Canvas.SetTop(HueMarker, ((_hue / 360.0) * hueHeight) - (HueMarker.Height / 2.0));
        }

        /// <summary>
        /// Places a stop every 60° from top to bottom, matching the y-to-hue mapping in
        /// UpdateHueSelection. The 360° stop converts to red again, so the bar starts and ends red.
        /// </summary>
        private LinearGradientBrush CreateHueBrush()
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0.0, 0.0),
                EndPoint = new Point(0.0, 1.0)
            };

            brush.GradientStops.Add(new GradientStop(ConvertHsvToRgb(0.0, 1.0, 1.0), 0.0));
            brush.GradientStops.Add(new GradientStop(ConvertHsvToRgb(60.0, 1.0, 1.0), 1.0 / 6.0));
            brush.GradientStops.Add(new GradientStop(ConvertHsvToRgb(120.0, 1.0, 1.0), 2.0 / 6.0));
            brush.GradientStops.Add(new GradientStop(ConvertHsvToRgb(180.0, 1.0, 1.0), 3.0 / 6.0));
            brush.GradientStops.Add(new GradientStop(ConvertHsvToRgb(240.0, 1.0, 1.0), 4.0 / 6.0));
            brush.GradientStops.Add(new GradientStop(ConvertHsvToRgb(300.0, 1.0, 1.0), 5.0 / 6.0));
            brush.GradientStops.Add(new GradientStop(ConvertHsvToRgb(360.0, 1.0, 1.0), 1.0));

            return brush;
        }

        /// <summary>
        /// Chroma is value times saturation, x is the middle component, and match lifts all three
        /// components to the right brightness. Example: hue 210, saturation 0.5 and value 0.8 give
        /// chroma 0.4, huePrime 3.5, x 0.2 and match 0.4. That takes the fourth branch and yields
        /// RGB (102, 153, 204).
        /// </summary>
        private static Color ConvertHsvToRgb(double hue, double saturation, double value)
        {
            hue = Clamp(hue, 0.0, 360.0);
            saturation = Clamp(saturation, 0.0, 1.0);
            value = Clamp(value, 0.0, 1.0);

            double chroma = value * saturation;
            double huePrime = hue / 60.0;
            double x = chroma * (1.0 - Math.Abs((huePrime % 2.0) - 1.0));
            double match = value - chroma;

            double red = 0.0;
            double green = 0.0;
            double blue = 0.0;

            if (huePrime < 1.0)
            {
                red = chroma;
                green = x;
            }
            else if (huePrime < 2.0)
            {
                red = x;
                green = chroma;
            }
            else if (huePrime < 3.0)
            {
                green = chroma;
                blue = x;
            }
            else if (huePrime < 4.0)
            {
                green = x;
                blue = chroma;
            }
            else if (huePrime < 5.0)
            {
                red = x;
                blue = chroma;
            }
            else
            {
                // Hue 360 lands here with huePrime 6, where x is 0, so it yields red just as hue 0
                // does.
                red = chroma;
                blue = x;
            }

            return Color.FromRgb(
                ToByte((red + match) * 255.0),
                ToByte((green + match) * 255.0),
                ToByte((blue + match) * 255.0));
        }

        private static void ConvertRgbToHsv(Color color, out double hue, out double saturation, out double value)
        {
            double red = color.R / 255.0;
            double green = color.G / 255.0;
            double blue = color.B / 255.0;

            double max = Math.Max(red, Math.Max(green, blue));
            double min = Math.Min(red, Math.Min(green, blue));
            double delta = max - min;

            // Grays have no hue and are given 0.
            if (delta <= 0.000001)
            {
                hue = 0.0;
            }
            else if (Math.Abs(max - red) <= 0.000001)
            {
                // The remainder can be negative and is corrected below: magenta (255, 0, 255)
                // gives (0 − 1) % 6 = −1, which is hue −60 and then 300.
                hue = 60.0 * (((green - blue) / delta) % 6.0);
            }
            else if (Math.Abs(max - green) <= 0.000001)
            {
                hue = 60.0 * (((blue - red) / delta) + 2.0);
            }
            else
            {
                hue = 60.0 * (((red - green) / delta) + 4.0);
            }

            if (hue < 0.0)
            {
                hue += 360.0;
            }

            // Black gets saturation 0 instead of a division by zero.
            saturation = max <= 0.000001 ? 0.0 : delta / max;
            value = max;
        }

        private static byte ToByte(double value)
        {
            // Clamps, then rounds: 254.6 becomes 255 and −3 becomes 0.
            return (byte)Math.Round(Clamp(value, 0.0, 255.0));
        }

        private static double Clamp(double value, double minimum, double maximum)
        {
            return Math.Min(Math.Max(value, minimum), maximum);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
