/*
 * Builds the work view panel as three stacked groups of three small icon-only buttons, and keeps
 * its plane toggle in step with the document. Each button's position decides its command through a
 * fixed index into the commands array. After creation, the native AdWindows buttons are found so
 * their text can be hidden and the plane toggle can be made checkable. ApplyWorkViewRibbonState
 * then refreshes the toggle's checked state and the button icons on every ribbon update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Windows;
using telretia.Core;
using telretia.Modules.WorkViews;

namespace telretia.UI.Ribbon
{
  internal static partial class RibbonMenu
  {
    /// <summary>
    /// Native button whose checked state mirrors WorkViewPreview.IsEnabled for the current
    /// document.
    /// </summary>
    private static RibbonButton _workViewPlaneToggle;
    /// <summary>
    /// Work view buttons get no icon key, so their images are set from this list on every update.
    /// </summary>
    private static readonly List<PushButtonInfo> WorkViewButtons =
      new List<PushButtonInfo>();

    private static void RegisterWorkViewsPanel(
      Autodesk.Revit.UI.UIControlledApplication application)
    {
      RibbonPanelInfo panel = AddPanel(
        application,
        new RibbonPanelInfo
        {
          PanelName = "WorkViews_PanelName".Translate(),
          VisibleInDocuments = RibbonDocumentScope.ProjectDocument,
          EnabledInDocuments = RibbonDocumentScope.ProjectDocument
        }
      );

      Type[] commands = new[]
      {
        typeof(ToggleWorkSectionPlaneCommand),
        typeof(WorkSectionFromAboveCommand),
        typeof(RotateWorkSectionClockwiseCommand),
        typeof(WorkSectionFromLeftCommand),
        typeof(SwitchToWorkSectionCommand),
        typeof(WorkSectionFromRightCommand),
        typeof(OpenWorkViewSettingsCommand),
        typeof(WorkSectionFromBelowCommand),
        typeof(RotateWorkSectionCounterclockwiseCommand)
      };
      // Cleared so that registering again does not leave stale buttons in the list.
      WorkViewButtons.Clear();

      for (int row = 0; row < 3; row++)
      {
        PushButtonInfo[] buttons = new PushButtonInfo[3];
        for (int column = 0; column < 3; column++)
        {
          // Entry `column` of stack `row` uses index column*3+row. For example, stack 1, entry 2
          // gets index 7, WorkSectionFromBelowCommand. The cast assumes that WorkViewAction value
          // n belongs to commands[n].
          int index = column * 3 + row;
          WorkViewAction action = (WorkViewAction)index;
          string key = "WorkViews_" + action.ToString();

          buttons[column] = new PushButtonInfo
          {
            ButtonName = key,
            ButtonText = key.Translate(),
            ButtonClass = commands[index].FullName,
            ButtonTooltip = (key + "Tooltip").Translate(),
            ButtonLongDescription =
              (key + "LongDescription").Translate(),
            VisibleInDocuments =
              RibbonDocumentScope.ProjectDocument,
            EnabledInDocuments =
              RibbonDocumentScope.ProjectDocument,
            EnabledCondition =
              action == WorkViewAction.RotateClockwise
              || action == WorkViewAction.RotateCounterclockwise
                ? new Func<bool>(CanRotateWorkSection)
                : null
          };
          buttons[column].PushButtonData =
            CreatePushButtonData(buttons[column]);
          WorkViewButtons.Add(buttons[column]);
        }

        // One stacked group per outer pass. AddStackedItems returns the items in the order given,
        // which matches buttons[0..2].
        IList<Autodesk.Revit.UI.RibbonItem> addedItems =
          panel.Panel.AddStackedItems(
            buttons[0].PushButtonData,
            buttons[1].PushButtonData,
            buttons[2].PushButtonData
          );

        for (int column = 0; column < 3; column++)
        {
          buttons[column].Button =
            (Autodesk.Revit.UI.PushButton)addedItems[column];
          ApplyPushButtonInfo(buttons[column]);
        }
      }

      Autodesk.Windows.RibbonTab ribbonTab =
          ComponentManager.Ribbon.Tabs
            .Single(item =>
              item.Title == Globals.AddinTabName
            );
      Autodesk.Windows.RibbonPanel ribbonPanel =
          ribbonTab.Panels
            .Single(item =>
              item.Source != null &&
              item.Source.Title == panel.Panel.Name
            );
      RibbonButton[] nativeButtons =
          GetNativeButtons(
            ribbonPanel.Source.Items
          )
          .ToArray();

      // Every button on the panel is set to show its icon only.
      foreach (RibbonButton nativeButton in nativeButtons)
        nativeButton.ShowText = false;

      // Found by the translated text of the toggle key. Single throws if no button on the panel
      // carries that text, or more than one does.
      _workViewPlaneToggle = nativeButtons.Single(item =>
          item.Text ==
          "WorkViews_TogglePlane".Translate()
        );
      _workViewPlaneToggle.IsCheckable = true;
      ApplyWorkViewRibbonState();
    }

    private static bool CanRotateWorkSection()
    {
      Document document = Globals.CurrentDocument;
      if (document == null ||
        !document.IsValidObject ||
        document.IsFamilyDocument)
      {
        return false;
      }

      ViewSection section =
        WorkViewService.GetSection(
          document,
          WorkViewStorage.Load(document)
        );
      // Rotation is allowed only when the stored section looks straight up or down. Direction
      // (0,0,-1) gives |Z| = 1 and passes, while a normalised Z of 0.995 fails.
      return section != null &&
        Math.Abs(
          section.ViewDirection.Normalize().Z
        ) > 0.999999999;
    }

    private static IEnumerable<RibbonButton>
      GetNativeButtons(
        IEnumerable<RibbonItem> items
      )
    {
      foreach (RibbonItem item in items)
      {
        if (item is RibbonButton button)
          yield return button;

        // Also descends into row panels, so buttons nested inside them are included.
        if (item is RibbonRowPanel rowPanel)
        {
          foreach (RibbonButton nestedButton in
            GetNativeButtons(rowPanel.Items))
          {
            yield return nestedButton;
          }
        }
      }
    }

    private static void ApplyWorkViewRibbonState()
    {
      if (_workViewPlaneToggle != null)
      {
        _workViewPlaneToggle.IsChecked =
          WorkViewPreview.IsEnabled(
            Globals.CurrentDocument
          );
      }

      foreach (PushButtonInfo button in WorkViewButtons)
      {
        // Icons are looked up by button name on every update, not only at creation.
        button.Button.Image =
          RibbonIconHelper.GetSmallIcon(button.ButtonName);
      }
    }
  }
}
