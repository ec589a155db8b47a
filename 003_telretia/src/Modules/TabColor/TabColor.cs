/*
 * Gives each open project document its own tab color and keeps every document tab, and every
 * floating window title bar, in step with the active view, while optionally stretching tabs to
 * fill the tab strip. Revit view activation and AvalonDock layout updates rebuild a title-keyed
 * map of tab info, with a hue and color pair per document. They then queue work on the main window
 * dispatcher: a color and width pass at DataBind priority, a width-only pass at Loaded and an
 * icon-only pass at ContextIdle. Lock-guarded flags merge bursts of requests into one pending
 * pass. Every changed value is recorded or cleared so that Shutdown can restore tabs, icons, title
 * bars, widths and event handlers.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using telretia.Core;
using telretia.Core.Helper.Revit;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Controls;
using Xceed.Wpf.AvalonDock.Layout;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;

namespace telretia.Modules.TabColor;

// Colored tabs per document and change color based on activation state
internal static partial class TabColor
{
    // Keeps every original TabItem icon source untouched instead of permanently replacing the dark source.
    private static readonly Dictionary<Image, ImageSource> _originalTabIconSources = new();
    /// <summary>
    /// Shared random source for both the random start offset of the hue scan and the pick among
    /// equally distinct hues.
    /// </summary>
    private static readonly Random _hueRandom = new();
    /// <summary>
    /// Hue in degrees per open document, keyed by the Document hash code; entries are dropped once
    /// that hash no longer appears among the open documents.
    /// </summary>
    private static readonly Dictionary<int, double> _huesByDocumentHash = new();
    /// <summary>
    /// Prebuilt brushes per document, kept under the same keys as the hue map; UpdateTabInfos only
    /// uses a document when both maps hold its key.
    /// </summary>
    private static readonly Dictionary<int, TabColorPair> _colorPairsByDocumentHash = new();
    // Maps the rendered tab title to the document and view metadata used to color it.
    private static readonly Dictionary<string, DocTabInfo> _tabInfosByTitle = new();
    /// <summary>
    /// Light icon per computed light URI; a null value marks a load that failed, so that URI is
    /// never loaded again while the caches live.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> _lightTabIconSourcesByUri = new();
    // Coalesces bursts from Revit and AvalonDock layout events into the UI dispatcher queue, including width recalculation.
    private static readonly object _refreshLock = new();
    /// <summary>
    /// Titles seen for more than one document during the last UpdateTabInfos; they are blocked from
    /// the title map until the next rebuild clears this set.
    /// </summary>
    private static readonly HashSet<string> _ambiguousTabTitles =
        new(StringComparer.Ordinal);
    /// <summary>
    /// First local value of each title-bar property before it was changed, or
    /// DependencyProperty.UnsetValue when it had none, so the restore step can clear the value
    /// instead of setting it.
    /// </summary>
    private static readonly Dictionary<(DependencyObject Element, DependencyProperty Property), object?>
        _titleBarOriginals = [];
    /// <summary>
    /// Layouts whose Updated event already points at HandleLayoutUpdated; the set keeps each layout
    /// from being subscribed twice.
    /// </summary>
    private static readonly HashSet<LayoutRoot> _hookedLayouts = [];
    /// <summary>
    /// True while a color pass sits in the dispatcher queue or is running, so further requests only
    /// set _refreshRequested.
    /// </summary>
    private static bool _isRefreshQueued;
    private static bool _refreshRequested;
    private static bool _isTabWidthRefreshQueued;
    /// <summary>
    /// Title of the active view's tab; null makes IsActiveTitle treat every title as active.
    /// </summary>
    private static string? _activeTabTitle;

    /// <summary>
    /// Icon-only pass: when coloring is on, it swaps every default dark tab icon for its light
    /// variant; when coloring is off, it puts back every recorded original icon.
    /// </summary>
    private static void ApplyTabIconsOnly()
    {
        if (!Core.Settings.Settings.ModuleTabColorActive.Value)
        {
            RestoreTabIcons();
            return;
        }

        var currentIcons = new HashSet<Image>();
        foreach (var pane in GetDocumentPanes())
        {
            foreach (var tab in pane.FindDescendants<TabItem>())
            {
                UseLightThemeTabIcon(tab);

                foreach (var icon in tab.FindDescendants<Image>()
                             .Where(image => image.Name == "mImage"))
                    currentIcons.Add(icon);
            }
        }

        // Drops the recorded originals of icons that AvalonDock has removed from the tree, so the
        // map does not keep stale Image elements alive and restore only touches live icons.
        foreach (var icon in _originalTabIconSources.Keys
                     .Where(icon => !currentIcons.Contains(icon))
                     .ToList())
            _originalTabIconSources.Remove(icon);
    }

    /// <summary>
    /// Main pass. For every document pane it sets or clears the stretch layout and width handlers,
    /// then colors each tab whose trimmed tooltip exactly matches a key built by GenerateTabTitle.
    /// Tabs with no tooltip, an unknown title or coloring turned off get their local colors
    /// cleared, so a stale color can never outlive a closed view.
    /// </summary>
    private static void ApplyTabColors()
    {
        var floatingWindows = new List<LayoutFloatingWindowControl>();
        var panes = GetDocumentPanes(floatingWindows: floatingWindows);
        var coloredTitleBars = ApplyFloatingTitleBars(floatingWindows, Core.Settings.Settings.ModuleTabColorActive.Value);
        var coloredTabs = 0;
        var clearedTabs = 0;
        var noTooltipTabs = 0;
        var widthResizedTabPanels = 0;
        var colorTabs = Core.Settings.Settings.ModuleTabColorActive.Value;
        var resizeTabs = Core.Settings.Settings.ModuleTabWidthActive.Value;
        foreach (var pane in panes)
        {
            // The handler is removed before it may be added again, so repeated passes over the
            // same pane never stack subscriptions.
            pane.ItemContainerGenerator.ItemsChanged -= HandleDocumentPaneItemsChanged;

            if (resizeTabs)
            {
                // Stretch tab containers across the enlarged tab strip, so header context menus also cover empty tab-strip space.
                pane.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                pane.ItemContainerGenerator.ItemsChanged += HandleDocumentPaneItemsChanged;
            }
            else
            {
                pane.ClearValue(System.Windows.Controls.Control.HorizontalContentAlignmentProperty);
            }

            var tabPanel = pane.FindDescendants<DocumentPaneTabPanel>()
                .FirstOrDefault();
            if (tabPanel != null)
            {
                tabPanel.SizeChanged -= HandleDocumentPaneTabPanelSizeChanged;
                if (resizeTabs)
                {
                    // Resizing is intentionally driven by AvalonDock's own tab-strip width changes.
                    tabPanel.SizeChanged += HandleDocumentPaneTabPanelSizeChanged;
                    widthResizedTabPanels += ApplyTabWidths(tabPanel);
                }
                else
                {
                    ResetTabWidths(tabPanel);
                }
            }

            // Tabs are found anew on every pass because AvalonDock can recreate TabItems, and a
            // recreated tab carries no local colors.
            foreach (var tab in pane.FindDescendants<TabItem>())
            {
                if (!colorTabs)
                {
                    ClearTabColors(tab);
                    clearedTabs++;
                    continue;
                }

                // The tooltip text is the lookup key and must equal the "document - view" string
                // from GenerateTabTitle, compared without ignoring case.
                var tooltipText = GetTooltipText(tab);
                if (string.IsNullOrWhiteSpace(tooltipText))
                {
                    ClearTabColors(tab);
                    noTooltipTabs++;
                    continue;
                }

                if (_tabInfosByTitle.TryGetValue(tooltipText, out var tabInfo))
                {
                    ApplyColorsToTab(tab, tabInfo);
                    coloredTabs++;
                }
                else
                {
                    ClearTabColors(tab);
                    clearedTabs++;
                }
            }
        }

        Logger.Write($"Tab appearance refresh finished. Colored tabs: {coloredTabs}, cleared tabs: {clearedTabs}, tabs without tooltip: {noTooltipTabs}, sized tabs: {widthResizedTabPanels}, colored title bars: {coloredTitleBars}.");
    }

    /// <summary>
    /// Queues a width-only pass when AvalonDock changes the tab strip width, which happens on
    /// window resize or when panes are split.
    /// </summary>
    private static void HandleDocumentPaneTabPanelSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        // Width changes below 0.1 DIP are ignored, so tiny layout jitter does not keep queueing
        // width passes.
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.1)
            return;

        if (sender is not DocumentPaneTabPanel tabPanel)
            return;

        if (!Core.Settings.Settings.ModuleTabWidthActive.Value)
            return;

        QueueTabWidthRefresh(tabPanel.Dispatcher);
    }

    /// <summary>
    /// Queues a width pass when tabs are added or removed, so the even share is recomputed for the
    /// new tab count.
    /// </summary>
    private static void HandleDocumentPaneItemsChanged(object? sender, System.Windows.Controls.Primitives.ItemsChangedEventArgs e)
    {
        // New tabs must be included in the equal stretch width recalculation.
        if (!Core.Settings.Settings.ModuleTabWidthActive.Value)
            return;

        var dispatcher = GetMainWindowDispatcher();
        if (dispatcher == null)
            return;

        QueueTabWidthRefresh(dispatcher);
    }

    private static void ApplyTabWidthsOnly()
    {
        // Used when a TabPanel is recreated while the dock layout generation stays unchanged.
        foreach (var pane in GetDocumentPanes())
        {
            // Only reached while the width setting is on, because ProcessQueuedTabWidthRefresh
            // checks it first, so the stretch and handler setup is applied without a further
            // check.
            pane.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            var tabPanel = pane.FindDescendants<DocumentPaneTabPanel>()
                .FirstOrDefault();
            if (tabPanel == null)
                continue;

            tabPanel.SizeChanged -= HandleDocumentPaneTabPanelSizeChanged;
            tabPanel.SizeChanged += HandleDocumentPaneTabPanelSizeChanged;
            ApplyTabWidths(tabPanel);
        }
    }

    /// <summary>
    /// Gives every visible tab an equal whole-pixel share of the strip. Example: 501 DIP of content
    /// at a DPI scale of 1.25 gives floor(626.25) − 1 = 625 pixels; three tabs get 208 pixels each
    /// with a remainder of 1, so the first tab is 209 / 1.25 = 167.2 DIP and the others are 166.4
    /// DIP, which adds up to 500 DIP. The return value is the number of sized tabs, or 0 when the
    /// width, content width or per-tab share is not positive.
    /// </summary>
    private static int ApplyTabWidths(DocumentPaneTabPanel tabPanel)
    {
        // Symmetric insets bleed slightly, while asymmetric paned stacks can clip later tabs.
        // Distribute every physical pixel so the stretched tab group touches both outer edges.
        var availableWidth = tabPanel.ActualWidth;
        if (availableWidth <= 0 || double.IsNaN(availableWidth) || double.IsInfinity(availableWidth))
            return 0;

        var tabs = tabPanel.Children.OfType<TabItem>()
            .Where(tab => tab.Visibility != System.Windows.Visibility.Collapsed)
            .ToList();
        if (tabs.Count == 0)
            return 0;

        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(tabPanel);
        // A DPI scale of zero or less falls back to 1, so the divisions below never divide by
        // zero.
        var dpiScale = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1;

        // Margins stay outside the computed widths, so the total margin of all visible tabs is
        // taken from the width first.
        var horizontalMargins =
            tabs.Sum(tab => tab.Margin.Left + tab.Margin.Right);
        var availableContentWidth = availableWidth - horizontalMargins;
        if (availableContentWidth <= 0)
            return 0;

        // DIPs are resolution independent, but WPF still aligns rendering to the display pixel grid.
        // Reserve one physical pixel so fractional tab widths cannot overflow the strip.
        var availablePhysicalWidth = Math.Max(0,
            (int)Math.Floor(availableContentWidth * dpiScale) - 1);
        // Integer division and modulo split the pixels: every tab gets the base width, and the
        // first "remainder" tabs get one extra pixel.
        var physicalBaseWidth = availablePhysicalWidth / tabs.Count;
        var remainderWidth = availablePhysicalWidth % tabs.Count;
        if (physicalBaseWidth <= 0)
            return 0;

        for (var index = 0; index < tabs.Count; index++)
        {
            var tab = tabs[index];
            var physicalWidth = physicalBaseWidth + (index < remainderWidth ? 1 : 0);
            // MinWidth is zeroed so that many tabs can shrink below any template minimum and still
            // fit.
            tab.MinWidth = 0;
            // Every tab gets the same width: floor + the first N tabs one extra physical pixel.
            // This guarantees they are never larger than the available width and can consume every full pixel.
            tab.MaxWidth = double.PositiveInfinity;
            tab.Width = physicalWidth / dpiScale;
        }

        // MinWidth/Width changes need an explicit layout pass, especially around paned tab strips.
        tabPanel.InvalidateMeasure();
        tabPanel.InvalidateArrange();
        return tabs.Count;
    }

    /// <summary>
    /// Swaps the "mImage" icon of one tab from a source ending in "_dark.png" to the same path
    /// ending in "_light.png". Any other source, or a missing icon, is left alone.
    /// </summary>
    private static void UseLightThemeTabIcon(TabItem tab)
    {
        var tabIcon = tab.FindDescendants<Image>()
            .FirstOrDefault(image => image.Name == "mImage");
        if (tabIcon?.Source == null)
            return;

        var sourceUri = tabIcon.Source.ToString();
        if (string.IsNullOrWhiteSpace(sourceUri))
            return;

        // Revit names the default tab icon variants with a theme suffix. Other icon paths represent
        // Document Set/Dependent View states and carry their own local color and must remain untouched.
        const string darkThemeSuffix = "_dark.png";
        if (!sourceUri.EndsWith(darkThemeSuffix, StringComparison.OrdinalIgnoreCase))
            return;

        // Example: a source ending in "x_dark.png" becomes one ending in "x_light.png"; the suffix
        // check above ignores case, but the new suffix is always written in lowercase.
        var lightSourceUri =
            sourceUri[..^darkThemeSuffix.Length] + "_light.png";
        var lightTabIconSource = GetOrCreateLightTabIconSource(lightSourceUri);
        if (lightTabIconSource == null)
            return;

        if (!ReferenceEquals(tabIcon.Source, lightTabIconSource))
        {
            // TabItem may be recreated by AvalonDock after an update; only the still-visible dark icon is replaced.
            if (!_originalTabIconSources.ContainsKey(tabIcon))
                _originalTabIconSources.Add(tabIcon, tabIcon.Source);
            // SetCurrentValue changes the shown value without replacing a template or binding
            // source, and the original recorded above (only the first one per Image) is what
            // RestoreTabIcons puts back.
            tabIcon.SetCurrentValue(Image.SourceProperty, lightTabIconSource);
        }
    }

    /// <summary>
    /// Loads a light icon at most once per URI and hands the same frozen instance to every tab that
    /// needs it, whether the load succeeded or failed.
    /// </summary>
    private static ImageSource? GetOrCreateLightTabIconSource(
        string lightSourceUri)
    {
        if (_lightTabIconSourcesByUri.TryGetValue(
                lightSourceUri, out var lightTabIconSource))
            return lightTabIconSource;

        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(lightSourceUri, UriKind.Absolute);
            // OnLoad reads the image data during EndInit, so the image can be frozen and shared
            // across all tab icons.
            image.CacheOption =
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();

            _lightTabIconSourcesByUri.Add(lightSourceUri, image);
            return image;
        }
        catch (Exception ex)
        {
            // A failure is cached as null with the indexer rather than Add, so later calls return
            // null at once and the dark icon stays in place.
            _lightTabIconSourcesByUri[lightSourceUri] = null;
            Logger.Write(
                $"Light tab icon loading failed. Source: '{lightSourceUri}'. The original icon will be retained; this source will not be retried until runtime restart.",
                LogLevel.Warning);
            Logger.Write(ex, LogLevel.Warning);
            return null;
        }
    }

    /// <summary>
    /// Returns the trimmed tooltip as a lookup key: a plain string, the content of a ToolTip
    /// control, or the ToString of anything else; an empty string when there is no tooltip.
    /// </summary>
    private static string GetTooltipText(TabItem tab)
    {
        if (tab.ToolTip == null)
            return string.Empty;

        if (tab.ToolTip is string text)
            return text.Trim();

        if (tab.ToolTip is ToolTip toolTip && toolTip.Content != null) return toolTip.Content.ToString()!.Trim();

        return tab.ToolTip.ToString()!.Trim();
    }

    /// <summary>
    /// A tab is drawn as active only when it is selected in its pane and its title is the active
    /// view's title, so the selected tab of another pane's document keeps the inactive brush.
    /// </summary>
    private static void ApplyColorsToTab(TabItem tab, DocTabInfo tabInfo)
    {
        var colorPair = tabInfo.TabColorPair;
        var isActiveTab = tab.IsSelected && IsActiveTitle(tabInfo.TabTitle);
        var backgroundBrush = isActiveTab ? colorPair.ActiveBrush : colorPair.InactiveBrush;
        var foregroundBrush = isActiveTab ? colorPair.ActiveForegroundBrush : colorPair.InactiveForegroundBrush;

        // Keep WPF's local values synchronized with document/view state without unnecessary setter calls.
        if (!ReferenceEquals(tab.Background, backgroundBrush))
            tab.Background = backgroundBrush;
        if (!ReferenceEquals(tab.Foreground, foregroundBrush))
            tab.Foreground = foregroundBrush;
    }

    /// <summary>
    /// Picks a hue for a new document that stays far from the existing hues. The first document
    /// gets any random hue. Example: with one existing hue of 0 and a start of 0.3, the best
    /// candidate distance is 179.7, the threshold is min(179.7, max(89.85, 45)) = 89.85, and one
    /// hue from 90.3 to 269.3 is chosen at random.
    /// </summary>
    private static double GetBestDistinctHue()
    {
        if (_huesByDocumentHash.Count == 0) return _hueRandom.NextDouble() * 360;

        // A wraparound hue distance gives every document the greatest possible hue gap.
        var startHue = _hueRandom.NextDouble();
        // Scans 360 candidates one degree apart, shifted by a random fraction of a degree, and
        // scores each by its distance to the nearest existing hue.
        var candidates = new List<(double Hue, double Distance)>(360);
        for (var offset = 0; offset < 360; offset++)
        {
            var hue = startHue + offset;
            candidates.Add((hue,
                _huesByDocumentHash.Values.Min(existingHue => GetHueDistance(hue, existingHue))));
        }

        var greatestDistance = candidates.Max(candidate => candidate.Distance);
        // In a dense hue wheel, half the maximum gap is the strongly distinct minimum distance.
        var minimumDistinctDistance =
            Math.Min(greatestDistance, Math.Max(greatestDistance * 0.5, 45));
        // The threshold is half the best distance but at least 45°, and never more than the best
        // distance. With a best gap of 60 the threshold is 45, and with a best gap of 30 only
        // candidates at 30 qualify.
        var distinctHues = candidates
            .Where(candidate => candidate.Distance >= minimumDistinctDistance)
            .Select(candidate => candidate.Hue)
            .ToList();

        // The list is never empty, because the candidate with the greatest distance always meets a
        // threshold that is at most that distance.
        return distinctHues[_hueRandom.Next(distinctHues.Count)];
    }

    /// <summary>
    /// Distance around the hue circle, so 350 and 10 are 20 degrees apart, not 340.
    /// </summary>
    private static double GetHueDistance(double hue1, double hue2)
    {
        var distance = Math.Abs(hue1 - hue2);
        return Math.Min(distance, 360 - distance);
    }

    /// <summary>
    /// Builds the active and inactive colors for one hue from fixed saturation and lightness, plus
    /// a black or white text brush for each. Example: hue 0 gives an active color of (226, 54, 54)
    /// with white text and an inactive color of (227, 181, 181) with black text.
    /// </summary>
    internal static TabColorPair CreateTabColorPair(double hue)
    {
        // Active tabs are intentionally light/pastel, inactive tabs are more muted.
        // Is not linear, because active should be active in 1 colorspace and inactive if brighter are more white than gray.
        var activeColor = CreateColorFromHsl(hue, 0.75, 0.55);
        var inactiveColor = CreateColorFromHsl(hue, 0.45, 0.8);

        var activeForegroundBrush = GetForegroundBrush(activeColor);
        var inactiveForegroundBrush = GetForegroundBrush(inactiveColor);

        return new TabColorPair(activeColor, inactiveColor, activeForegroundBrush, inactiveForegroundBrush);
    }

    /// <summary>
    /// Standard HSL to RGB conversion; saturation and lightness are clamped to [0, 1], and each
    /// channel is rounded to a byte.
    /// </summary>
    private static Color CreateColorFromHsl(double hue, double saturation, double lightness)
    {
        // Hues from GetBestDistinctHue already lie in [0, 360); the modulo only wraps values of
        // 360 or more.
        hue = hue % 360;
        saturation = Math.Max(0, Math.Min(1, saturation));
        lightness = Math.Max(0, Math.Min(1, lightness));

        // Example with hue 0, saturation 0.75 and lightness 0.55: chroma = (1 − |1.1 − 1|) × 0.75
        // = 0.675 and huePrime = 0, so red takes the chroma, green takes the secondary value of 0,
        // and blue is 0.
        var chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        var huePrime = hue / 60;
        var secondary = chroma * (1 - Math.Abs(huePrime % 2 - 1));

        double red;
        double green;
        double blue;

        if (huePrime >= 0 && huePrime < 1)
        {
            red = chroma;
            green = secondary;
            blue = 0;
        }
        else if (huePrime >= 1 && huePrime < 2)
        {
            red = secondary;
            green = chroma;
            blue = 0;
        }
        else if (huePrime >= 2 && huePrime < 3)
        {
            red = 0;
            green = chroma;
            blue = secondary;
        }
        else if (huePrime >= 3 && huePrime < 4)
        {
            red = 0;
            green = secondary;
            blue = chroma;
        }
        else if (huePrime >= 4 && huePrime < 5)
        {
            red = secondary;
            green = 0;
            blue = chroma;
        }
        else
        {
            red = chroma;
            green = 0;
            blue = secondary;
        }

        // The lightness offset lifts all three channels. In the example, match = 0.55 − 0.3375 =
        // 0.2125, giving red 0.8875 × 255 ≈ 226 and green and blue 0.2125 × 255 ≈ 54.
        var match = lightness - chroma / 2;
        var redByte = (byte)Math.Round((red + match) * 255);
        var greenByte = (byte)Math.Round((green + match) * 255);
        var blueByte = (byte)Math.Round((blue + match) * 255);

        return Color.FromRgb(redByte, greenByte, blueByte);
    }

    /// <summary>
    /// White text goes on dark backgrounds and black text on light ones, judged by relative
    /// luminance.
    /// </summary>
    private static Brush GetForegroundBrush(Color backgroundColor)
    {
        if (!IsDarkColor(backgroundColor))
            return Brushes.Black;

        return Brushes.White;
    }

    /// <summary>
    /// The cut-off is a luminance of 0.45. The active red (226, 54, 54) has about 0.19 and gets
    /// white text, while the inactive (227, 181, 181) has about 0.53 and gets black text.
    /// </summary>
    private static bool IsDarkColor(Color color)
    {
        var luminance = GetRelativeLuminance(color);
        return luminance < 0.45;
    }

    /// <summary>
    /// Relative luminance weights the linearized red, green and blue channels by 0.2126, 0.7152 and
    /// 0.0722, so green counts most.
    /// </summary>
    private static double GetRelativeLuminance(Color color)
    {
        var red = ConvertSrgbChannel(color.R);
        var green = ConvertSrgbChannel(color.G);
        var blue = ConvertSrgbChannel(color.B);

        return 0.2126 * red + 0.7152 * green + 0.0722 * blue;
    }

    /// <summary>
    /// Applies the sRGB transfer curve: a linear segment for dark values and a 2.4 power curve
    /// above. Example: a channel of 54 gives about 0.037.
    /// </summary>
    private static double ConvertSrgbChannel(byte channel)
    {
        var normalizedChannel = channel / 255.0;

        if (normalizedChannel <= 0.03928)
            return normalizedChannel / 12.92;

        return Math.Pow((normalizedChannel + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Rebuilds tab info from the current document and view when coloring is on and both are known,
    /// then queues the color pass and the icon pass. The passes run even when coloring is off, so
    /// existing colors get cleared.
    /// </summary>
    internal static void RefreshCurrentContext()
    {
        if (Core.Settings.Settings.ModuleTabColorActive.Value &&
            Globals.CurrentDocument != null && Globals.CurrentView != null)
            UpdateTabInfos(Globals.CurrentDocument, Globals.CurrentView);

        var dispatcher = GetMainWindowDispatcher();
        if (dispatcher == null)
            return;

        QueueTabColorRefresh(dispatcher);
        QueueTabIconRefresh(dispatcher);
    }

    /// <summary>
    /// Restores all UI changes first, then drops the cached colors and icons and resets the queue
    /// flags, so a later start begins with nothing pending.
    /// </summary>
    internal static void Shutdown()
    {
        ResetTabColors();
        _huesByDocumentHash.Clear();
        _colorPairsByDocumentHash.Clear();
        _lightTabIconSourcesByUri.Clear();

        lock (_refreshLock)
        {
            _isRefreshQueued = false;
            _refreshRequested = false;
            _isTabWidthRefreshQueued = false;
        }
    }

    /// <summary>
    ///     Eventhandler for ViewActivated Event of a DBDocument.
    /// </summary>
    /// <param name="e">ViewActivated Event Arguments.</param>
    public static void HandleViewActivated(ViewActivatedEventArgs e)
    {
        // Only successful activations with a document are handled; a failed or cancelled
        // activation leaves the current colors in place.
        if (e == null || e.Document == null) return;

        if (e.Status != RevitAPIEventStatus.Succeeded) return;

        try
        {
            var dispatcher = GetMainWindowDispatcher();
            if (dispatcher == null)
            {
                Logger.Write("Main window dispatcher is null.");
                return;
            }

            // The title map is rebuilt with Revit API calls on the calling thread before the UI
            // passes are queued; those passes only read the map.
            if (Core.Settings.Settings.ModuleTabColorActive.Value)
                UpdateTabInfos(e.Document, e.CurrentActiveView);
            QueueTabColorRefresh(dispatcher);
            QueueTabIconRefresh(dispatcher);

            Logger.Write("Tab color and icon refresh requested after view activation.");
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
        }
    }

    /// <summary>
    /// Returns null when Revit's main window is not available, in which case every caller skips its
    /// refresh.
    /// </summary>
    private static Dispatcher? GetMainWindowDispatcher()
    {
        // AvalonDock's visual tree is owned by Revit's main window thread.
        var mainWindow = UIFramework.MainWindow.getMainWnd();
        if (mainWindow == null)
            return null;

        return mainWindow.Dispatcher;
    }

    /// <summary>
    /// Sets the request flag every time, but posts ProcessQueuedRefresh only when none is pending.
    /// A request that arrives while a pass runs makes that pass loop once more instead of posting a
    /// second one.
    /// </summary>
    private static void QueueTabColorRefresh(Dispatcher dispatcher)
    {
        // Only one color traversal is queued at a time; newly requested work remains pending until that pass finishes.
        var shouldQueue = false;
        lock (_refreshLock)
        {
            _refreshRequested = true;
            if (!_isRefreshQueued)
            {
                _isRefreshQueued = true;
                shouldQueue = true;
            }
        }

        if (!shouldQueue)
            return;

        // DataBind priority runs this before rendering and well before the Loaded width pass and
        // the ContextIdle icon pass queued beside it.
        dispatcher.BeginInvoke(new Action(ProcessQueuedRefresh),
            DispatcherPriority.DataBind);
    }

    /// <summary>
    /// At most one width-only pass waits in the queue; calls made while one is pending return
    /// without doing anything.
    /// </summary>
    private static void QueueTabWidthRefresh(Dispatcher dispatcher)
    {
        lock (_refreshLock)
        {
            if (_isTabWidthRefreshQueued)
                return;

            _isTabWidthRefreshQueued = true;
        }

        // Batched width-only pass for resize and rebuilt tab panels, including a newly opened tab while it is active.
        dispatcher.BeginInvoke(new Action(ProcessQueuedTabWidthRefresh),
            DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Runs the queued width pass when the runtime is active and the width setting is still on.
    /// </summary>
    private static void ProcessQueuedTabWidthRefresh()
    {
        if (!TelretiaRuntime.IsActive)
            return;

        lock (_refreshLock)
        {
            // The flag is cleared before the pass, so a size change caused by this pass can queue
            // one more pass.
            _isTabWidthRefreshQueued = false;
        }

        if (!Core.Settings.Settings.ModuleTabWidthActive.Value)
            return;

        try
        {
            ApplyTabWidthsOnly();
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
        }
    }

    /// <summary>
    /// Repeats ApplyTabColors until no new request arrived during the last run. The request flag is
    /// cleared before each run, and the queued flag is cleared under the same lock check, so no
    /// request can slip in between.
    /// </summary>
    private static void ProcessQueuedRefresh()
    {
        if (!TelretiaRuntime.IsActive)
            return;

        try
        {
            while (true)
            {
                lock (_refreshLock)
                {
                    _refreshRequested = false;
                }

                ApplyTabColors();

                lock (_refreshLock)
                {
                    if (!_refreshRequested)
                    {
                        _isRefreshQueued = false;
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On an exception both flags are reset, so the next request can queue a new pass
            // instead of waiting forever on a pass that has died.
            lock (_refreshLock)
            {
                _isRefreshQueued = false;
                _refreshRequested = false;
            }

            Logger.Write(ex, LogLevel.Error);
        }
    }

    /// <summary>
    /// Icon passes are not merged: each request posts its own ContextIdle callback, and running the
    /// pass again has no further effect.
    /// </summary>
    private static void QueueTabIconRefresh(Dispatcher dispatcher)
    {
        // Document activation can complete before Revit rebuilds the TabItem icon visuals.
        // Queue a follow-up icon-only pass so tab color and icon updates do not wait for another document/view event.
        dispatcher.BeginInvoke(new Action(() =>
        {
            if (!TelretiaRuntime.IsActive)
                return;

            try
            {
                ApplyTabIconsOnly();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }), DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Unhooks the layouts first, so updates caused by the reset cannot queue new passes.
    /// GetDocumentPanes(false) then walks the panes without hooking them again.
    /// </summary>
    private static void ResetTabColors()
    {
        // Called only during runtime shutdown. The explicit ClearValue calls restore inherited resources
        // instead of leaving local colors that would survive active-document changes.
        UnhookLayouts();
        var clearedTabs = 0;
        var resetTabPanels = 0;
        foreach (var pane in GetDocumentPanes(false))
        {
            pane.ItemContainerGenerator.ItemsChanged -= HandleDocumentPaneItemsChanged;
            // Only a local value set by this code is cleared; a pane without one is left
            // untouched.
            if (pane.ReadLocalValue(System.Windows.Controls.Control.HorizontalContentAlignmentProperty) !=
                DependencyProperty.UnsetValue)
                pane.ClearValue(System.Windows.Controls.Control.HorizontalContentAlignmentProperty);

            var tabPanel = pane.FindDescendants<DocumentPaneTabPanel>()
                .FirstOrDefault();
            if (tabPanel != null)
            {
                tabPanel.SizeChanged -= HandleDocumentPaneTabPanelSizeChanged;
                resetTabPanels += ResetTabWidths(tabPanel);
            }

            foreach (var tab in pane.FindDescendants<TabItem>())
            {
                ClearTabColors(tab);
                clearedTabs++;
            }
        }

        // Icons and title bars are restored from their recorded originals, and the title map is
        // emptied, so no pass can color tabs again.
        RestoreTabIcons();
        RestoreTitleBars();
        _tabInfosByTitle.Clear();

        Logger.Write($"Tab appearance reset finished. Reset colors: {clearedTabs}, reset widths: {resetTabPanels}.");
    }

    /// <summary>
    /// Clears width settings on every child element, including collapsed ones and elements that are
    /// not TabItems, and returns how many elements it touched.
    /// </summary>
    private static int ResetTabWidths(DocumentPaneTabPanel tabPanel)
    {
        var tabs = tabPanel.Children.OfType<FrameworkElement>()
            .ToList();
        foreach (var tab in tabs)
            ClearTabWidthValues(tab);

        tabPanel.InvalidateMeasure();
        tabPanel.InvalidateArrange();
        return tabs.Count;
    }

    /// <summary>
    /// Each width property is cleared only if it holds a local value, so values from styles and
    /// templates come back.
    /// </summary>
    private static void ClearTabWidthValues(FrameworkElement tab)
    {
        if (tab.ReadLocalValue(FrameworkElement.WidthProperty) !=
            DependencyProperty.UnsetValue)
            tab.ClearValue(FrameworkElement.WidthProperty);
        if (tab.ReadLocalValue(FrameworkElement.MinWidthProperty) != DependencyProperty.UnsetValue)
            tab.ClearValue(FrameworkElement.MinWidthProperty);
        if (tab.ReadLocalValue(FrameworkElement.MaxWidthProperty) != DependencyProperty.UnsetValue)
            tab.ClearValue(FrameworkElement.MaxWidthProperty);
    }

    /// <summary>
    /// Clears only local colors, which brings back the colors from the theme and template.
    /// </summary>
    private static void ClearTabColors(TabItem tab)
    {
        if (tab.ReadLocalValue(System.Windows.Controls.Control.BackgroundProperty) != DependencyProperty.UnsetValue)
            tab.ClearValue(System.Windows.Controls.Control.BackgroundProperty);

        if (tab.ReadLocalValue(System.Windows.Controls.Control.ForegroundProperty) != DependencyProperty.UnsetValue)
            tab.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
    }

    /// <summary>
    /// Each icon gets back the exact source object recorded before its first swap.
    /// </summary>
    private static void RestoreTabIcons()
    {
        // ClearValue is unreliable through Revit's template relationship, so explicitly replace the custom image source.
        foreach (var icon in _originalTabIconSources)
            icon.Key.SetCurrentValue(Image.SourceProperty, icon.Value);

        _originalTabIconSources.Clear();
    }

    /// <summary>
    /// Rebuilds the title-to-info map from scratch for all open non-linked documents. Closed
    /// documents lose their colors first, new ones get a distinct hue, and then every open view,
    /// plus every sheet that places an open view, adds an entry.
    /// </summary>
    private static void UpdateTabInfos(Document activeDocument, View? activeView)
    {
        _tabInfosByTitle.Clear();
        _ambiguousTabTitles.Clear();
        // Without an active view the active title stays null, and every known title then counts as
        // active.
        _activeTabTitle = activeView != null ? GenerateTabTitle(activeDocument, activeView) : null;

        // Linked documents are left out, so they never get a hue and never count as open.
        var openDocuments = activeDocument.Application.Documents.Cast<Document>()
            .Where(document => !document.IsLinked)
            .ToList();
        RemoveClosedDocumentColorData(openDocuments);
        EnsureColorPairsForOpenDocuments(openDocuments);

        foreach (var openDocument in openDocuments)
            AddOpenViewsForDocument(openDocument, activeDocument, activeView);

        Logger.Write($"Tab info update finished. Known tab titles: {_tabInfosByTitle.Count}.");
    }

    /// <summary>
    /// Compares stored hashes with the hashes of the open documents and drops the hue, color pair
    /// and tab entries of every document no longer open.
    /// </summary>
    private static void RemoveClosedDocumentColorData(List<Document> openDocuments)
    {
        var openDocumentHashes =
            openDocuments.Select(document => document.GetHashCode()).ToHashSet();
        var closedDocumentHashes = _huesByDocumentHash.Keys.Where(
                documentHash => !openDocumentHashes.Contains(documentHash))
            .ToList();

        foreach (var closedDocumentHash in closedDocumentHashes)
        {
            _huesByDocumentHash.Remove(closedDocumentHash);
            _colorPairsByDocumentHash.Remove(closedDocumentHash);
            RemoveTabInfosForDocumentHash(closedDocumentHash);
            Logger.Write($"Removed color data for closed document hash '{closedDocumentHash}'.");
        }
    }

    /// <summary>
    /// Hues are stored as they are chosen, so each new document in the same call is spaced away
    /// from the ones just added. Example: three new documents get hues roughly 90° or more apart in
    /// turn.
    /// </summary>
    private static void EnsureColorPairsForOpenDocuments(List<Document> openDocuments)
    {
        foreach (var openDocument in openDocuments)
        {
            var documentHash = openDocument.GetHashCode();
            if (_huesByDocumentHash.ContainsKey(documentHash) &&
                _colorPairsByDocumentHash.ContainsKey(documentHash))
                continue;

            var hue = GetBestDistinctHue();
            var colorPair = CreateTabColorPair(hue);
            _huesByDocumentHash[documentHash] = hue;
            _colorPairsByDocumentHash[documentHash] = colorPair;

            Logger.Write(
                $"Created color pair for open document hash '{documentHash}' and hue {hue:F1}.");
        }
    }

    /// <summary>
    /// Adds entries for one document's open views, skipping with a log message when its hue or
    /// color pair is missing.
    /// </summary>
    private static void AddOpenViewsForDocument(Document document, Document activeDocument, View? activeView)
    {
        var documentHash = document.GetHashCode();
        if (!_huesByDocumentHash.TryGetValue(documentHash, out var hue))
        {
            Logger.Write($"Missing hue for document hash '{documentHash}'.");
            return;
        }

        if (!_colorPairsByDocumentHash.TryGetValue(documentHash, out var colorPair))
        {
            Logger.Write($"Missing color pair for document hash '{documentHash}'.");
            return;
        }

        var uiDocument = new UIDocument(document);
        var openViews = new List<View>();

        // Open UI views whose id does not resolve to a View are logged and skipped.
        foreach (var openUiView in uiDocument.GetOpenUIViews())
            if (document.GetElement(openUiView.ViewId) is not View openView)
            {
                Logger.Write($"Open UIView '{openUiView.ViewId.ToLongValue()}' has no valid DB view.");
            }
            else
            {
                openViews.Add(openView);
            }

        // Maps each placed view id to the sheets that hold it. The Viewport collector runs only if
        // some open view is not a sheet; otherwise an empty lookup is used.
        var sheetsByViewId =
            openViews.Any(view => view is not ViewSheet)
                ? new FilteredElementCollector(document).OfClass(typeof(Viewport))
                    .Cast<Viewport>()
                    .ToLookup(viewport => viewport.ViewId.ToLongValue(),
                        viewport => viewport.SheetId)
                : Enumerable.Empty<Viewport>()
                    .ToLookup(viewport => 0L, viewport => viewport.SheetId);

        foreach (var view in openViews)
        {
            AddTabInfo(document, view, documentHash, hue, colorPair);

            if (view is ViewSheet)
                continue;

            // A lookup returns an empty sequence for a view placed on no sheet, so unplaced views
            // add nothing here.
            foreach (var sheetId in sheetsByViewId[view.Id.ToLongValue()])
                if (document.GetElement(sheetId) is ViewSheet sheet)
                    AddTabInfo(document, sheet, documentHash, hue, colorPair);
        }
    }

    /// <summary>
    /// Adds one title unless it is blocked. Example: two documents opened from different folders
    /// with the same file name both produce "A.rvt - Level 1"; the second one removes the entry and
    /// blocks the title. A repeat from the same document keeps the first entry.
    /// </summary>
    private static void AddTabInfo(Document document, View view, int documentHash,
        double hue, TabColorPair colorPair)
    {
        var tabTitle = GenerateTabTitle(document, view);
        if (_ambiguousTabTitles.Contains(tabTitle))
            return;

        if (_tabInfosByTitle.TryGetValue(tabTitle, out var existingTabInfo))
        {
            if (existingTabInfo.DocumentHash != documentHash)
            {
                _tabInfosByTitle.Remove(tabTitle);
                _ambiguousTabTitles.Add(tabTitle);
                Logger.Write($"Tab title '{tabTitle}' belongs to more than one open document; these tabs stay uncolored.");
            }

            return;
        }

        _tabInfosByTitle.Add(tabTitle, new DocTabInfo(documentHash, tabTitle, hue, colorPair));
    }

    /// <summary>
    /// Example: a document saved at a path ending in "A.rvt" with a view titled "Level 1" gives
    /// "A.rvt - Level 1". A document with no path uses its Title instead.
    /// </summary>
    private static string GenerateTabTitle(Document document, View view)
    {
        var documentTitle = Path.GetFileName(document.PathName);

        if (string.IsNullOrEmpty(documentTitle)) documentTitle = document.Title;

        var viewTitle = view.Title;

        var tabTitle = documentTitle + " - " + viewTitle;
        Logger.Write($"{document.GetHashCode()} -> {tabTitle}");
        return tabTitle;
    }

    /// <summary>
    /// Removes every tab entry of one document hash and logs the count when any were removed.
    /// </summary>
    private static void RemoveTabInfosForDocumentHash(int documentHash)
    {
        var titlesToRemove = _tabInfosByTitle
            .Where(pair => pair.Value.DocumentHash == documentHash)
            .Select(pair => pair.Key)
            .ToList();

        foreach (var tabTitle in titlesToRemove)
            _tabInfosByTitle.Remove(tabTitle);

        if (titlesToRemove.Count > 0)
            Logger.Write(
                $"Removed tab info entries for document hash '{documentHash}': {titlesToRemove.Count}.");
    }

    /// <summary>
    /// Colors the title bar and title text of each floating window that shows a known title, using
    /// that document's colors, and returns the number of title bars colored.
    /// </summary>
    private static int ApplyFloatingTitleBars(List<LayoutFloatingWindowControl> floatingWindows,
        bool colorTabs)
    {
        // Every pass restores the previous title-bar changes first, so when coloring is off, or a
        // title is no longer known, the window is left in its original state.
        RestoreTitleBars();
        if (!colorTabs)
            return 0;

        var coloredTitleBars = 0;
        foreach (var floatingWindow in floatingWindows)
        {
            // Floating windows share AvalonDock internals with their document tabs,
            // but their command-bar chrome is outside the LayoutDocumentPaneControl.
            var titleText = floatingWindow.FindDescendants<System.Windows.Controls.TextBlock>()
                .FirstOrDefault(text => text.Text != null &&
                                         _tabInfosByTitle.ContainsKey(text.Text.Trim()));
            // A window whose text matches no known title is skipped, which also covers ambiguous
            // titles.
            if (titleText == null)
                continue;

            var titleBar = FindTitleBar(titleText, floatingWindow);
            if (titleBar == null)
                continue;

            // The same trimmed text is the key, so its presence in the map was already checked by
            // the search above.
            var tabInfo = _tabInfosByTitle[titleText.Text.Trim()];
            var colorPair = tabInfo.TabColorPair;
            var isActiveTab = IsActiveTitle(titleText.Text.Trim());
            // Panel, Border and Control each define their own Background property, so the property
            // is picked by element type for the value to take effect.
            SetTracked(titleBar,
                titleBar is System.Windows.Controls.Panel ? System.Windows.Controls.Panel.BackgroundProperty :
                titleBar is System.Windows.Controls.Border ? System.Windows.Controls.Border.BackgroundProperty :
                System.Windows.Controls.Control.BackgroundProperty,
                isActiveTab ? colorPair.ActiveBrush : colorPair.InactiveBrush);
            SetTracked(titleText, System.Windows.Controls.TextBlock.ForegroundProperty,
                isActiveTab ? colorPair.ActiveForegroundBrush : colorPair.InactiveForegroundBrush);
            coloredTitleBars++;
        }

        return coloredTitleBars;
    }

    /// <summary>
    /// Walks up from the title text toward the window and returns the outermost element of at least
    /// 60% of the window width found before the first element taller than 80. Example: in a
    /// 400-wide window, only ancestors at least 240 wide qualify.
    /// </summary>
    private static FrameworkElement? FindTitleBar(DependencyObject title,
        System.Windows.Window window)
    {
        var minimumCoveredWidth = ((FrameworkElement)window).ActualWidth * 0.6;
        FrameworkElement? closestWideElement = null;
        for (var parent = System.Windows.Media.VisualTreeHelper.GetParent(title);
             parent != null && parent != window;
             parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
        {
            if (parent is not FrameworkElement element)
                continue;

            // A header-sized element that spans the dialog is its title bar.
            // Stop at larger containers so their background cannot be mistaken for the chrome.
            if (element is not System.Windows.Controls.Border and not System.Windows.Controls.Panel and
                not System.Windows.Controls.Control)
                continue;
            // An element taller than 80 is treated as a body container, and the search stops
            // there.
            if (element.ActualHeight > 80)
                break;
            if (element.ActualWidth >= minimumCoveredWidth)
                closestWideElement = element;
        }

        // The foreground text's parent is the reusable control template of the title-bar button.
        // Keep its VisualStateManager behaviors intact and color only the drawing host above it.
        return closestWideElement;
    }

    /// <summary>
    /// Exact ordinal match; with no known active title, every title counts as active.
    /// </summary>
    private static bool IsActiveTitle(string title)
    {
        return _activeTabTitle == null ||
               string.Equals(title, _activeTabTitle, StringComparison.Ordinal);
    }

    /// <summary>
    /// Records the property's original local value only the first time it is set, so later passes
    /// never mistake their own earlier colors for the original.
    /// </summary>
    private static void SetTracked(DependencyObject element, DependencyProperty property,
        object? value)
    {
        var key = (element, property);
        if (!_titleBarOriginals.ContainsKey(key))
            _titleBarOriginals[key] = element.ReadLocalValue(property);
        element.SetValue(property, value);
    }

    /// <summary>
    /// Each restore runs in its own try, so an element that fails does not stop the others; the
    /// record is then cleared for the next pass.
    /// </summary>
    private static void RestoreTitleBars()
    {
        foreach (var original in _titleBarOriginals)
            try
            {
                if (original.Value == DependencyProperty.UnsetValue)
                    original.Key.Element.ClearValue(original.Key.Property);
                else
                    original.Key.Element.SetValue(original.Key.Property, original.Value);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Debug);
            }

        _titleBarOriginals.Clear();
    }

    /// <summary>
    ///     Returns all document panes in the main window.
    /// </summary>
    private static List<LayoutDocumentPaneControl> GetDocumentPanes(
        bool hookLayouts = true,
        List<LayoutFloatingWindowControl>? floatingWindows = null)
    {
        var panes = new List<LayoutDocumentPaneControl>();
        var mainWindow = UIFramework.MainWindow.getMainWnd();
        if (mainWindow == null)
            return panes;

        // Docking managers are collected from the main window tree only; the loop below also
        // collects panes from each manager's floating windows, which are separate windows.
        var dockingManagers = new List<DockingManager>();
        CollectPanes(mainWindow, panes, dockingManagers);

        foreach (var dockingManager in dockingManagers)
        {
            if (hookLayouts)
                HookLayout(dockingManager.Layout);

            // Callers that pass a list also get the floating windows, for coloring their title
            // bars.
            foreach (var floatingWindow in dockingManager.FloatingWindows)
            {
                floatingWindows?.Add(floatingWindow);
                CollectPanes(floatingWindow, panes);
            }
        }

        return panes;
    }

    /// <summary>
    /// Depth-first search with a stack. Children are pushed in reverse so they are visited in
    /// visual order, and the search does not go below a document pane, whose tabs are found later.
    /// </summary>
    private static void CollectPanes(DependencyObject root,
        List<LayoutDocumentPaneControl> panes, List<DockingManager>? managers = null)
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            var current = stack.Pop();

            if (current is LayoutDocumentPaneControl pane)
            {
                panes.Add(pane);
                continue;
            }

            if (current is DockingManager manager)
                managers?.Add(manager);

            var childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(current);
            for (var i = childrenCount - 1; i >= 0; i--)
                stack.Push(System.Windows.Media.VisualTreeHelper.GetChild(current, i));
        }
    }

    /// <summary>
    /// HashSet.Add returns false for a layout already hooked, so each layout is subscribed only
    /// once.
    /// </summary>
    private static void HookLayout(LayoutRoot? layout)
    {
        if (layout == null || !_hookedLayouts.Add(layout))
            return;

        // Layout updates also cover changes that the document-only ViewActivated event does not expose.
        layout.Updated += HandleLayoutUpdated;
    }

    /// <summary>
    /// Removes this code's handler from every hooked layout and forgets them all.
    /// </summary>
    private static void UnhookLayouts()
    {
        foreach (var layout in _hookedLayouts)
            layout.Updated -= HandleLayoutUpdated;

        _hookedLayouts.Clear();
    }

    /// <summary>
    /// Runs for layout changes that ViewActivated does not report. It does not rebuild tab info; it
    /// only applies the existing map, icons and widths again.
    /// </summary>
    private static void HandleLayoutUpdated(object? sender, EventArgs e)
    {
        if (!TelretiaRuntime.IsActive)
            return;

        var dispatcher = GetMainWindowDispatcher();
        if (dispatcher == null)
            return;

        // WPF keeps the main thread busy while paned tabs are resized,
        // so apply tab colors when the UI has a chance to finish this layout pass.
        dispatcher.BeginInvoke(new Action(() =>
        {
            // Activity is checked again, because the runtime may have stopped while this callback
            // waited in the queue.
            if (!TelretiaRuntime.IsActive)
                return;

            QueueTabColorRefresh(dispatcher);
            QueueTabIconRefresh(dispatcher);
            if (Core.Settings.Settings.ModuleTabWidthActive.Value)
                QueueTabWidthRefresh(dispatcher);
        }), DispatcherPriority.ContextIdle);
    }
}
