/*
 * Colours the add-in's ribbon panels and adjusts a few native AdWindows ribbon controls once the
 * Revit API has created them. ApplyRibbonPanelColors picks a light or dark brush pair for each
 * registered panel and passes it to SetRibbonPanelBackground. It stores the applied theme in
 * _lastAppliedThemeName so that repeated state updates skip recolouring. The Configure methods
 * find native controls by tab title, panel title and item text, so they only work after the
 * matching Revit items exist.
 */
using System;
using System.Linq;
using System.Windows;
using Autodesk.Windows;
using telretia.Core;

namespace telretia.UI.Ribbon
{
  internal static partial class RibbonMenu
  {
    /// <summary>
    /// Theme of the last pass that coloured at least one panel. An empty value forces the next pass
    /// to recolour, and panel creation and shutdown both rely on that.
    /// </summary>
    private static string _lastAppliedThemeName = string.Empty;

    private static void ApplyRibbonPanelColors()
    {
      try
      {
        bool isDarkThemeActive = IsRevitDarkThemeActive();
        string themeName = isDarkThemeActive
          ? "Dark"
          : "Light";

        // The theme is unchanged, so the panels already carry these brushes and the loop is
        // skipped.
        if (_lastAppliedThemeName == themeName)
        {
          Logger.Write(
            "Duplicate ribbon theme update skipped. Theme: '" + themeName + "'.",
            LogLevel.Debug
          );
          return;
        }

        bool coloredAnyPanel = false;

        foreach (RibbonPanelInfo panelInfo in Panels)
        {
          if (panelInfo == null || panelInfo.Panel == null)
            continue;

          System.Windows.Media.Brush headerBrush = isDarkThemeActive
            ? panelInfo.DarkHeaderBrush
            : panelInfo.LightHeaderBrush;

          System.Windows.Media.Brush panelBrush = isDarkThemeActive
            ? panelInfo.DarkPanelBrush
            : panelInfo.LightPanelBrush;

          // Panels registered without a brush pair, such as the start page panel, keep the default
          // look.
          if (headerBrush == null || panelBrush == null)
            continue;

          if (SetRibbonPanelBackground(
            panelInfo,
            headerBrush,
            panelBrush
          ))
          {
            coloredAnyPanel = true;
          }
        }

        // Recorded only when a panel was coloured. If no native panel could be found yet, the next
        // call tries again instead of being skipped.
        if (coloredAnyPanel)
          _lastAppliedThemeName = themeName;

        Logger.Write(
          "Ribbon panel colors applied. Theme: '" + themeName + "'.",
          LogLevel.Debug
        );
      }
      catch (Exception ex)
      {
        Logger.Write(ex, LogLevel.Error);
      }
    }

    private static void ConfigureSecurityMenu(
      RibbonPanelInfo panelInfo
    )
    {
      RibbonTab ribbonTab = ComponentManager.Ribbon.Tabs
        .Single(item => item.Title == Globals.AddinTabName);

      RibbonPanel ribbonPanel = ribbonTab.Panels
        .Single(item =>
          item.Source != null &&
          item.Source.Title == panelInfo.Panel.Name);

      RibbonSplitButton ribbonSplitButton = ribbonPanel.Source.Items
        .OfType<RibbonSplitButton>()
        .Single();

      RibbonItem primaryItem = ribbonSplitButton.Items[0];

      ribbonSplitButton.ListStyle =
        RibbonSplitButtonListStyle.List;

      // Synchronisation stays on only long enough to make the first added item current. It is then
      // switched off so that running another entry does not replace the button face.
      ribbonSplitButton.IsSynchronizedWithCurrentItem = true;
      ribbonSplitButton.Current = primaryItem;
      ribbonSplitButton.IsSynchronizedWithCurrentItem = false;

      // The face item is filtered out of the drop-down, so the list shows only the remaining
      // entries.
      ribbonSplitButton.ItemsView.Filter = item =>
        !ReferenceEquals(item, primaryItem);
    }

    private static void ConfigureSelectionBoxButton(
      RibbonPanelInfo panelInfo,
      PushButtonInfo buttonInfo
    )
    {
      RibbonTab ribbonTab = ComponentManager.Ribbon.Tabs
        .Single(item => item.Title == Globals.AddinTabName);

      RibbonPanel ribbonPanel = ribbonTab.Panels
        .Single(item =>
          item.Source != null &&
          item.Source.Title == panelInfo.Panel.Name);

      // Matched on the text the Revit button was given. Single throws when no button, or more than
      // one, on the panel carries that text.
      RibbonButton ribbonButton = ribbonPanel.Source.Items
        .OfType<RibbonButton>()
        .Single(item => item.Text ==
          buttonInfo.Button.ItemText);

      ribbonButton.Size = RibbonItemSize.Large;
      ribbonButton.Orientation =
        System.Windows.Controls.Orientation.Vertical;
    }

    private static bool SetRibbonPanelBackground(
      RibbonPanelInfo panelInfo,
      System.Windows.Media.Brush headerBrush,
      System.Windows.Media.Brush panelBrush
    )
    {
      RibbonPanel ribbonPanel = panelInfo.NativePanel;

      // NativePanel is null when AddPanel could not find the AdWindows panel. Returning false
      // tells the caller that nothing was coloured.
      if (ribbonPanel == null)
      {
        Logger.Write(
          "Ribbon panel not found: '" + panelInfo.PanelName + "'.",
          LogLevel.Debug
        );

        return false;
      }

      ribbonPanel.CustomPanelTitleBarBackground = headerBrush;
      ribbonPanel.CustomPanelBackground = panelBrush;

      return true;
    }

    /// <summary>
    /// Always false, so the light brushes are always the ones applied.
    /// </summary>
    private static bool IsRevitDarkThemeActive() => false;

    private static System.Windows.Media.Brush CreateBrush(
      byte red,
      byte green,
      byte blue
    )
    {
      System.Windows.Media.SolidColorBrush brush =
        new System.Windows.Media.SolidColorBrush(
          System.Windows.Media.Color.FromRgb(
            red,
            green,
            blue
          )
        );

      // A frozen brush is immutable, so one instance can be shared by every panel that uses it.
      brush.Freeze();

      return brush;
    }
  }
}
