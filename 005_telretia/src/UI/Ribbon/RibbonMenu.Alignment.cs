/*
 * Builds the alignment panel as four stacked groups of three small icon-only buttons. Each
 * button's command and action come from two parallel arrays. A row with only two commands gets a
 * disabled placeholder in its third slot, because every stack takes exactly three items. Every
 * working button is enabled only when the alignment service supports the current view, and the
 * arrange button also needs the tag service to support it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Windows;
using telretia.Core;
using telretia.Modules.Alignment;

namespace telretia.UI.Ribbon
{
  internal static partial class RibbonMenu
  {
    private static void RegisterAlignmentPanel(
      Autodesk.Revit.UI.UIControlledApplication application)
    {
      RibbonPanelInfo panel = AddPanel(
        application,
        new RibbonPanelInfo
        {
          PanelName = "Alignment_PanelName".Translate(),
          VisibleInDocuments = RibbonDocumentScope.ProjectDocument,
          EnabledInDocuments = RibbonDocumentScope.ProjectDocument
        }
      );

      Type[][] commandRows = new[]
      {
        new[]
        {
          typeof(AlignLeftCommand),
          typeof(AlignCenterCommand),
          typeof(AlignRightCommand)
        },
        new[]
        {
          typeof(AlignTopCommand),
          typeof(AlignMiddleCommand),
          typeof(AlignBottomCommand)
        },
        new[]
        {
          typeof(DistributeHorizontallyCommand),
          typeof(DistributeVerticallyCommand),
          typeof(ArrangeTagsCommand)
        },
        new[]
        {
          typeof(UntangleHorizontallyCommand),
          typeof(UntangleVerticallyCommand)
        }
      };

      // Row and column must match commandRows entry for entry, because both arrays are indexed
      // with the same pair.
      AlignmentAction[][] actionRows = new[]
      {
        new[]
        {
          AlignmentAction.Left,
          AlignmentAction.Center,
          AlignmentAction.Right
        },
        new[]
        {
          AlignmentAction.Top,
          AlignmentAction.Middle,
          AlignmentAction.Bottom
        },
        new[]
        {
          AlignmentAction.DistributeHorizontally,
          AlignmentAction.DistributeVertically,
          AlignmentAction.Arrange
        },
        new[]
        {
          AlignmentAction.UntangleHorizontally,
          AlignmentAction.UntangleVertically
        }
      };

      for (int row = 0; row < commandRows.Length; row++)
      {
        PushButtonInfo[] buttons = new PushButtonInfo[3];
        for (int column = 0; column < commandRows[row].Length; column++)
        {
          // Declared inside the loop, so each EnabledCondition captures its own action.
          AlignmentAction action = actionRows[row][column];
          string key = "Alignment_" + action.ToString();

          buttons[column] = new PushButtonInfo
          {
            ButtonName = key,
            ButtonText = key.Translate(),
            ButtonClass = commandRows[row][column].FullName,
            ButtonTooltip = (key + "Tooltip").Translate(),
            ButtonLongDescription =
              (key + "LongDescription").Translate(),
            IconKey = key,
            VisibleInDocuments =
              RibbonDocumentScope.ProjectDocument,
            EnabledInDocuments =
              RibbonDocumentScope.ProjectDocument,
            EnabledCondition = () =>
              AlignmentService.SupportsView(Globals.CurrentView) &&
              (action != AlignmentAction.Arrange ||
                ArrangeTagsService.SupportsView(Globals.CurrentView))
          };
          buttons[column].PushButtonData =
            CreatePushButtonData(buttons[column]);
        }

        // Fills the empty third slot of a two-command row.
        if (commandRows[row].Length == 2)
        {
          buttons[2] = new PushButtonInfo
          {
            ButtonName = "Alignment_Placeholder",
            ButtonText = panel.PanelName,
            ButtonClass =
              typeof(AlignmentPlaceholderCommand).FullName,
            IconKey = "Alignment_Placeholder",
            VisibleInDocuments =
              RibbonDocumentScope.ProjectDocument,
            EnabledInDocuments =
              RibbonDocumentScope.ProjectDocument,
            EnabledCondition = () => false
          };
          buttons[2].PushButtonData =
            CreatePushButtonData(buttons[2]);
        }

        IList<Autodesk.Revit.UI.RibbonItem> addedItems =
          panel.Panel.AddStackedItems(
            buttons[0].PushButtonData,
            buttons[1].PushButtonData,
            buttons[2].PushButtonData
          );

        for (int column = 0; column < buttons.Length; column++)
        {
          buttons[column].Button =
            (Autodesk.Revit.UI.PushButton)addedItems[column];
          ApplyPushButtonInfo(buttons[column]);

          // Slots beyond the row's command count hold the placeholder. It is disabled at once,
          // before the first state update runs.
          if (column >= commandRows[row].Length)
            buttons[column].Button.Enabled = false;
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

      // Reuses the work view button search to hide the text on every alignment button.
      foreach (RibbonButton nativeButton in
        GetNativeButtons(ribbonPanel.Source.Items))
      {
        nativeButton.ShowText = false;
      }
    }
  }
}
