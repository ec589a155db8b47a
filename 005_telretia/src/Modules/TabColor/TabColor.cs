/*
 * Colours each open model's document tabs and floating window title bars with a hue kept apart
 * from the others, can split each tab strip into equal widths, and swaps dark tab icons for light
 * ones. Revit view activation and AvalonDock layout updates feed UpdateTabInfos, which maps each
 * expected tab title in the form "file - view" to its document's colour pair. They then queue
 * dispatcher passes that find the panes in the main window and in floating windows, and match each
 * tab's tooltip against that map. Three queue paths, for colours, widths and icons, run at
 * different dispatcher priorities and share flags under _refreshLock, so a burst of requests
 * collapses into one pass. Every change is either a local value that can be cleared or is recorded
 * in a dictionary of originals, which ResetTabColors and Shutdown use to put the UI back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using UIFramework;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Controls;
using Xceed.Wpf.AvalonDock.Layout;
using telretia.Core;
using telretia.Core.Helper.Revit;
using telretia.Core.Settings;
using Settings = telretia.Core.Settings.Settings;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using Panel = System.Windows.Controls.Panel;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using View = Autodesk.Revit.DB.View;
using Visibility = System.Windows.Visibility;

namespace telretia.Modules.TabColor;

/// <summary>
/// Static state shared by all handlers; all UI work is posted through the main window dispatcher.
/// </summary>
internal static class TabColor
{
  /// <summary>
  /// Original Source of every icon swapped to a light variant, stored once per Image so
  /// RestoreTabIcons can put the dark one back.
  /// </summary>
  private static readonly Dictionary<Image, ImageSource> _originalTabIconSources = new Dictionary<Image, ImageSource>();
  private static readonly Random _hueRandom = new Random();
  /// <summary>
  /// Hue per document, keyed by the document's hash code; used both to pick new distinct hues and
  /// to detect closed documents.
  /// </summary>
  private static readonly Dictionary<int, double> _huesByDocumentHash = new Dictionary<int, double>();
  /// <summary>
  /// Brushes derived from the hue in _huesByDocumentHash; entries are added and removed together
  /// with that dictionary.
  /// </summary>
  private static readonly Dictionary<int, TabColorPair> _colorPairsByDocumentHash = new Dictionary<int, TabColorPair>();
  /// <summary>
  /// Rebuilt on each UpdateTabInfos call; keys are titles in the "file - view" form, which tab
  /// tooltips and floating title bars are matched against.
  /// </summary>
  private static readonly Dictionary<string, DocTabInfo> _tabInfosByTitle = new Dictionary<string, DocTabInfo>();
  /// <summary>
  /// Light icon cache by URI; a null value marks a URI that failed to load, so it is not tried
  /// again.
  /// </summary>
  private static readonly Dictionary<string, ImageSource> _lightTabIconSourcesByUri = new Dictionary<string, ImageSource>();
  private static readonly object _refreshLock = new object();
  /// <summary>
  /// Titles that more than one open document produced in the current rebuild; those tabs stay
  /// uncolored.
  /// </summary>
  private static readonly HashSet<string> _ambiguousTabTitles = new HashSet<string>(StringComparer.Ordinal);
  /// <summary>
  /// _isRefreshQueued means a ProcessQueuedRefresh call is pending or running, and
  /// _refreshRequested asks it for another pass; both are read and written only under _refreshLock.
  /// </summary>
  private static bool _isRefreshQueued;
  private static bool _refreshRequested;
  private static bool _isTabWidthRefreshQueued;
  /// <summary>
  /// Original local value, or UnsetValue, of each title bar property changed by SetTracked;
  /// RestoreTitleBars puts these back and then empties the dictionary.
  /// </summary>
  private static readonly Dictionary<(DependencyObject Element, DependencyProperty Property), object> _titleBarOriginals = new Dictionary<(DependencyObject, DependencyProperty), object>();
  /// <summary>
  /// Layout roots whose Updated event is subscribed, so each one is hooked only once and can be
  /// unhooked on reset.
  /// </summary>
  private static readonly HashSet<LayoutRoot> _hookedLayouts = new HashSet<LayoutRoot>();
  /// <summary>
  /// Title of the active view's tab; null makes IsActiveTitle treat every title as active.
  /// </summary>
  private static string _activeTabTitle;

  /// <summary>
  /// While colouring is on, swaps dark icons for light ones, then forgets recorded icons that are
  /// no longer in any pane so the dictionary does not keep removed tabs; with colouring off it puts
  /// every recorded icon back.
  /// </summary>
  private static void ApplyTabIconsOnly()
  {
    if (Settings.ModuleTabColorActive.Value)
    {
      HashSet<Image> currentIcons = new HashSet<Image>();
      foreach (LayoutDocumentPaneControl pane in TabColor.GetDocumentPanes())
      {
        foreach (TabItem tab in pane.FindDescendants<TabItem>())
        {
          TabColor.UseLightThemeTabIcon(tab);
          foreach (Image icon in tab.FindDescendants<Image>().Where<Image>(image => image.Name == "mImage"))
            currentIcons.Add(icon);
        }
      }
      // ToList copies the stale keys first, because removing from the dictionary while enumerating
      // Keys would throw.
      foreach (Image staleIcon in TabColor._originalTabIconSources.Keys.Where<Image>(icon => !currentIcons.Contains(icon)).ToList<Image>())
        TabColor._originalTabIconSources.Remove(staleIcon);
    }
    else
      TabColor.RestoreTabIcons();
  }

  /// <summary>
  /// One full pass over all panes: title bars first, then for each pane the width setup, and for
  /// each tab the colour decision, with the counts logged at the end.
  /// </summary>
  private static void ApplyTabColors()
  {
    List<LayoutFloatingWindowControl> floatingWindows = new List<LayoutFloatingWindowControl>();
    List<LayoutDocumentPaneControl> documentPanes = TabColor.GetDocumentPanes(floatingWindows: floatingWindows);
    // The setting is passed in so ApplyFloatingTitleBars can also restore title bars when
    // colouring is off, since it always restores before it applies.
    int coloredTitleBars = TabColor.ApplyFloatingTitleBars(floatingWindows, Settings.ModuleTabColorActive.Value);
    int coloredTabs = 0;
    int clearedTabs = 0;
    int tabsWithoutTooltip = 0;
    int sizedTabs = 0;
    bool colorTabs = Settings.ModuleTabColorActive.Value;
    bool sizeTabs = Settings.ModuleTabWidthActive.Value;
    foreach (LayoutDocumentPaneControl documentPane in documentPanes)
    {
      // Removing before adding keeps exactly one subscription per pane however often this pass
      // runs, and leaves none when widths are off.
      documentPane.ItemContainerGenerator.ItemsChanged -= new ItemsChangedEventHandler(TabColor.HandleDocumentPaneItemsChanged);
      if (sizeTabs)
      {
        // Stretch lets the tab header content fill the fixed width set by ApplyTabWidths.
        documentPane.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        documentPane.ItemContainerGenerator.ItemsChanged += new ItemsChangedEventHandler(TabColor.HandleDocumentPaneItemsChanged);
      }
      else
        ((DependencyObject) documentPane).ClearValue(Control.HorizontalContentAlignmentProperty);
      DocumentPaneTabPanel tabPanel = documentPane.FindDescendants<DocumentPaneTabPanel>().FirstOrDefault<DocumentPaneTabPanel>();
      if (tabPanel != null)
      {
        ((FrameworkElement) tabPanel).SizeChanged -= new SizeChangedEventHandler(TabColor.HandleDocumentPaneTabPanelSizeChanged);
        if (sizeTabs)
        {
          ((FrameworkElement) tabPanel).SizeChanged += new SizeChangedEventHandler(TabColor.HandleDocumentPaneTabPanelSizeChanged);
          sizedTabs += TabColor.ApplyTabWidths(tabPanel);
        }
        else
          TabColor.ResetTabWidths(tabPanel);
      }
      // A tab is coloured only when colouring is on, it has a tooltip, and that tooltip matches a
      // known title; every other case clears any colour left from an earlier pass.
      foreach (TabItem tab in documentPane.FindDescendants<TabItem>())
      {
        if (!colorTabs)
        {
          TabColor.ClearTabColors(tab);
          ++clearedTabs;
        }
        else
        {
          string tooltipText = TabColor.GetTooltipText(tab);
          if (string.IsNullOrWhiteSpace(tooltipText))
          {
            TabColor.ClearTabColors(tab);
            ++tabsWithoutTooltip;
          }
          else
          {
            DocTabInfo tabInfo;
            // Misses include tabs with ambiguous titles, tabs of documents not in the map and tabs
            // whose tooltip text differs from GenerateTabTitle's form.
            if (!TabColor._tabInfosByTitle.TryGetValue(tooltipText, out tabInfo))
            {
              TabColor.ClearTabColors(tab);
              ++clearedTabs;
            }
            else
            {
              TabColor.ApplyColorsToTab(tab, tabInfo);
              ++coloredTabs;
            }
          }
        }
      }
    }
    Logger.Write(string.Format("Tab appearance refresh finished. Colored tabs: {0}, cleared tabs: {1}, tabs without tooltip: {2}, sized tabs: {3}, colored title bars: {4}.", coloredTabs, clearedTabs, tabsWithoutTooltip, sizedTabs, coloredTitleBars));
  }

  private static void HandleDocumentPaneTabPanelSizeChanged(
    object sender,
    SizeChangedEventArgs e)
  {
    // Changes under 0.1 DIP are ignored so that tiny size jitter, such as from re-measuring after
    // widths are set, does not queue another width pass.
    if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.1 || !(sender is DocumentPaneTabPanel tabPanel) || !Settings.ModuleTabWidthActive.Value)
      return;
    TabColor.QueueTabWidthRefresh(((DispatcherObject) tabPanel).Dispatcher);
  }

  /// <summary>
  /// Runs when tabs are added to or removed from a pane, so widths are recomputed for the new tab
  /// count.
  /// </summary>
  private static void HandleDocumentPaneItemsChanged(object sender, ItemsChangedEventArgs e)
  {
    if (!Settings.ModuleTabWidthActive.Value)
      return;
    Dispatcher windowDispatcher = TabColor.GetMainWindowDispatcher();
    if (windowDispatcher == null)
      return;
    TabColor.QueueTabWidthRefresh(windowDispatcher);
  }

  /// <summary>
  /// Width-only pass used by the queued width refresh; it leaves colours alone and always stretches
  /// content, because its caller checks the width setting first.
  /// </summary>
  private static void ApplyTabWidthsOnly()
  {
    foreach (LayoutDocumentPaneControl documentPane in TabColor.GetDocumentPanes())
    {
      documentPane.HorizontalContentAlignment = HorizontalAlignment.Stretch;
      DocumentPaneTabPanel tabPanel = documentPane.FindDescendants<DocumentPaneTabPanel>().FirstOrDefault<DocumentPaneTabPanel>();
      if (tabPanel != null)
      {
        ((FrameworkElement) tabPanel).SizeChanged -= new SizeChangedEventHandler(TabColor.HandleDocumentPaneTabPanelSizeChanged);
        ((FrameworkElement) tabPanel).SizeChanged += new SizeChangedEventHandler(TabColor.HandleDocumentPaneTabPanelSizeChanged);
        TabColor.ApplyTabWidths(tabPanel);
      }
    }
  }

  /// <summary>
  /// Splits the panel width evenly in device pixels so tab edges fall on whole pixels. Example: 500
  /// DIP wide, no margins, scale 1.5, three tabs gives floor(750) - 1 = 749 px, 249 each with
  /// remainder 2, so the tabs get 250, 250 and 249 px, set as 166.67, 166.67 and 166 DIP. Returns
  /// the number of tabs sized, or 0 when the panel has no usable width.
  /// </summary>
  private static int ApplyTabWidths(DocumentPaneTabPanel tabPanel)
  {
    double actualWidth = ((FrameworkElement) tabPanel).ActualWidth;
    if (actualWidth <= 0.0 || double.IsNaN(actualWidth) || double.IsInfinity(actualWidth))
      return 0;
    // Collapsed tabs take no space, so they are left out of the division.
    List<TabItem> visibleTabs = ((Panel) tabPanel).Children.OfType<TabItem>().Where<TabItem>(tab => tab.Visibility != Visibility.Collapsed).ToList<TabItem>();
    if (visibleTabs.Count == 0)
      return 0;
    DpiScale dpi = VisualTreeHelper.GetDpi((Visual) tabPanel);
    // A non-positive scale falls back to 1 so the pixel conversion below stays valid.
    double dpiScale = dpi.DpiScaleX > 0.0 ? dpi.DpiScaleX : 1.0;
    double horizontalMargins = visibleTabs.Sum<TabItem>(tab => tab.Margin.Left + tab.Margin.Right);
    double availableWidth = actualWidth - horizontalMargins;
    if (availableWidth <= 0.0)
      return 0;
    // One pixel is kept free so the summed tab widths stay strictly under the panel width after
    // rounding.
    int availablePixels = Math.Max(0, (int) Math.Floor(availableWidth * dpiScale) - 1);
    int baseTabPixels = availablePixels / visibleTabs.Count;
    int remainingPixels = availablePixels % visibleTabs.Count;
    // With more tabs than pixels each tab would get 0 px, so nothing is changed.
    if (baseTabPixels <= 0)
      return 0;
    for (int index = 0; index < visibleTabs.Count; ++index)
    {
      TabItem element = visibleTabs[index];
      // The remainder pixels go one each to the first tabs.
      int tabPixels = baseTabPixels + (index < remainingPixels ? 1 : 0);
      // Clearing the min and max limits lets the explicit Width take effect.
      element.MinWidth = 0.0;
      element.MaxWidth = double.PositiveInfinity;
      element.Width = (double) tabPixels / dpiScale;
    }
    ((UIElement) tabPanel).InvalidateMeasure();
    ((UIElement) tabPanel).InvalidateArrange();
    return visibleTabs.Count;
  }

  /// <summary>
  /// Finds the tab's "mImage" icon and, if its source URI ends in "_dark.png", swaps in the
  /// "_light.png" file beside it; for example "Foo_dark.png" becomes "Foo_light.png".
  /// </summary>
  private static void UseLightThemeTabIcon(TabItem tab)
  {
    Image icon = tab.FindDescendants<Image>().FirstOrDefault<Image>(image => image.Name == "mImage");
    if (icon?.Source == null)
      return;
    string uriString = icon.Source.ToString();
    if (string.IsNullOrWhiteSpace(uriString) || !uriString.EndsWith("_dark.png", StringComparison.OrdinalIgnoreCase))
      return;
    string lightSourceUri = uriString.Substring(0, uriString.Length - "_dark.png".Length) + "_light.png";
    ImageSource lightSource = TabColor.GetOrCreateLightTabIconSource(lightSourceUri);
    // Skips when loading failed or the icon already shows the light image, so the original stored
    // below is never the light one.
    if (lightSource == null || (object) icon.Source == (object) lightSource)
      return;
    // Only the first source seen is stored, which keeps the true original across repeated passes.
    if (!TabColor._originalTabIconSources.ContainsKey(icon))
      TabColor._originalTabIconSources.Add(icon, icon.Source);
    // SetCurrentValue changes the shown value without replacing a binding or style on Source.
    icon.SetCurrentValue(Image.SourceProperty, lightSource);
  }

  /// <summary>
  /// Returns the cached light image, or null when this URI failed before or fails now.
  /// </summary>
  private static ImageSource GetOrCreateLightTabIconSource(string lightSourceUri)
  {
    ImageSource imageSource;
    if (TabColor._lightTabIconSourcesByUri.TryGetValue(lightSourceUri, out imageSource))
      return imageSource;
    try
    {
      BitmapImage lightSource = new BitmapImage();
      lightSource.BeginInit();
      lightSource.UriSource = new Uri(lightSourceUri, UriKind.Absolute);
      // OnLoad reads the file during EndInit, so a missing file throws inside this try; Freeze
      // makes the shared image usable from any thread.
      lightSource.CacheOption = BitmapCacheOption.OnLoad;
      lightSource.EndInit();
      lightSource.Freeze();
      TabColor._lightTabIconSourcesByUri.Add(lightSourceUri, lightSource);
      return lightSource;
    }
    catch (Exception ex)
    {
      // Caching null makes later calls return at the TryGetValue above instead of retrying.
      TabColor._lightTabIconSourcesByUri[lightSourceUri] = null;
      Logger.Write("Light tab icon loading failed. Source: '" + lightSourceUri + "'. The original icon will be retained; this source will not be retried until runtime restart.", LogLevel.Warning);
      Logger.Write(ex, LogLevel.Warning);
      return null;
    }
  }

  /// <summary>
  /// Tooltip text is the key into _tabInfosByTitle. String tooltips, ToolTip controls with content
  /// and any other object are all reduced to trimmed text, and a missing tooltip gives an empty
  /// string.
  /// </summary>
  private static string GetTooltipText(TabItem tab)
  {
    if (tab.ToolTip == null)
      return string.Empty;
    if (tab.ToolTip is string toolTipText)
      return toolTipText.Trim();
    return tab.ToolTip is ToolTip toolTip && toolTip.Content != null ? toolTip.Content.ToString().Trim() : tab.ToolTip.ToString().Trim();
  }

  /// <summary>
  /// Uses the strong colour only for the selected tab of the active view and the pale colour
  /// otherwise; each property is assigned only when the brush differs, which avoids needless
  /// invalidation.
  /// </summary>
  private static void ApplyColorsToTab(TabItem tab, DocTabInfo tabInfo)
  {
    TabColorPair tabColorPair = tabInfo.TabColorPair;
    bool isActive = tab.IsSelected && TabColor.IsActiveTitle(tabInfo.TabTitle);
    Brush background = isActive ? tabColorPair.ActiveBrush : tabColorPair.InactiveBrush;
    Brush foreground = isActive ? tabColorPair.ActiveForegroundBrush : tabColorPair.InactiveForegroundBrush;
    if (tab.Background != background)
      tab.Background = background;
    if (tab.Foreground == foreground)
      return;
    tab.Foreground = foreground;
  }

  /// <summary>
  /// Picks a hue far from all hues in use. The first document gets a random hue; after that, 360
  /// candidates spaced one degree apart from a random offset are scored by their distance to the
  /// nearest existing hue, and one is chosen at random from those close to the best.
  /// </summary>
  private static double GetBestDistinctHue()
  {
    if (TabColor._huesByDocumentHash.Count == 0)
      return TabColor._hueRandom.NextDouble() * 360.0;
    double hueOffset = TabColor._hueRandom.NextDouble();
    List<(double Hue, double MinimumDistance)> candidates = new List<(double, double)>(360);
    for (int index = 0; index < 360; ++index)
    {
      double hue = hueOffset + (double) index;
      candidates.Add((hue, TabColor._huesByDocumentHash.Values.Min<double>(existingHue => TabColor.GetHueDistance(hue, existingHue))));
    }
    double bestDistance = candidates.Max(candidate => candidate.MinimumDistance);
    // The bar is half the best distance but at least 45, capped at the best. Example: with one hue
    // in use the best is 180 and the bar is 90, so any hue 90 or more away qualifies; with a best
    // of 20 the bar is 20 and only the best candidates remain. The list below is never empty,
    // because the best candidate always meets the bar.
    double requiredDistance = Math.Min(bestDistance, Math.Max(bestDistance * 0.5, 45.0));
    List<double> suitableHues = candidates.Where(candidate => candidate.MinimumDistance >= requiredDistance).Select(candidate => candidate.Hue).ToList<double>();
    return suitableHues[TabColor._hueRandom.Next(suitableHues.Count)];
  }

  /// <summary>
  /// Distance around the colour wheel: hues 350 and 10 are 20 apart, not 340.
  /// </summary>
  private static double GetHueDistance(double hue1, double hue2)
  {
    double difference = Math.Abs(hue1 - hue2);
    return Math.Min(difference, 360.0 - difference);
  }

  /// <summary>
  /// Strong colour for the active tab and pale for the others, each with black or white text chosen
  /// by luminance. Example: hue 0 gives strong RGB(226, 54, 54) with white text and pale RGB(227,
  /// 181, 181).
  /// </summary>
  internal static TabColorPair CreateTabColorPair(double hue)
  {
    Color strongColor = TabColor.CreateColorFromHsl(hue, 0.75, 0.55);
    Color paleColor = TabColor.CreateColorFromHsl(hue, 0.45, 0.80);
    Brush strongForegroundBrush = TabColor.GetForegroundBrush(strongColor);
    Brush paleForegroundBrush = TabColor.GetForegroundBrush(paleColor);
    return new TabColorPair(strongColor, paleColor, strongForegroundBrush, paleForegroundBrush);
  }

  /// <summary>
  /// HSL to RGB conversion. Chroma comes from lightness and saturation, the sixty-degree sector
  /// decides which channel gets chroma and which gets the secondary value, and lightnessMatch lifts
  /// all three. Example: hue 0, s 0.75, l 0.55 gives chroma 0.675 and match 0.2125, so RGB(226, 54,
  /// 54).
  /// </summary>
  private static Color CreateColorFromHsl(double hue, double saturation, double lightness)
  {
    hue %= 360.0;
    saturation = Math.Max(0.0, Math.Min(1.0, saturation));
    lightness = Math.Max(0.0, Math.Min(1.0, lightness));
    double chroma = (1.0 - Math.Abs(2.0 * lightness - 1.0)) * saturation;
    double sector = hue / 60.0;
    // The secondary value is 0 where the hue is a multiple of 120 and equals chroma at odd
    // multiples of 60.
    double secondary = chroma * (1.0 - Math.Abs(sector % 2.0 - 1.0));
    double red = 0.0;
    double green = 0.0;
    double blue = 0.0;
    if (sector >= 0.0 && sector < 1.0)
    {
      red = chroma;
      green = secondary;
    }
    else if (sector >= 1.0 && sector < 2.0)
    {
      red = secondary;
      green = chroma;
    }
    else if (sector >= 2.0 && sector < 3.0)
    {
      green = chroma;
      blue = secondary;
    }
    else if (sector >= 3.0 && sector < 4.0)
    {
      green = secondary;
      blue = chroma;
    }
    else if (sector >= 4.0 && sector < 5.0)
    {
      red = secondary;
      blue = chroma;
    }
    else
    {
      // Sector 5 up to 6, hues 300 up to 360, lands in this branch.
      red = chroma;
      blue = secondary;
    }
    // Adding this to each channel brings the colour to the requested lightness.
    double lightnessMatch = lightness - chroma / 2.0;
    byte r = (byte) Math.Round((red + lightnessMatch) * 255.0);
    byte g = (byte) Math.Round((green + lightnessMatch) * 255.0);
    byte b = (byte) Math.Round((blue + lightnessMatch) * 255.0);
    return Color.FromRgb(r, g, b);
  }

  /// <summary>
  /// Dark backgrounds get white text and light ones get black.
  /// </summary>
  private static Brush GetForegroundBrush(Color backgroundColor)
  {
    return !TabColor.IsDarkColor(backgroundColor) ? Brushes.Black : Brushes.White;
  }

  /// <summary>
  /// Threshold of 0.45 on relative luminance; the strong hue-0 colour above scores about 0.19, so
  /// it gets white text.
  /// </summary>
  private static bool IsDarkColor(Color color) => TabColor.GetRelativeLuminance(color) < 0.45;

  /// <summary>
  /// Relative luminance from linearized channels, weighted by the eye's sensitivity to red, green
  /// and blue.
  /// </summary>
  private static double GetRelativeLuminance(Color color)
  {
    double red = TabColor.ConvertSrgbChannel(color.R);
    double green = TabColor.ConvertSrgbChannel(color.G);
    double blue = TabColor.ConvertSrgbChannel(color.B);
    return 0.2126 * red + 0.7152 * green + 0.0722 * blue;
  }

  /// <summary>
  /// Undoes sRGB gamma: small values scale linearly, and the rest follow the 2.4 power curve.
  /// </summary>
  private static double ConvertSrgbChannel(byte channel)
  {
    double normalized = (double) channel / (double) byte.MaxValue;
    return normalized <= 0.03928 ? normalized / 12.92 : Math.Pow((normalized + 0.055) / 1.055, 2.4);
  }

  /// <summary>
  /// Rebuilds titles from the globally tracked document and view when colouring is on, then queues
  /// colour and icon passes. The passes run even when colouring is off, so that they clear colours
  /// and restore icons.
  /// </summary>
  internal static void RefreshCurrentContext()
  {
    if (Settings.ModuleTabColorActive.Value && Globals.CurrentDocument != null && Globals.CurrentView != null)
      TabColor.UpdateTabInfos(Globals.CurrentDocument, Globals.CurrentView);
    Dispatcher windowDispatcher = TabColor.GetMainWindowDispatcher();
    if (windowDispatcher == null)
      return;
    TabColor.QueueTabColorRefresh(windowDispatcher);
    TabColor.QueueTabIconRefresh(windowDispatcher);
  }

  /// <summary>
  /// Undoes all UI changes, then drops colour data, the icon cache and the queue flags so a later
  /// start begins fresh; the flags are reset under the lock because the queue methods read them
  /// there.
  /// </summary>
  internal static void Shutdown()
  {
    TabColor.ResetTabColors();
    TabColor._huesByDocumentHash.Clear();
    TabColor._colorPairsByDocumentHash.Clear();
    TabColor._lightTabIconSourcesByUri.Clear();
    lock (TabColor._refreshLock)
    {
      TabColor._isRefreshQueued = false;
      TabColor._refreshRequested = false;
      TabColor._isTabWidthRefreshQueued = false;
    }
  }

  /// <summary>
  /// Entry point for Revit's view-activated event. Failed activations and missing documents are
  /// ignored, and title data is rebuilt before the refresh is queued so the pass sees the new
  /// active view.
  /// </summary>
  public static void HandleViewActivated(ViewActivatedEventArgs e)
  {
    if (e == null || e.Document == null || e.Status != RevitAPIEventStatus.Succeeded)
      return;
    try
    {
      Dispatcher dispatcher = TabColor.GetMainWindowDispatcher();
      if (dispatcher == null)
      {
        Logger.Write("Main window dispatcher is null.", LogLevel.Debug);
      }
      else
      {
        if (Settings.ModuleTabColorActive.Value)
          TabColor.UpdateTabInfos(e.Document, e.CurrentActiveView);
        TabColor.QueueTabColorRefresh(dispatcher);
        TabColor.QueueTabIconRefresh(dispatcher);
        Logger.Write("Tab color and icon refresh requested after view activation.", LogLevel.Debug);
      }
    }
    catch (Exception ex)
    {
      Logger.Write(ex, LogLevel.Error);
    }
  }

  /// <summary>
  /// Null when the main window is not available, in which case callers skip queuing.
  /// </summary>
  private static Dispatcher GetMainWindowDispatcher()
  {
    Window mainWnd = MainWindow.getMainWnd();
    return mainWnd == null ? null : mainWnd.Dispatcher;
  }

  /// <summary>
  /// Coalesces requests: only the first one, while none is pending, posts ProcessQueuedRefresh, and
  /// later ones just set _refreshRequested. BeginInvoke is called outside the lock.
  /// </summary>
  private static void QueueTabColorRefresh(Dispatcher dispatcher)
  {
    bool shouldQueue = false;
    lock (TabColor._refreshLock)
    {
      TabColor._refreshRequested = true;
      if (!TabColor._isRefreshQueued)
      {
        TabColor._isRefreshQueued = true;
        shouldQueue = true;
      }
    }
    if (!shouldQueue)
      return;
    dispatcher.BeginInvoke(new Action(TabColor.ProcessQueuedRefresh), DispatcherPriority.DataBind);
  }

  /// <summary>
  /// At most one width pass is pending; requests made while one is pending are dropped, because
  /// that pass reads the current sizes anyway.
  /// </summary>
  private static void QueueTabWidthRefresh(Dispatcher dispatcher)
  {
    lock (TabColor._refreshLock)
    {
      if (TabColor._isTabWidthRefreshQueued)
        return;
      TabColor._isTabWidthRefreshQueued = true;
    }
    // Loaded priority runs after layout, so ActualWidth values reflect the current tab strip.
    dispatcher.BeginInvoke(new Action(TabColor.ProcessQueuedTabWidthRefresh), DispatcherPriority.Loaded);
  }

  /// <summary>
  /// The flag is cleared before the work, so width changes made during the pass can queue a new
  /// one.
  /// </summary>
  private static void ProcessQueuedTabWidthRefresh()
  {
    if (!TelretiaRuntime.IsActive)
      return;
    lock (TabColor._refreshLock)
      TabColor._isTabWidthRefreshQueued = false;
    if (!Settings.ModuleTabWidthActive.Value)
      return;
    try
    {
      TabColor.ApplyTabWidthsOnly();
    }
    catch (Exception ex)
    {
      Logger.Write(ex, LogLevel.Error);
    }
  }

  /// <summary>
  /// Loops until no request arrived during the last pass: it clears the request flag, runs the
  /// pass, then checks again under the lock. Clearing _isRefreshQueued and breaking in the same
  /// locked block means a concurrent request either sets _refreshRequested before the check or sees
  /// nothing queued and posts a new call.
  /// </summary>
  private static void ProcessQueuedRefresh()
  {
    if (!TelretiaRuntime.IsActive)
      return;
    try
    {
      while (true)
      {
        lock (TabColor._refreshLock)
          TabColor._refreshRequested = false;
        TabColor.ApplyTabColors();
        lock (TabColor._refreshLock)
        {
          if (!TabColor._refreshRequested)
          {
            TabColor._isRefreshQueued = false;
            break;
          }
        }
      }
    }
    catch (Exception ex)
    {
      // On failure both flags are cleared, so later requests post a fresh call instead of waiting
      // on one that has ended.
      lock (TabColor._refreshLock)
      {
        TabColor._isRefreshQueued = false;
        TabColor._refreshRequested = false;
      }
      Logger.Write(ex, LogLevel.Error);
    }
  }

  /// <summary>
  /// Posts an icon pass at ContextIdle, after pending layout and input; unlike colour passes, these
  /// are not coalesced.
  /// </summary>
  private static void QueueTabIconRefresh(Dispatcher dispatcher)
  {
    void RefreshIconsIfIdle()
    {
      if (!TelretiaRuntime.IsActive)
        return;
      try
      {
        TabColor.ApplyTabIconsOnly();
      }
      catch (Exception ex)
      {
        Logger.Write(ex, LogLevel.Error);
      }
    }

    dispatcher.BeginInvoke(new Action(RefreshIconsIfIdle), DispatcherPriority.ContextIdle);
  }

  /// <summary>
  /// Unhooks layouts first and calls GetDocumentPanes with hookLayouts false, so the reset itself
  /// does not subscribe again. It then clears local width and colour values, restores icons and
  /// title bars, and empties the title map.
  /// </summary>
  private static void ResetTabColors()
  {
    TabColor.UnhookLayouts();
    int resetColors = 0;
    int resetWidths = 0;
    foreach (LayoutDocumentPaneControl documentPane in TabColor.GetDocumentPanes(false))
    {
      documentPane.ItemContainerGenerator.ItemsChanged -= new ItemsChangedEventHandler(TabColor.HandleDocumentPaneItemsChanged);
      // Only a local value is cleared, so alignment set by styles stays.
      if (((DependencyObject) documentPane).ReadLocalValue(Control.HorizontalContentAlignmentProperty) != DependencyProperty.UnsetValue)
        ((DependencyObject) documentPane).ClearValue(Control.HorizontalContentAlignmentProperty);
      DocumentPaneTabPanel tabPanel = documentPane.FindDescendants<DocumentPaneTabPanel>().FirstOrDefault<DocumentPaneTabPanel>();
      if (tabPanel != null)
      {
        ((FrameworkElement) tabPanel).SizeChanged -= new SizeChangedEventHandler(TabColor.HandleDocumentPaneTabPanelSizeChanged);
        resetWidths += TabColor.ResetTabWidths(tabPanel);
      }
      foreach (TabItem tab in documentPane.FindDescendants<TabItem>())
      {
        TabColor.ClearTabColors(tab);
        ++resetColors;
      }
    }
    TabColor.RestoreTabIcons();
    TabColor.RestoreTitleBars();
    TabColor._tabInfosByTitle.Clear();
    Logger.Write($"Tab appearance reset finished. Reset colors: {resetColors}, reset widths: {resetWidths}.");
  }

  /// <summary>
  /// Clears widths on every child, not only visible tab items, and returns the count for logging.
  /// </summary>
  private static int ResetTabWidths(DocumentPaneTabPanel tabPanel)
  {
    List<FrameworkElement> tabs = ((Panel) tabPanel).Children.OfType<FrameworkElement>().ToList<FrameworkElement>();
    foreach (FrameworkElement tab in tabs)
      TabColor.ClearTabWidthValues(tab);
    ((UIElement) tabPanel).InvalidateMeasure();
    ((UIElement) tabPanel).InvalidateArrange();
    return tabs.Count;
  }

  private static void ClearTabWidthValues(FrameworkElement tab)
  {
    if (tab.ReadLocalValue(FrameworkElement.WidthProperty) != DependencyProperty.UnsetValue)
      tab.ClearValue(FrameworkElement.WidthProperty);
    if (tab.ReadLocalValue(FrameworkElement.MinWidthProperty) != DependencyProperty.UnsetValue)
      tab.ClearValue(FrameworkElement.MinWidthProperty);
    if (tab.ReadLocalValue(FrameworkElement.MaxWidthProperty) == DependencyProperty.UnsetValue)
      return;
    tab.ClearValue(FrameworkElement.MaxWidthProperty);
  }

  /// <summary>
  /// Clearing local values lets the tab's style decide its colours again.
  /// </summary>
  private static void ClearTabColors(TabItem tab)
  {
    if (tab.ReadLocalValue(Control.BackgroundProperty) != DependencyProperty.UnsetValue)
      tab.ClearValue(Control.BackgroundProperty);
    if (tab.ReadLocalValue(Control.ForegroundProperty) == DependencyProperty.UnsetValue)
      return;
    tab.ClearValue(Control.ForegroundProperty);
  }

  /// <summary>
  /// Uses SetCurrentValue, as the swap did, so any binding on Source stays in place.
  /// </summary>
  private static void RestoreTabIcons()
  {
    foreach (KeyValuePair<Image, ImageSource> tabIconSource in TabColor._originalTabIconSources)
      tabIconSource.Key.SetCurrentValue(Image.SourceProperty, tabIconSource.Value);
    TabColor._originalTabIconSources.Clear();
  }

  /// <summary>
  /// Rebuilds the title map from scratch. It records the active tab title, drops data for documents
  /// no longer open, gives new documents a hue, then adds a title for each open view and for each
  /// sheet that shows one. Linked documents are excluded.
  /// </summary>
  private static void UpdateTabInfos(Document activeDocument, View activeView)
  {
    TabColor._tabInfosByTitle.Clear();
    TabColor._ambiguousTabTitles.Clear();
    TabColor._activeTabTitle = activeView != null ? TabColor.GenerateTabTitle(activeDocument, activeView) : null;
    List<Document> openDocuments = activeDocument.Application.Documents.Cast<Document>().Where<Document>(document => !document.IsLinked).ToList<Document>();
    // Runs before hues are assigned, so hues of closed documents no longer push new hues away.
    TabColor.RemoveClosedDocumentColorData(openDocuments);
    TabColor.EnsureColorPairsForOpenDocuments(openDocuments);
    foreach (Document document in openDocuments)
      TabColor.AddOpenViewsForDocument(document, activeDocument, activeView);
    Logger.Write($"Tab info update finished. Known tab titles: {TabColor._tabInfosByTitle.Count}.");
  }

  private static void RemoveClosedDocumentColorData(List<Document> openDocuments)
  {
    // The hash code is the document identity used in all the colour dictionaries.
    HashSet<int> openDocumentHashes = openDocuments.Select<Document, int>(document => document.GetHashCode()).ToHashSet<int>();
    List<int> closedDocumentHashes = TabColor._huesByDocumentHash.Keys.Where<int>(documentHash => !openDocumentHashes.Contains(documentHash)).ToList<int>();
    foreach (int documentHash in closedDocumentHashes)
    {
      TabColor._huesByDocumentHash.Remove(documentHash);
      TabColor._colorPairsByDocumentHash.Remove(documentHash);
      TabColor.RemoveTabInfosForDocumentHash(documentHash);
      Logger.Write($"Removed color data for closed document hash '{documentHash}'.");
    }
  }

  /// <summary>
  /// Each new hue is stored before the next document is handled, so documents opened together still
  /// get hues spread apart from each other.
  /// </summary>
  private static void EnsureColorPairsForOpenDocuments(List<Document> openDocuments)
  {
    foreach (Document openDocument in openDocuments)
    {
      int hashCode = openDocument.GetHashCode();
      // A missing entry in either dictionary regenerates both, which keeps them in step.
      if (!TabColor._huesByDocumentHash.ContainsKey(hashCode) || !TabColor._colorPairsByDocumentHash.ContainsKey(hashCode))
      {
        double bestDistinctHue = TabColor.GetBestDistinctHue();
        TabColorPair colorPair = TabColor.CreateTabColorPair(bestDistinctHue);
        TabColor._huesByDocumentHash[hashCode] = bestDistinctHue;
        TabColor._colorPairsByDocumentHash[hashCode] = colorPair;
        Logger.Write($"Created color pair for open document hash '{hashCode}' and hue {bestDistinctHue:F1}.");
      }
    }
  }

  /// <summary>
  /// Adds titles for the document's open views, and each sheet that shows one of those views gets
  /// the same colour too. Documents without a hue or colour pair are logged and skipped.
  /// </summary>
  private static void AddOpenViewsForDocument(
    Document document,
    Document activeDocument,
    View activeView)
  {
    int hashCode = document.GetHashCode();
    double hue;
    if (!TabColor._huesByDocumentHash.TryGetValue(hashCode, out hue))
    {
      Logger.Write($"Missing hue for document hash '{hashCode}'.");
    }
    else
    {
      TabColorPair colorPair;
      if (!TabColor._colorPairsByDocumentHash.TryGetValue(hashCode, out colorPair))
      {
        Logger.Write($"Missing color pair for document hash '{hashCode}'.");
      }
      else
      {
        UIDocument uiDocument = new UIDocument(document);
        List<View> openViews = new List<View>();
        foreach (UIView uiView in uiDocument.GetOpenUIViews())
        {
          if (!(document.GetElement(uiView.ViewId) is View element))
            Logger.Write($"Open UIView '{uiView.ViewId.ToLongValue()}' has no valid DB view.");
          else
            openViews.Add(element);
        }
        // Maps a view id to the sheets whose viewports show it. The collector runs only when some
        // open view is not a sheet; otherwise an empty lookup is used. Indexing a lookup with a
        // missing key yields an empty sequence.
        ILookup<long, ElementId> sheetIdsByViewId = openViews.Any<View>(view => !(view is ViewSheet)) ? new FilteredElementCollector(document).OfClass(typeof (Viewport)).Cast<Viewport>().ToLookup<Viewport, long, ElementId>(viewport => viewport.ViewId.ToLongValue(), viewport => viewport.SheetId) : Enumerable.Empty<Viewport>().ToLookup<Viewport, long, ElementId>(viewport => 0L, viewport => viewport.SheetId);
        foreach (View view in openViews)
        {
          TabColor.AddTabInfo(document, view, hashCode, hue, colorPair);
          // Only views that are not sheets get their sheets added.
          if (!(view is ViewSheet))
          {
            foreach (ElementId sheetId in sheetIdsByViewId[view.Id.ToLongValue()])
            {
              if (document.GetElement(sheetId) is ViewSheet sheet)
                TabColor.AddTabInfo(document, (View) sheet, hashCode, hue, colorPair);
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// The same title twice from one document is ignored. From a different document the title is
  /// dropped and marked ambiguous, so neither document colours it and later adds of that title
  /// return early.
  /// </summary>
  private static void AddTabInfo(
    Document document,
    View view,
    int documentHash,
    double hue,
    TabColorPair colorPair)
  {
    string tabTitle = TabColor.GenerateTabTitle(document, view);
    if (TabColor._ambiguousTabTitles.Contains(tabTitle))
      return;
    DocTabInfo existingTabInfo;
    if (TabColor._tabInfosByTitle.TryGetValue(tabTitle, out existingTabInfo))
    {
      if (existingTabInfo.DocumentHash == documentHash)
        return;
      TabColor._tabInfosByTitle.Remove(tabTitle);
      TabColor._ambiguousTabTitles.Add(tabTitle);
      Logger.Write("Tab title '" + tabTitle + "' belongs to more than one open document; these tabs stay uncolored.");
    }
    else
      TabColor._tabInfosByTitle.Add(tabTitle, new DocTabInfo(documentHash, tabTitle, hue, colorPair));
  }

  /// <summary>
  /// Builds "file name - view title", using the document title when PathName has no file name, for
  /// example for an unsaved model. Example: Tower.rvt with the view "Level 1" gives "Tower.rvt -
  /// Level 1".
  /// </summary>
  private static string GenerateTabTitle(Document document, View view)
  {
    string fileName = System.IO.Path.GetFileName(document.PathName);
    if (string.IsNullOrEmpty(fileName))
      fileName = document.Title;
    string title = view.Title;
    string tabTitle = $"{fileName} - {title}";
    Logger.Write($"{document.GetHashCode()} -> {tabTitle}");
    return tabTitle;
  }

  /// <summary>
  /// Removes every title owned by a closed document, and logs only when something was removed.
  /// </summary>
  private static void RemoveTabInfosForDocumentHash(int documentHash)
  {
    List<string> titles = TabColor._tabInfosByTitle.Where<KeyValuePair<string, DocTabInfo>>(pair => pair.Value.DocumentHash == documentHash).Select<KeyValuePair<string, DocTabInfo>, string>(pair => pair.Key).ToList<string>();
    foreach (string key in titles)
      TabColor._tabInfosByTitle.Remove(key);
    if (titles.Count <= 0)
      return;
    Logger.Write($"Removed tab info entries for document hash '{documentHash}': {titles.Count}.");
  }

  /// <summary>
  /// Always restores title bars from earlier passes first, so windows that changed or no longer
  /// match go back to normal; returns the number of title bars coloured.
  /// </summary>
  private static int ApplyFloatingTitleBars(
    List<LayoutFloatingWindowControl> floatingWindows,
    bool colorTabs)
  {
    TabColor.RestoreTitleBars();
    if (!colorTabs)
      return 0;
    int floatingTitleBars = 0;
    foreach (LayoutFloatingWindowControl floatingWindow in floatingWindows)
    {
      // The title text block is the first one whose trimmed text is a known title.
      TextBlock textBlock = floatingWindow.FindDescendants<TextBlock>().FirstOrDefault<TextBlock>(text =>
      {
        string title = text.Text;
        return title != null && TabColor._tabInfosByTitle.ContainsKey(title.Trim());
      });
      if (textBlock != null)
      {
        FrameworkElement titleBar = TabColor.FindTitleBar((DependencyObject) textBlock, (Window) floatingWindow);
        if (titleBar != null)
        {
          TabColorPair tabColorPair = TabColor._tabInfosByTitle[textBlock.Text.Trim()].TabColorPair;
          bool isActive = TabColor.IsActiveTitle(textBlock.Text.Trim());
          // The background property depends on the element type, because Panel, Border and Control
          // each define their own.
          TabColor.SetTracked((DependencyObject) titleBar, titleBar is Panel ? Panel.BackgroundProperty : (titleBar is Border ? Border.BackgroundProperty : Control.BackgroundProperty), isActive ? tabColorPair.ActiveBrush : tabColorPair.InactiveBrush);
          TabColor.SetTracked((DependencyObject) textBlock, TextBlock.ForegroundProperty, isActive ? tabColorPair.ActiveForegroundBrush : tabColorPair.InactiveForegroundBrush);
          ++floatingTitleBars;
        }
      }
    }
    return floatingTitleBars;
  }

  /// <summary>
  /// Walks up from the title text toward the window and keeps the outermost Border, Panel or
  /// Control that is at least 60% of the window's width. It stops at an element taller than 80 DIP,
  /// treating that as beyond the title bar. Example: a window 400 wide needs an element 240 or
  /// wider. Returns null if none qualifies.
  /// </summary>
  private static FrameworkElement FindTitleBar(DependencyObject title, Window window)
  {
    double minimumWidth = window.ActualWidth * 0.6;
    FrameworkElement titleBar = null;
    for (DependencyObject parent = VisualTreeHelper.GetParent(title); parent != null && parent != window; parent = VisualTreeHelper.GetParent(parent))
    {
      if (parent is FrameworkElement frameworkElement && (frameworkElement is Border || frameworkElement is Panel || frameworkElement is Control))
      {
        if (frameworkElement.ActualHeight > 80.0)
          break;
        if (frameworkElement.ActualWidth >= minimumWidth)
          titleBar = frameworkElement;
      }
    }
    return titleBar;
  }

  /// <summary>
  /// With no known active title, every title counts as active.
  /// </summary>
  private static bool IsActiveTitle(string title)
  {
    return TabColor._activeTabTitle == null || string.Equals(title, TabColor._activeTabTitle, StringComparison.Ordinal);
  }

  /// <summary>
  /// Stores the element's original local value only on the first change, so repeated passes keep
  /// the true original rather than a brush set earlier.
  /// </summary>
  private static void SetTracked(
    DependencyObject element,
    DependencyProperty property,
    object value)
  {
    ValueTuple<DependencyObject, DependencyProperty> key = new ValueTuple<DependencyObject, DependencyProperty>(element, property);
    if (!TabColor._titleBarOriginals.ContainsKey(key))
      TabColor._titleBarOriginals[key] = element.ReadLocalValue(property);
    element.SetValue(property, value);
  }

  private static void RestoreTitleBars()
  {
    foreach (KeyValuePair<(DependencyObject Element, DependencyProperty Property), object> titleBarOriginal in TabColor._titleBarOriginals)
    {
      try
      {
        // UnsetValue means there was no local value, so clearing brings back the style's value.
        if (titleBarOriginal.Value == DependencyProperty.UnsetValue)
          titleBarOriginal.Key.Element.ClearValue(titleBarOriginal.Key.Property);
        else
          titleBarOriginal.Key.Element.SetValue(titleBarOriginal.Key.Property, titleBarOriginal.Value);
      }
      catch (Exception ex)
      {
        // A failure on one entry is logged and the remaining entries are still restored.
        Logger.Write(ex, LogLevel.Debug);
      }
    }
    TabColor._titleBarOriginals.Clear();
  }

  /// <summary>
  /// Returns document panes from the main window and from every floating window of each
  /// DockingManager found. Floating windows are also handed back through the optional list, and
  /// layouts are hooked unless hookLayouts is false.
  /// </summary>
  private static List<LayoutDocumentPaneControl> GetDocumentPanes(
    bool hookLayouts = true,
    List<LayoutFloatingWindowControl> floatingWindows = null)
  {
    List<LayoutDocumentPaneControl> panes = new List<LayoutDocumentPaneControl>();
    Window mainWnd = MainWindow.getMainWnd();
    if (mainWnd == null)
      return panes;
    List<DockingManager> managers = new List<DockingManager>();
    TabColor.CollectPanes((DependencyObject) mainWnd, panes, managers);
    foreach (DockingManager dockingManager in managers)
    {
      if (hookLayouts)
        TabColor.HookLayout(dockingManager.Layout);
      foreach (LayoutFloatingWindowControl floatingWindow in dockingManager.FloatingWindows)
      {
        floatingWindows?.Add(floatingWindow);
        // Floating windows are separate windows, so their panes are collected by walking each one;
        // no manager list is passed for them.
        TabColor.CollectPanes((DependencyObject) floatingWindow, panes, null);
      }
    }
    return panes;
  }

  /// <summary>
  /// Iterative depth-first walk of the visual tree; descent stops at a document pane, so panes are
  /// not searched for nested panes.
  /// </summary>
  private static void CollectPanes(
    DependencyObject root,
    List<LayoutDocumentPaneControl> panes,
    List<DockingManager> managers)
  {
    Stack<DependencyObject> pending = new Stack<DependencyObject>();
    pending.Push(root);
    while (pending.Count > 0)
    {
      DependencyObject current = pending.Pop();
      if (current is LayoutDocumentPaneControl documentPaneControl)
      {
        panes.Add(documentPaneControl);
      }
      else
      {
        if (current is DockingManager dockingManager)
          managers?.Add(dockingManager);
        int childrenCount = VisualTreeHelper.GetChildrenCount(current);
        // Children are pushed in reverse so they pop in visual order.
        for (int childIndex = childrenCount - 1; childIndex >= 0; --childIndex)
          pending.Push(VisualTreeHelper.GetChild(current, childIndex));
      }
    }
  }

  private static void HookLayout(LayoutRoot layout)
  {
    // HashSet.Add returns false for a layout that is already hooked, which prevents a second
    // subscription.
    if (layout == null || !TabColor._hookedLayouts.Add(layout))
      return;
    layout.Updated += new EventHandler(TabColor.HandleLayoutUpdated);
  }

  private static void UnhookLayouts()
  {
    foreach (LayoutRoot hookedLayout in TabColor._hookedLayouts)
      hookedLayout.Updated -= new EventHandler(TabColor.HandleLayoutUpdated);
    TabColor._hookedLayouts.Clear();
  }

  /// <summary>
  /// Any layout update triggers all three refreshes; the work is deferred to ContextIdle so it runs
  /// after the layout change has settled.
  /// </summary>
  private static void HandleLayoutUpdated(object sender, EventArgs e)
  {
    if (!TelretiaRuntime.IsActive)
      return;
    Dispatcher windowDispatcher = TabColor.GetMainWindowDispatcher();
    if (windowDispatcher == null)
      return;

    void ProcessIfIdle()
    {
      // The runtime state is checked again, because it may have stopped between posting and
      // running.
      if (!TelretiaRuntime.IsActive)
        return;
      TabColor.QueueTabColorRefresh(windowDispatcher);
      TabColor.QueueTabIconRefresh(windowDispatcher);
      if (Settings.ModuleTabWidthActive.Value)
        TabColor.QueueTabWidthRefresh(windowDispatcher);
    }

    windowDispatcher.BeginInvoke(new Action(ProcessIfIdle), DispatcherPriority.ContextIdle);
  }
}
