/*
 * Lets the user pick a colour by hue, saturation and value (HSV), starting from a caller-supplied
 * colour, and exposes the result in SelectedColor. The three HSV fields are the real state: the
 * mouse handlers write them from pointer positions, and every change then flows through
 * UpdateHueRectangle, UpdateSelectedColor and UpdateMarkers to refresh the brushes and marker
 * positions. Drawing waits for Loaded, because marker placement depends on the laid-out sizes of
 * ColorArea and HueArea. The caller reads DialogResult to tell OK from Cancel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace telretia.Modules.DocumentEditHistory.Windows
{
    public partial class DocumentEditHistoryColorPickerWindow : Window
    {
        /// <summary>
        /// Set on button-down and cleared on button-up, so MouseMove only changes the colour during
        /// a drag that began in the same area.
        /// </summary>
        private bool _isDraggingColor;
        private bool _isDraggingHue;
        /// <summary>
        /// Hue is in degrees, 0 to 360, while saturation and value run from 0 to 1; SelectedColor
        /// is always recomputed from these three.
        /// </summary>
        private double _hue;
        private double _saturation;
        private double _value;

        /// <summary>
        /// Cancel does not restore this, so after a cancelled drag it still holds the dragged
        /// colour; only DialogResult tells the outcome.
        /// </summary>
        public Color SelectedColor { get; private set; }

        internal DocumentEditHistoryColorPickerWindow(Color initialColor)
        {
            InitializeComponent();
            SelectedColor = initialColor;
            // For greys the hue comes out as 0, so the hue marker starts at the top of the bar.
            ConvertRgbToHsv(initialColor, out _hue, out _saturation, out _value);
            Loaded += Window_Loaded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs before UpdateSelectedColor overwrites SelectedColor with the rounded HSV
            // round-trip, so the Initial swatch shows the caller's exact colour.
            InitialColorPreview.Background = new SolidColorBrush(SelectedColor);
            HueBarRectangle.Fill = CreateHueBrush();
            UpdateHueRectangle();
            UpdateSelectedColor();
            UpdateMarkers();
        }

        private void ColorArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingColor = true;
            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving when the pointer
            // leaves the area, and the clamping keeps those positions on the field's edge.
            ColorArea.CaptureMouse();
            UpdateColorSelection(e.GetPosition(ColorArea));
        }

        /// <summary>
        /// The markers are placed in pixels from ActualWidth and ActualHeight, so they must be
        /// moved again whenever either area is resized.
        /// </summary>
        private void ColorFields_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMarkers();
        }

        private void ColorArea_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDraggingColor)
            {
                UpdateColorSelection(e.GetPosition(ColorArea));
            }
        }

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

        private void UpdateColorSelection(Point point)
        {
            // Max(1, …) avoids dividing by zero before layout has run. For example, with width 200
            // and X 50, saturation becomes 0.25, and Y 0 gives value 1.
            var width = Math.Max(1, ColorArea.ActualWidth);
            var height = Math.Max(1, ColorArea.ActualHeight);
            _saturation = Clamp(point.X / width, 0, 1);
            _value = Clamp(1 - (point.Y / height), 0, 1);
            UpdateSelectedColor();
            UpdateMarkers();
        }

        private void UpdateHueSelection(Point point)
        {
            // Top maps to 0° and bottom to 360°, matching CreateHueBrush. For example, with height
            // 220 and Y 110, the hue becomes 180.
            var height = Math.Max(1, HueArea.ActualHeight);
            _hue = Clamp(point.Y / height, 0, 1) * 360;
            UpdateHueRectangle();
            UpdateSelectedColor();
            UpdateMarkers();
        }

        private void UpdateHueRectangle()
        {
            // Only the fully saturated, full-value hue is drawn here; the white and black gradient
            // overlays in the field supply the saturation and value.
            HueRectangle.Fill = new SolidColorBrush(ConvertHsvToRgb(_hue, 1, 1));
        }

        private void UpdateSelectedColor()
        {
            SelectedColor = ConvertHsvToRgb(_hue, _saturation, _value);
            SelectedColorPreview.Background = new SolidColorBrush(SelectedColor);
        }

        private void UpdateMarkers()
        {
            var width = Math.Max(1, ColorArea.ActualWidth);
            var height = Math.Max(1, ColorArea.ActualHeight);
            var hueHeight = Math.Max(1, HueArea.ActualHeight);

            // Subtracting half the marker size centres each marker on its point rather than
            // placing its top-left corner there.
            Canvas.SetLeft(ColorMarker, (_saturation * width) - (ColorMarker.Width / 2));
            Canvas.SetTop(ColorMarker, ((1 - _value) * height) - (ColorMarker.Height / 2));

            // The 30-wide marker starts left of the bar so it overhangs both edges.
            Canvas.SetLeft(HueMarker, -2);
            Canvas.SetTop(HueMarker, ((_hue / 360) * hueHeight) - (HueMarker.Height / 2));
        }

        private LinearGradientBrush CreateHueBrush()
        {
            // Seven stops 60° apart run top to bottom, and both ends are red, because 0° and 360°
            // convert to the same colour.
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                GradientStops =
                {
                    new GradientStop(ConvertHsvToRgb(0, 1, 1), 0),
                    new GradientStop(ConvertHsvToRgb(60, 1, 1), 1.0 / 6),
                    new GradientStop(ConvertHsvToRgb(120, 1, 1), 2.0 / 6),
                    new GradientStop(ConvertHsvToRgb(180, 1, 1), 3.0 / 6),
                    new GradientStop(ConvertHsvToRgb(240, 1, 1), 4.0 / 6),
                    new GradientStop(ConvertHsvToRgb(300, 1, 1), 5.0 / 6),
                    new GradientStop(ConvertHsvToRgb(360, 1, 1), 1)
                }
            };
        }

        /// <summary>
        /// Uses the sector method: chroma is the strongest channel, secondaryColor is the middle
        /// one, and match lifts all three. For example, hue 90 with s = 1 and v = 1 gives segment
        /// 1.5 and secondary 0.5, so the result is (128, 255, 0). Hue 360 gives segment 6, which
        /// falls into the else branch and yields pure red.
        /// </summary>
        private static Color ConvertHsvToRgb(double hue, double saturation, double value)
        {
            hue = Clamp(hue, 0, 360);
            saturation = Clamp(saturation, 0, 1);
            value = Clamp(value, 0, 1);

            var chroma = value * saturation;
            var hueSegment = hue / 60;
            var secondaryColor = chroma * (1 - Math.Abs((hueSegment % 2) - 1));
            var match = value - chroma;

            double red = 0;
            double green = 0;
            double blue = 0;
            if (hueSegment < 1)
            {
                red = chroma;
                green = secondaryColor;
            }
            else if (hueSegment < 2)
            {
                red = secondaryColor;
                green = chroma;
            }
            else if (hueSegment < 3)
            {
                green = chroma;
                blue = secondaryColor;
            }
            else if (hueSegment < 4)
            {
                green = secondaryColor;
                blue = chroma;
            }
            else if (hueSegment < 5)
            {
                red = secondaryColor;
                blue = chroma;
            }
            else
            {
                red = chroma;
                blue = secondaryColor;
            }

            return Color.FromRgb(
                ToByte((red + match) * 255),
                ToByte((green + match) * 255),
                ToByte((blue + match) * 255));
        }

        /// <summary>
        /// The 0.000001 tolerances treat near-equal channels as equal, so greys get hue 0.
        /// </summary>
        private static void ConvertRgbToHsv(Color color, out double hue, out double saturation, out double value)
        {
            var red = color.R / 255.0;
            var green = color.G / 255.0;
            var blue = color.B / 255.0;
            var maximum = Math.Max(red, Math.Max(green, blue));
            var minimum = Math.Min(red, Math.Min(green, blue));
            var chroma = maximum - minimum;

            if (chroma <= 0.000001)
            {
                hue = 0;
            }
            else if (Math.Abs(maximum - red) <= 0.000001)
            {
                // In C#, % keeps the sign of its left operand, so this can be negative. For
                // example, (255, 0, 255) gives -1 % 6 = -1, or -60°, which the check below turns
                // into 300°.
                hue = 60 * (((green - blue) / chroma) % 6);
            }
            else if (Math.Abs(maximum - green) <= 0.000001)
            {
                hue = 60 * (((blue - red) / chroma) + 2);
            }
            else
            {
                hue = 60 * (((red - green) / chroma) + 4);
            }

            if (hue < 0)
            {
                hue += 360;
            }

            // Black has a maximum of 0, so its saturation is set to 0 instead of dividing by zero.
            saturation = maximum <= 0.000001 ? 0 : chroma / maximum;
            value = maximum;
        }

        private static byte ToByte(double value)
        {
            // The value is clamped before the cast, so an out-of-range value cannot wrap around.
            return (byte)Math.Round(Clamp(value, 0, 255));
        }

        private static double Clamp(double value, double minimum, double maximum)
        {
            if (value < minimum)
            {
                return minimum;
            }

            if (value > maximum)
            {
                return maximum;
            }

            return value;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true is how the caller of ShowDialog learns that
            // SelectedColor was confirmed.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // IsCancel also routes the Esc key here.
            DialogResult = false;
            Close();
        }
    }
}
