/*
 * Draws the progress bar as coloured phase bands instead of one solid fill. Each time the template
 * is applied, the track's children are rebuilt into four layers, in this order: faint background
 * bands, the clipped indicator holding full-strength bands, a thin position marker, and
 * transparent tooltip cells. UpdatePhases fills those layers with the same star-sized columns, so
 * every band lines up across layers. The ProgressBar base sizes the indicator from Value, and the
 * marker follows the indicator's width through SizeChanged. In indeterminate mode a single busy
 * band pulses instead.
 */
using telretia.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace telretia.Modules.LRPS.Windows
{
    public sealed class LrpsPhaseProgressBar : ProgressBar
    {
        private Grid _track, _background, _tooltips;
        private Border _indicator, _marker;

        /// <summary>
        /// Stops the animation and detaches handlers from any earlier template's parts, so elements
        /// that are no longer shown stop driving UpdateMarker.
        /// </summary>
        public override void OnApplyTemplate()
        {
            if (_background != null)
            {
                _background.BeginAnimation(UIElement.OpacityProperty, null);
            }

            if (_track != null)
            {
                _track.SizeChanged -= OnProgressSizeChanged;
            }

            if (_indicator != null)
            {
                _indicator.SizeChanged -= OnProgressSizeChanged;
            }

            _track = null;
            _indicator = null;

            base.OnApplyTemplate();
            _track = GetTemplateChild("PART_Track") as Grid;
            _indicator = GetTemplateChild("PART_Indicator") as Border;
            if (_track == null || _indicator == null) return;

            // The layers are added in z-order. The tooltip grid comes last and has a transparent,
            // hit-testable background, so it receives hover over the whole bar while the layers
            // under it ignore hits.
            _track.Children.Clear();
            _background = new Grid { Name = "PhaseBackground", IsHitTestVisible = false };
            _tooltips = new Grid { Name = "PhaseTooltips", Background = Brushes.Transparent };
            _marker = new Border
            {
                Name = "ProgressMarker",
                Width = 2,
                Background = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };

            _indicator.Background = Brushes.Transparent;
            _indicator.ClipToBounds = true;
            _track.Children.Add(_background);
            _track.Children.Add(_indicator);
            _track.Children.Add(_marker);
            _track.Children.Add(_tooltips);
            _track.SizeChanged += OnProgressSizeChanged;
            _indicator.SizeChanged += OnProgressSizeChanged;
            UpdatePhases();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // A ToolTip change only matters while indeterminate, because only the busy band uses
            // ToolTip as its label.
            if (e.Property == IsIndeterminateProperty
                || (e.Property == ToolTipProperty && IsIndeterminate)) UpdatePhases();
        }

        private void UpdatePhases()
        {
            if (_track == null || _indicator == null) return;
            // Clearing the animation first lets the local Opacity set below take effect, because a
            // running animation overrides local values.
            _background.BeginAnimation(UIElement.OpacityProperty, null);
            _background.Children.Clear();
            _background.ColumnDefinitions.Clear();
            _tooltips.Children.Clear();
            _tooltips.ColumnDefinitions.Clear();
            var fill = new Grid { Name = "PhaseFill", HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false };
            // The fill is always as wide as the track, so its columns match the background
            // columns. The clipped indicator shows only the part of the fill up to the current
            // progress.
            fill.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = _track });
            _indicator.Child = fill;
            // In indeterminate mode the fill is hidden, so only the pulsing background band is
            // visible.
            _indicator.Opacity = IsIndeterminate ? 0 : 1;
            // Backgrounds are in relation to bar fills: 1/4.
            _background.Opacity = 1.0 / 4.0;

            if (IsIndeterminate)
            {
                var phase = new LrpsProgressPhase(0, 100, "LRPS_ProgressBusy", 6003669u);
                AddPhase(
                    phase,
                    fill,
                    ToolTip as string ?? i18n.GetString(phase.LabelKey));
                // Pulses between 0.25 and 0.65 opacity over 700 ms. It reverses and repeats until
                // the next UpdatePhases or template change clears it.
                _background.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
                    0.25,
                    0.65,
                    TimeSpan.FromMilliseconds(700))
                {
                    AutoReverse = true,
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                });
            }
            else
            {
                foreach (var phase in LrpsApplyProgress.Phases) AddPhase(
                    phase,
                    fill,
                    i18n.GetString(phase.LabelKey));
            }
            UpdateMarker();
        }

        private void OnProgressSizeChanged(object sender, SizeChangedEventArgs e) => UpdateMarker();

        private void UpdateMarker()
        {
            if (_track == null || _indicator == null || _marker == null) return;
            _marker.Visibility = IsIndeterminate ? Visibility.Collapsed : Visibility.Visible;
            // Centres the 2-px marker on the indicator's right edge, kept within the track. For a
            // 200-px track: an indicator of 100 gives min(99, 198) = 99, an indicator of 0 gives
            // max(0, -1) = 0, and an indicator of 200 gives 198.
            var width = Math.Max(0, Math.Min(_indicator.ActualWidth - _marker.Width / 2, _track.ActualWidth - _marker.Width));
            _marker.Margin = new Thickness(width, 0, 0, 0);
        }

        private void AddPhase(LrpsProgressPhase phase, Grid fill, string label)
        {
            // The column count before adding this phase is its zero-based column index, so phases
            // appear in the order they are added.
            var index = _tooltips.ColumnDefinitions.Count;
            // Star widths are proportional to each phase's span. For example, phases 0–20 and
            // 20–100 give 20* and 80*, a 1:4 split in all three grids.
            var width = new GridLength(phase.End - phase.Start, GridUnitType.Star);
            _background.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            fill.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            _tooltips.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            // Every band except the first gets a 1-px left gap, which shows as a separator between
            // phases.
            var margin = new Thickness(index == 0 ? 0 : 1, 0, 0, 0);
            // Unpacks a 0xRRGGBB value, ignoring bits above 24.
            var brush = new SolidColorBrush(Color.FromRgb(
                (byte)((phase.Color >> 16) & 0xff),
                (byte)((phase.Color >> 8) & 0xff),
                (byte)(phase.Color & 0xff)));
            // The frozen brush is shared by both the faint band and the active band.
            brush.Freeze();
            var band = new Border { Background = brush, Margin = margin };
            var activeBand = new Border { Background = brush, Margin = margin };
            var tooltip = new Border { Background = Brushes.Transparent, ToolTip = label };
            ToolTipService.SetInitialShowDelay(tooltip, 200);
            ToolTipService.SetShowDuration(tooltip, 20000);
            Grid.SetColumn(band, index);
            Grid.SetColumn(activeBand, index);
            Grid.SetColumn(tooltip, index);
            _background.Children.Add(band);
            fill.Children.Add(activeBand);
            _tooltips.Children.Add(tooltip);
        }
    }
}
