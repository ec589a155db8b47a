/*
 * Draws a progress bar whose track is split into coloured phase columns with hover tooltips.
 * OnApplyTemplate replaces the track's content with stacked layers: a faded background of all
 * phases, the clipping indicator holding a full-width fill, a thin marker and a transparent
 * tooltip layer on top. UpdatePhases rebuilds the columns through AddPhase, and size changes only
 * move the marker.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using telretia.Core;

namespace telretia.Modules.LRPS.Windows;

/// <summary>
/// Provides visual feedback during the process of applying parameter values.
/// </summary>
public sealed class LrpsPhaseProgressBar : ProgressBar
{
  private Grid? _track;
  private Grid? _background;
  private Grid? _tooltips;
  private Border? _indicator;
  private Border? _marker;

  public override void OnApplyTemplate()
  {
    // Detaching from the previous template's parts keeps a re-applied template from leaving
    // duplicate handlers behind.
    if (_background is not null) _background.BeginAnimation(OpacityProperty, null);
    if (_track is not null) _track.SizeChanged -= OnProgressSizeChanged;
    if (_indicator is not null) _indicator.SizeChanged -= OnProgressSizeChanged;
    _track = null;
    _indicator = null;

    base.OnApplyTemplate();
    _track = GetTemplateChild("PART_Track") as Grid;
    _indicator = GetTemplateChild("PART_Indicator") as Border;

    if (_track is null || _indicator is null) return;

    _track.Children.Clear();
    _background = new Grid() { Name = "PhaseBackground", IsHitTestVisible = false };
    _tooltips = new Grid() { Name = "PhaseTooltips", Background = Brushes.Transparent };
    _marker = new()
    {
      Name = "ProgressMarker",
      Width = 2,
      Background = Brushes.Black,
      HorizontalAlignment = HorizontalAlignment.Left,
      IsHitTestVisible = false,
      SnapsToDevicePixels = true,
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

    // Value changes resize the indicator and reach the marker through SizeChanged, so they need no
    // rebuild; a tooltip matters only in indeterminate mode, where it labels the single phase.
    if (e.Property == IsIndeterminateProperty || (e.Property == ToolTipProperty && IsIndeterminate))
      UpdatePhases();
  }

  private void UpdatePhases()
  {
    if (_track is null || _indicator is null) return;

    // Stopping the animation first lets the local opacity set below take effect instead of the
    // animated value.
    _background!.BeginAnimation(OpacityProperty, null);
    _background.Children.Clear();
    _background.ColumnDefinitions.Clear();
    _tooltips!.Children.Clear();
    _tooltips.ColumnDefinitions.Clear();

    Grid fill = new() { Name = "PhaseFill", HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false };
    // Sizing the fill to the whole track keeps its columns aligned with the background's, while
    // the clipping indicator reveals only the completed part in phase colours.
    fill.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = _track });
    _indicator.Child = fill;
    _indicator.Opacity = IsIndeterminate ? 0 : 1;
    _background.Opacity = 0.25;

    if (IsIndeterminate)
    {
      // One column fills the whole track whatever its width, and a string ToolTip set on the bar
      // overrides the busy label.
      LrpsProgressPhase phase = new(0, 100, "LRPS_ProgressBusy", 0x5B9BD5);
      AddPhase(phase, fill, ToolTip as string ?? i18n.GetString(phase.LabelKey));
      _background.BeginAnimation(OpacityProperty, new DoubleAnimation(0.25, 0.65, TimeSpan.FromMilliseconds(700)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
    }
    else
    {
      foreach (LrpsProgressPhase phase in LrpsApplyProgress.Phases)
        AddPhase(phase, fill, i18n.GetString(phase.LabelKey));
    }
    UpdateMarker();
  }

  private void OnProgressSizeChanged(object sender, SizeChangedEventArgs e)
  {
    UpdateMarker();
  }

  private void UpdateMarker()
  {
    if (_track is null || _indicator is null || _marker is null) return;
    _marker.Visibility = IsIndeterminate ? Visibility.Hidden : Visibility.Visible;

    // Centres the 2-wide marker on the fill's edge and keeps it inside the track: on a 200-wide
    // track, indicator 100 gives 99, indicator 0 clamps to 0, and indicator 200 gives 198.
    double left = Math.Max(0, Math.Min(
      _indicator.ActualWidth - _marker.Width / 2,
      _track.ActualWidth - _marker.Width));
    _marker.Margin = new(left, 0, 0, 0);
  }

  private void AddPhase(LrpsProgressPhase phase, Grid fill, string label)
  {
    // The tooltip grid gains one column per call, so its count is the next index; phases after the
    // first get a 1-unit left gap.
    int column = _tooltips!.ColumnDefinitions.Count;
    // Star widths are relative, so each phase takes its End minus Start as a share of all phases'
    // spans.
    GridLength width = new(phase.End - phase.Start, GridUnitType.Star);

    _background!.ColumnDefinitions.Add(new() { Width = width });
    fill.ColumnDefinitions.Add(new() { Width = width });
    _tooltips.ColumnDefinitions.Add(new() { Width = width });
    // Color holds red, green and blue in its low three bytes: 0x123456 gives 0x12, 0x34 and 0x56.
    SolidColorBrush phaseBrush = new SolidColorBrush(Color.FromRgb((byte)(phase.Color >> 16), (byte)(phase.Color >> 8), (byte)phase.Color));
    phaseBrush.Freeze();

    Border background = new() { Background = phaseBrush, Margin = new(column == 0 ? 0 : 1, 0, 0, 0) };
    Border fillSegment = new() { Background = phaseBrush, Margin = background.Margin };
    Border tooltip = new() { Background = Brushes.Transparent, ToolTip = label };
    ToolTipService.SetInitialShowDelay(tooltip, 200);
    ToolTipService.SetShowDuration(tooltip, 20000);
    Grid.SetColumn(background, column);
    Grid.SetColumn(fillSegment, column);
    Grid.SetColumn(tooltip, column);
    _background.Children.Add(background);
    fill.Children.Add(fillSegment);
    _tooltips.Children.Add(tooltip);
  }
}
