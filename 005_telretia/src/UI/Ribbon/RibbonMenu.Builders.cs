/*
 * Builds the ribbon content: panels, push buttons and split buttons. Each element is registered in
 * the shared Panels and Items lists so that later state updates can show, enable and colour it.
 * Every creation path fills in an info object, creates the Revit item from it, writes the created
 * item back into the info and then adds the info to a list. RegisterRibbonContent runs these steps
 * in a fixed order, and that order is the order the panels take on the tab. Some steps reach into
 * the native AdWindows controls, so they must follow the Revit call that created those controls.
 */
using System;
using System.Linq;
using Autodesk.Windows;
using telretia.Core;

namespace telretia.UI.Ribbon
{
  internal static partial class RibbonMenu
  {
    internal static Autodesk.Revit.UI.RibbonPanel AddPersonalDynamoPanel(
      Autodesk.Revit.UI.RibbonPanel original,
      string name)
    {
      // The source panel is found by reference among the registered panels. Single throws if the
      // given panel was not created through AddPanel.
      RibbonPanelInfo sourcePanel = Panels
        .Single(info => ReferenceEquals(
          info.Panel,
          original
        ));
      // The new panel copies the source panel's four brushes, so it is coloured like the panel it
      // was derived from.
      RibbonPanelInfo panelInfo = new RibbonPanelInfo
      {
        PanelName = name,
        VisibleInDocuments =
          RibbonDocumentScope.Any,
        EnabledInDocuments =
          RibbonDocumentScope.Any,
        LightHeaderBrush =
          sourcePanel.LightHeaderBrush,
        LightPanelBrush =
          sourcePanel.LightPanelBrush,
        DarkHeaderBrush =
          sourcePanel.DarkHeaderBrush,
        DarkPanelBrush =
          sourcePanel.DarkPanelBrush
      };

      Autodesk.Revit.UI.RibbonPanel panel = AddPanel(
        Globals.UIConApp,
        panelInfo)
        .Panel;
      // Hidden only until the next state update. The panel is in Panels with scope Any, so
      // ApplyRibbonState then decides its visibility.
      panel.Visible = false;
      // Clearing the stored theme defeats the duplicate-theme check, so the new panel is coloured
      // straight away.
      _lastAppliedThemeName = string.Empty;
      ApplyRibbonPanelColors();

      return panel;
    }

    private static RibbonPanelInfo AddPanel(
      Autodesk.Revit.UI.UIControlledApplication uiApp,
      RibbonPanelInfo panelInfo
    )
    {
      // Creating the panel on a tab that does not exist throws, so Initialize must create the tab
      // first.
      panelInfo.Panel = uiApp.CreateRibbonPanel(
        Globals.AddinTabName,
        panelInfo.PanelName
      );
      // Looks up the AdWindows counterpart by tab title and panel title. The result is null when
      // the ribbon, the tab or the panel cannot be found, and SingleOrDefault throws if two panels
      // share the title.
      panelInfo.NativePanel = ComponentManager.Ribbon
        ?.Tabs
        .SingleOrDefault(tab => tab.Title == Globals.AddinTabName)
        ?.Panels
        .SingleOrDefault(panel =>
          panel.Source?.Title == panelInfo.PanelName);

      // Only panels in this list take part in visibility, enabling, colouring and shutdown
      // removal.
      Panels.Add(panelInfo);

      Logger.Write(
        "Ribbon panel created: " + panelInfo.PanelName,
        LogLevel.Debug
      );

      return panelInfo;
    }

    private static PushButtonInfo AddPushButton(
      RibbonPanelInfo panelInfo,
      PushButtonInfo buttonInfo
    )
    {
      // Panel buttons get their caption split onto two lines. For example, "Check For Updates"
      // becomes "Check For" and "Updates".
      buttonInfo.ButtonText = FormatRibbonButtonText(
        buttonInfo.ButtonText
      );
      buttonInfo.PushButtonData = CreatePushButtonData(
        buttonInfo
      );
      // AddItem returns a general ribbon item. If the cast yields null, ApplyPushButtonInfo
      // throws.
      buttonInfo.Button = panelInfo.Panel.AddItem(
          buttonInfo.PushButtonData
        ) as Autodesk.Revit.UI.PushButton;

      ApplyPushButtonInfo(buttonInfo);

      Logger.Write(
        "Push button created: " + buttonInfo.ButtonName,
        LogLevel.Debug
      );

      return buttonInfo;
    }

    private static PushButtonInfo AddPushButton(
      SplitButtonInfo splitButtonInfo,
      PushButtonInfo buttonInfo
    )
    {
      // The caption is not reformatted here, so entries inside a split button keep their text on
      // one line.
      buttonInfo.PushButtonData = CreatePushButtonData(
        buttonInfo
      );
      // The first push button added becomes the split button's first item, which
      // ConfigureSecurityMenu later treats as the face.
      buttonInfo.Button = splitButtonInfo.SplitButton
        .AddPushButton(buttonInfo.PushButtonData);

      ApplyPushButtonInfo(buttonInfo);

      Logger.Write(
        "Push button created in split button: " + buttonInfo.ButtonName,
        LogLevel.Debug
      );

      return buttonInfo;
    }

    private static SplitButtonInfo AddSplitButton(
      RibbonPanelInfo panelInfo,
      SplitButtonInfo splitButtonInfo
    )
    {
      splitButtonInfo.SplitButtonText = FormatRibbonButtonText(
        splitButtonInfo.SplitButtonText
      );
      splitButtonInfo.SplitButtonData = new Autodesk.Revit.UI.SplitButtonData(
        splitButtonInfo.SplitButtonName,
        splitButtonInfo.SplitButtonText
      );

      if (!string.IsNullOrWhiteSpace(
        splitButtonInfo.ButtonTooltip
      ))
      {
        splitButtonInfo.SplitButtonData.ToolTip =
          splitButtonInfo.ButtonTooltip;
      }

      if (!string.IsNullOrWhiteSpace(
        splitButtonInfo.ButtonLongDescription
      ))
      {
        splitButtonInfo.SplitButtonData.LongDescription =
          splitButtonInfo.ButtonLongDescription;
      }

      // The null check below turns a failed cast into an exception carrying the split button's
      // name.
      splitButtonInfo.SplitButton = panelInfo.Panel.AddItem(
        splitButtonInfo.SplitButtonData
      ) as Autodesk.Revit.UI.SplitButton;

      if (splitButtonInfo.SplitButton == null)
      {
        throw new InvalidOperationException(
          "Ribbon item is not a split button: " +
          splitButtonInfo.SplitButtonName
        );
      }

      splitButtonInfo.SplitButton.IsSynchronizedWithCurrentItem =
        splitButtonInfo.IsSynchronizedWithCurrentItem;
      // Item is the handle that ApplyRibbonState uses to set Visible and Enabled. Adding the split
      // button to Items makes the whole split button follow its own scopes.
      splitButtonInfo.Item = splitButtonInfo.SplitButton;

      Items.Add(splitButtonInfo);

      Logger.Write(
        "Split button created: " + splitButtonInfo.SplitButtonName,
        LogLevel.Debug
      );

      return splitButtonInfo;
    }

    private static string FormatRibbonButtonText(string text)
    {
      // Blank text, and text that already contains a line break, is returned unchanged.
      if (string.IsNullOrWhiteSpace(text) ||
        text.Contains("\n") ||
        text.Contains("\r"))
      {
        return text;
      }

      int bestSpaceIndex = -1;

      // Positions 0 and Length-1 are skipped, so a leading or trailing space never becomes the
      // break.
      for (int i = 1; i < text.Length - 1; i++)
      {
        if (text[i] != ' ')
          continue;

        // Picks the space closest to the middle, measured as the distance between twice the index
        // and the length. Ties keep the earlier space. In "Check For Updates" (length 17) the
        // spaces are at 5 and 9, with distances 7 and 1, so index 9 is chosen.
        if (bestSpaceIndex < 0 ||
          Math.Abs(text.Length - 2 * i) <
          Math.Abs(text.Length - 2 * bestSpaceIndex))
        {
          bestSpaceIndex = i;
        }
      }

      if (bestSpaceIndex >= 0)
      {
        // Spaces next to the break are trimmed, so runs of spaces do not leave blanks at the line
        // ends.
        return text.Substring(0, bestSpaceIndex).TrimEnd() +
          Environment.NewLine +
          text.Substring(bestSpaceIndex + 1).TrimStart();
      }

      // A single word has no inner space and stays as it is.
      return text;
    }

    private static Autodesk.Revit.UI.PushButtonData CreatePushButtonData(
      PushButtonInfo buttonInfo
    )
    {
      // Every button runs a command class from this add-in's assembly. _assemblyPath must be set
      // before any button is built, which Initialize does first.
      Autodesk.Revit.UI.PushButtonData pushButtonData = new Autodesk.Revit.UI.PushButtonData(
          buttonInfo.ButtonName,
          buttonInfo.ButtonText,
          _assemblyPath,
          buttonInfo.ButtonClass
        );

      if (!string.IsNullOrWhiteSpace(buttonInfo.ButtonTooltip))
      {
        pushButtonData.ToolTip =
          buttonInfo.ButtonTooltip;
      }

      if (!string.IsNullOrWhiteSpace(
        buttonInfo.ButtonLongDescription
      ))
      {
        pushButtonData.LongDescription =
          buttonInfo.ButtonLongDescription;
      }

      // An availability class lets Revit decide whether the command can run, independently of the
      // Enabled state set by ApplyRibbonState.
      if (!string.IsNullOrWhiteSpace(
        buttonInfo.AvailabilityClassName
      ))
      {
        pushButtonData.AvailabilityClassName =
          buttonInfo.AvailabilityClassName;
      }

      if (!string.IsNullOrWhiteSpace(
        buttonInfo.IconKey
      ))
      {
        // The icon is applied to the creation data here, before the Revit item exists.
        RibbonIconHelper.ApplyIconToPushButtonData(
          pushButtonData,
          buttonInfo.IconKey
        );
      }

      return pushButtonData;
    }

    private static void ApplyPushButtonInfo(
      PushButtonInfo buttonInfo
    )
    {
      // Covers an AddItem result that was not a push button and a stacked item that was not
      // created.
      if (buttonInfo.Button == null)
      {
        throw new InvalidOperationException(
          "Push button was not created: " +
          buttonInfo.ButtonName
        );
      }

      // Item is the handle that ApplyRibbonState uses to set Visible and Enabled.
      buttonInfo.Item = buttonInfo.Button;

      if (!string.IsNullOrWhiteSpace(
        buttonInfo.ButtonTooltip
      ))
      {
        // Tooltip and long description are also set on the created button, not only on the
        // creation data.
        buttonInfo.Button.ToolTip =
          buttonInfo.ButtonTooltip;
      }

      if (!string.IsNullOrWhiteSpace(
        buttonInfo.ButtonLongDescription
      ))
      {
        buttonInfo.Button.LongDescription =
          buttonInfo.ButtonLongDescription;
      }

      if (!string.IsNullOrWhiteSpace(
        buttonInfo.IconKey
      ))
      {
        // Registers the created button under its icon key so the icon helper can reapply the icon
        // later.
        RibbonIconHelper.RegisterPushButtonIcon(
          buttonInfo.Button,
          buttonInfo.IconKey
        );
      }

      // From here on the button takes part in every state update. Work view and alignment buttons
      // also come through this method, so they are included too.
      Items.Add(buttonInfo);
    }

    /// <summary>
    /// Creates all panels and buttons in their ribbon order. Each panel's scopes, brushes and
    /// conditions are stored on its info object and evaluated on every ApplyRibbonState. The Views
    /// section also calls out to RegisterPointCloudSwitcher, RegisterWorkViewsPanel and
    /// RegisterAlignmentPanel, so those panels sit between Views and Assemblies.
    /// </summary>
    private static void RegisterRibbonContent(
      Autodesk.Revit.UI.UIControlledApplication uiApp
    )
    {
      // ==================================================
      // GENERAL
      // ==================================================

      RibbonPanelInfo generalPanel =
        AddPanel(
          uiApp,
          new RibbonPanelInfo
          {
            PanelName =
              i18n.GetString("RibbonTab_General"),
            VisibleInDocuments =
              RibbonDocumentScope.AnyDocument,
            EnabledInDocuments =
              RibbonDocumentScope.AnyDocument,
            LightHeaderBrush =
              CreateBrush(210, 225, 245),
            LightPanelBrush =
              CreateBrush(238, 244, 252),
            DarkHeaderBrush =
              CreateBrush(68, 82, 100),
            DarkPanelBrush =
              CreateBrush(46, 55, 68)
          }
        );

      // The licence split button groups the licence manager, bug report, update check and add-in
      // folder commands. It is itself in Items, so it follows its own document scopes.
      SplitButtonInfo securitySplitButtonInfo = AddSplitButton(
        generalPanel,
        new SplitButtonInfo
        {
          SplitButtonName =
            "Securitysplitbutton",

          SplitButtonText =
            "RibbonButtonText_ManageLicense".Translate(),

          ButtonTooltip =
            "RibbonButtonTooltip_Securitysplitbutton".Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_Securitysplitbutton"
              .Translate(),

          IsSynchronizedWithCurrentItem = false,

          VisibleInDocuments =
            RibbonDocumentScope.AnyDocument,

          EnabledInDocuments =
            RibbonDocumentScope.AnyDocument
        }
      );

      // Added first, so ConfigureSecurityMenu makes it the split button's face and hides it from
      // the drop-down.
      AddPushButton(
        securitySplitButtonInfo,
        new PushButtonInfo
        {
          ButtonName =
            "OpenLicenseManager",

          ButtonText =
            "RibbonButtonText_ManageLicense".Translate(),

          ButtonClass =
            typeof(telretia.Core.Security.OpenLicenseManager).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_OpenLicenseManager"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_OpenLicenseManager"
              .Translate(),

          IconKey =
            "CORE_Open_License_Manager",

          VisibleInDocuments =
            RibbonDocumentScope.AnyDocument,

          EnabledInDocuments =
            RibbonDocumentScope.AnyDocument
        }
      );

      AddPushButton(
        securitySplitButtonInfo,
        new PushButtonInfo
        {
          ButtonName =
            "ReportABug",

          ButtonText =
            "RibbonButtonText_ReportABug".Translate(),

          ButtonClass =
            typeof(telretia.Core.Security.OpenBugReport).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_ReportABug".Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_ReportABug"
              .Translate(),

          VisibleInDocuments =
            RibbonDocumentScope.AnyDocument,

          EnabledInDocuments =
            RibbonDocumentScope.AnyDocument
        }
      );

      AddPushButton(
        securitySplitButtonInfo,
        new PushButtonInfo
        {
          ButtonName =
            "CheckForUpdates",

          ButtonText =
            "WindowButtonText_CheckForUpdates".Translate(),

          ButtonClass =
            typeof(telretia.Core.Security.CheckForUpdates).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_CheckForUpdates"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_CheckForUpdates"
              .Translate(),

          VisibleInDocuments =
            RibbonDocumentScope.AnyDocument,

          EnabledInDocuments =
            RibbonDocumentScope.AnyDocument
        }
      );

      AddPushButton(
        securitySplitButtonInfo,
        new PushButtonInfo
        {
          ButtonName =
            "OpenAddinFolder",

          ButtonText =
            "RibbonButtonText_OpenAddinFolder"
              .Translate(),

          ButtonClass =
            typeof(telretia.Core.Security.OpenAddinFolder).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_OpenAddinFolder"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_OpenAddinFolder"
              .Translate(),

          VisibleInDocuments =
            RibbonDocumentScope.AnyDocument,

          EnabledInDocuments =
            RibbonDocumentScope.AnyDocument
        }
      );

      // Must run after all four entries exist, because it takes item 0 as the face and filters the
      // list. It also needs the native panel that the Revit calls above have created.
      ConfigureSecurityMenu(
        generalPanel
      );

      // With LicensedFeature and Hide, the button is hidden unless a licence is active and the
      // feature set contains "rx". Without that, it is hidden rather than only disabled.
      AddPushButton(
        generalPanel,
        new PushButtonInfo
        {
          ButtonName =
            "OpenChat",

          ButtonText =
            "Chat_Title".Translate(),

          ButtonClass =
            typeof(telretia.Modules.Chat.OpenChatCommand).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_OpenChat"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_OpenChat"
              .Translate(),

          IconKey =
            "Chat_Open",

          LicenseRequirement =
            RibbonLicenseRequirement.LicensedFeature,

          RequiredFeatureKey =
            "rx",

          UnavailableBehavior =
            RibbonUnavailableBehavior.Hide,

          VisibleInDocuments =
            RibbonDocumentScope.AnyDocument,

          EnabledInDocuments =
            RibbonDocumentScope.AnyDocument
        }
      );

      // This panel has no brushes, so it is never coloured. Its VisibleCondition reads the setting
      // on every state update, so turning the module on or off shows or hides the panel at the
      // next update.
      RibbonPanelInfo startPagePanel = AddPanel(
        uiApp,
        new RibbonPanelInfo
        {
          PanelName =
            "StartPage_Title".Translate(),
          VisibleInDocuments =
            RibbonDocumentScope.Any,
          EnabledInDocuments =
            RibbonDocumentScope.Any,
          VisibleCondition =
            () => telretia.Core.Settings.Settings.ModuleStartPageActive.Value
        }
      );

      // Uses the command class as its own availability class as well. The icon key is the one the
      // settings button also uses.
      AddPushButton(
        startPagePanel,
        new PushButtonInfo
        {
          ButtonName =
            "StartPage",
          ButtonText =
            "StartPage_Title".Translate(),
          ButtonClass =
            typeof(telretia.Modules.StartPage.StartPageToggleCommand).FullName,
          ButtonTooltip =
            "RibbonButtonTooltip_StartPage"
              .Translate(),
          ButtonLongDescription =
            "RibbonButtonLongDescription_StartPage"
              .Translate(),
          AvailabilityClassName =
            typeof(telretia.Modules.StartPage.StartPageToggleCommand).FullName,
          IconKey =
            "CORE_Open_Settings",
          VisibleInDocuments =
            RibbonDocumentScope.Any,
          EnabledInDocuments =
            RibbonDocumentScope.Any
        }
      );

      // Added to the general panel through generalPanel, even though the start page panel was
      // created in between.
      AddPushButton(
        generalPanel,
        new PushButtonInfo
        {
          ButtonName =
            "settings",

          ButtonText =
            "RibbonButtonText_Settings"
              .Translate(),

          ButtonClass =
            typeof(telretia.Core.Settings.OpenSettings).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_settings"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_settings"
              .Translate(),

          IconKey =
            "CORE_Open_Settings",

          VisibleInDocuments =
            RibbonDocumentScope.AnyDocument,

          EnabledInDocuments =
            RibbonDocumentScope.AnyDocument
        }
      );

      AddPushButton(
        generalPanel,
        new PushButtonInfo
        {
          ButtonName =
            "OpenDialogHandler",

          ButtonText =
            "RibbonButtonText_OpenDialogHandler"
              .Translate(),

          ButtonClass =
            typeof(telretia.Modules.DialogHandler.OpenDialogHandlerWindow).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_OpenDialogHandler"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_OpenDialogHandler"
              .Translate(),

          IconKey =
            "DialogHandler_Open",

          VisibleInDocuments =
            RibbonDocumentScope.AnyDocument,

          EnabledInDocuments =
            RibbonDocumentScope.AnyDocument
        }
      );

      // ==================================================
      // VIEWS
      // ==================================================

      RibbonPanelInfo views =
        AddPanel(
          uiApp,
          new RibbonPanelInfo
          {
            PanelName =
              i18n.GetString("RibbonTab_Views"),
            VisibleInDocuments =
              RibbonDocumentScope.ProjectDocument,
            EnabledInDocuments =
              RibbonDocumentScope.ProjectDocument,
            LightHeaderBrush =
              CreateBrush(205, 225, 245),
            LightPanelBrush =
              CreateBrush(238, 246, 252),
            DarkHeaderBrush =
              CreateBrush(55, 78, 102),
            DarkPanelBrush =
              CreateBrush(38, 52, 68)
          }
        );

      // Kept in a variable because ConfigureSelectionBoxButton needs its item text to find the
      // native button.
      PushButtonInfo selectionBoxButton = AddPushButton(
          views,
          new PushButtonInfo
          {
            ButtonName =
              "FitSelectionBox",

            ButtonText =
              "RibbonButtonText_WorkViewsSelectionBox"
                .Translate(),

            ButtonClass =
              typeof(telretia.Modules.WorkViews.FitSelectionBoxCommand).FullName,

            ButtonTooltip =
              "RibbonButtonTooltip_WorkViewsSelectionBox"
                .Translate(),

            ButtonLongDescription =
              "RibbonButtonLongDescription_FitSelectionBox"
                .Translate(),

            IconKey =
              "WorkViews_SelectionBox",

            VisibleInDocuments =
              RibbonDocumentScope.ProjectDocument,

            EnabledInDocuments =
              RibbonDocumentScope.ProjectDocument,

            EnabledCondition = () =>
              Globals.CurrentView is
                Autodesk.Revit.DB.View3D view3D &&
              !view3D.IsPerspective &&
              !view3D.IsTemplate
          }
        );

      // Runs after AddPushButton so that the native button exists. It makes the button large with
      // its icon above the text.
      ConfigureSelectionBoxButton(
        views,
        selectionBoxButton
      );

      AddPushButton(
        views,
        new PushButtonInfo
        {
          ButtonName =
            "DudeWheresMyElement",

          ButtonText =
            "Dude_Title".Translate(),

          ButtonClass =
            typeof(telretia.Modules.DudeWheresMyElement.DiagnoseVisibilityCommand).FullName,

          IconKey =
            "DudeWheresMyElement",

          ButtonTooltip =
            "Dude_Tooltip".Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_DudeWheresMyElement"
              .Translate(),
          VisibleInDocuments =
            RibbonDocumentScope.ProjectDocument,
          EnabledInDocuments =
            RibbonDocumentScope.ProjectDocument
        }
      );

      AddPushButton(
        views,
        new PushButtonInfo
        {
          ButtonName =
            "DocumentEditHistoryCompare",

          ButtonText =
            "RibbonButtonText_DocumentEditHistoryCompare"
              .Translate(),

          ButtonClass =
            typeof(telretia.Modules.DocumentEditHistory.OpenDocumentEditHistoryCompareCommand).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_DocumentEditHistoryCompare"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_DocumentEditHistoryCompare"
              .Translate(),

          IconKey =
            "DocumentEditHistory_Compare",

          LicenseRequirement =
            RibbonLicenseRequirement.LicensedFeature,

          RequiredFeatureKey =
            "rx",

          UnavailableBehavior =
            RibbonUnavailableBehavior.Hide,

          VisibleCondition =
            () => telretia.Core.Settings.Settings.ModuleDocumentEditHistoryActive.Value,

          VisibleWorksharingRequirement =
            RibbonWorksharingRequirement.CloudWorksharedDocument,

          VisibleInDocuments =
            RibbonDocumentScope.ProjectDocument,

          EnabledInDocuments =
            RibbonDocumentScope.ProjectDocument,

          EnabledCondition = () =>
            Globals.CurrentView is
              Autodesk.Revit.DB.View3D
        }
      );

      AddPushButton(
        views,
        new PushButtonInfo
        {
          ButtonName =
            "DocumentEditHistoryFreeze",

          ButtonText =
            "RibbonButtonText_DocumentEditHistoryFreeze"
              .Translate(),

          ButtonClass =
            typeof(telretia.Modules.DocumentEditHistory.OpenDocumentEditHistoryFreezeCommand).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_DocumentEditHistoryFreeze"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_DocumentEditHistoryFreeze"
              .Translate(),

          IconKey =
            "DocumentEditHistory_Freeze",

          LicenseRequirement =
            RibbonLicenseRequirement.LicensedFeature,

          RequiredFeatureKey =
            "rx",

          UnavailableBehavior =
            RibbonUnavailableBehavior.Hide,

          VisibleCondition =
            () => telretia.Core.Settings.Settings.ModuleDocumentEditHistoryActive.Value,

          VisibleWorksharingRequirement =
            RibbonWorksharingRequirement.CloudWorksharedDocument,

          VisibleInDocuments =
            RibbonDocumentScope.ProjectDocument,

          EnabledInDocuments =
            RibbonDocumentScope.ProjectDocument
        }
      );

      // Adds the point cloud toggle to the Views panel, after the buttons above.
      RegisterPointCloudSwitcher(
        views
      );

      // These two calls create their own panels. Calling them here places those panels between
      // Views and Assemblies.
      RegisterWorkViewsPanel(
        uiApp
      );

      RegisterAlignmentPanel(
        uiApp
      );

      // ==================================================
      // ASSEMBLIES
      // ==================================================

      RibbonPanelInfo assemblies =
        AddPanel(
          uiApp,
          new RibbonPanelInfo
          {
            PanelName =
              i18n.GetString("AssemblyDrawingGenerator_PanelName"),
            VisibleInDocuments =
              RibbonDocumentScope.ProjectDocument,
            EnabledInDocuments =
              RibbonDocumentScope.ProjectDocument
          }
        );

      // The Assemblies panel has no brushes, so it keeps the default look.
      AddPushButton(
        assemblies,
        new PushButtonInfo
        {
          ButtonName =
            "OpenAssemblyDrawingGenerator",

          ButtonText =
            "AssemblyDrawingGenerator_Title"
              .Translate(),

          ButtonClass =
            typeof(telretia.Modules.AssemblyDrawingGenerator.OpenAssemblyDrawingGeneratorCommand).FullName,

          ButtonTooltip =
            "AssemblyDrawingGenerator_Tooltip"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_OpenAssemblyDrawingGenerator"
              .Translate(),
          IconKey =
            "SelectionViewGenerator_Open",
          VisibleInDocuments =
            RibbonDocumentScope.ProjectDocument,
          EnabledInDocuments =
            RibbonDocumentScope.ProjectDocument
        }
      );

      // ==================================================
      // PARAMETERS
      // ==================================================

      RibbonPanelInfo parameters =
        AddPanel(
          uiApp,
          new RibbonPanelInfo
          {
            PanelName =
              i18n.GetString("RibbonTab_Parameters"),
            VisibleInDocuments =
              RibbonDocumentScope.ProjectDocument,
            EnabledInDocuments =
              RibbonDocumentScope.ProjectDocument,
            LightHeaderBrush =
              CreateBrush(245, 220, 200),
            LightPanelBrush =
              CreateBrush(252, 241, 235),
            DarkHeaderBrush =
              CreateBrush(94, 72, 58),
            DarkPanelBrush =
              CreateBrush(65, 50, 42)
          }
        );

      // No IsSynchronizedWithCurrentItem is given here, so the split button gets whatever
      // SplitButtonInfo holds by default.
      SplitButtonInfo lrpsSplitButtonInfo =
        AddSplitButton(
          parameters,
          new SplitButtonInfo
          {
            SplitButtonName =
              "LRPSsplitbutton",

            SplitButtonText =
              "RibbonSplitButtonText_LRPS"
                .Translate(),

            ButtonTooltip =
              "RibbonButtonTooltip_LRPSsplitbutton"
                .Translate(),

            ButtonLongDescription =
              "RibbonButtonLongDescription_LRPSsplitbutton"
                .Translate(),
            VisibleInDocuments =
              RibbonDocumentScope.ProjectDocument,
            EnabledInDocuments =
              RibbonDocumentScope.ProjectDocument
          }
        );

      // Being the first entry, this button is the split button's initial face.
      AddPushButton(
        lrpsSplitButtonInfo,
        new PushButtonInfo
        {
          ButtonName =
            "SetParameters",

          ButtonText =
            "RibbonButtonText_LRPS_SetParameters"
              .Translate(),

          ButtonClass =
            typeof(telretia.Modules.LRPS.ApplyLrpsJsonCommand).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_LRPS_SetParameters"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_SetParameters"
              .Translate(),

          IconKey =
            "LRPS_Open_ParameterSetter",
          VisibleInDocuments =
            RibbonDocumentScope.ProjectDocument,
          EnabledInDocuments =
            RibbonDocumentScope.ProjectDocument
        }
      );

      AddPushButton(
        lrpsSplitButtonInfo,
        new PushButtonInfo
        {
          ButtonName =
            "CreateJson",

          ButtonText =
            "RibbonButtonText_LRPS_CreateJson"
              .Translate(),

          ButtonClass =
            typeof(telretia.Modules.LRPS.ExportLrpsJsonCommand).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_LRPS_CreateJson"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_CreateJson"
              .Translate(),

          IconKey =
            "LRPS_Generate_Json",
          VisibleInDocuments =
            RibbonDocumentScope.ProjectDocument,
          EnabledInDocuments =
            RibbonDocumentScope.ProjectDocument
        }
      );

      AddPushButton(
        parameters,
        new PushButtonInfo
        {
          ButtonName =
            "OpenAssemblyParameterSync",

          ButtonText =
            "RibbonButtonText_AssemblyParameterSync"
              .Translate(),

          ButtonClass =
            typeof(telretia.Modules.AssemblyParameterSync.OpenAssemblyParameterSyncCommand).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_AssemblyParameterSync"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_AssemblyParameterSync"
              .Translate(),

          IconKey =
            "AssemblyParameterSync_Open",

          VisibleInDocuments =
            RibbonDocumentScope.ProjectDocument,
          EnabledInDocuments =
            RibbonDocumentScope.ProjectDocument
        }
      );

      // Hidden unless a licence is active and the "rx" feature is available. It reuses the icon
      // key of the parameter setter button.
      AddPushButton(
        parameters,
        new PushButtonInfo
        {
          ButtonName =
            "GenerateEikCodes",

          ButtonText =
            "EikCode_Title".Translate(),

          ButtonClass =
            typeof(telretia.Modules.EikCode.GenerateEikCodesCommand).FullName,

          ButtonTooltip =
            "EikCode_Tooltip".Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_GenerateEikCodes"
              .Translate(),

          LicenseRequirement =
            RibbonLicenseRequirement.LicensedFeature,

          RequiredFeatureKey =
            "rx",

          UnavailableBehavior =
            RibbonUnavailableBehavior.Hide,
          IconKey =
            "LRPS_Open_ParameterSetter",
          VisibleInDocuments =
            RibbonDocumentScope.ProjectDocument,
          EnabledInDocuments =
            RibbonDocumentScope.ProjectDocument
        }
      );

      // ==================================================
      // EXCEL
      // ==================================================

      RibbonPanelInfo excelPanel =
        AddPanel(
          uiApp,
          new RibbonPanelInfo
          {
            PanelName =
              i18n.GetString("RibbonTab_Excel"),
            VisibleInDocuments =
              RibbonDocumentScope.ProjectDocument,
            EnabledInDocuments =
              RibbonDocumentScope.ProjectDocument,
            LightHeaderBrush =
              CreateBrush(205, 235, 215),
            LightPanelBrush =
              CreateBrush(238, 248, 241),
            DarkHeaderBrush =
              CreateBrush(55, 90, 68),
            DarkPanelBrush =
              CreateBrush(40, 62, 48)
          }
        );

      AddPushButton(
        excelPanel,
        new PushButtonInfo
        {
          ButtonName =
            "ScheduleExcel",

          ButtonText =
            "RibbonButtonText_ScheduleExcel"
              .Translate(),

          ButtonClass =
            typeof(telretia.Modules.ScheduleExcel.ScheduleExcelCommand).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_ScheduleExcel"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_ScheduleExcel"
              .Translate(),

          IconKey =
            "ScheduleExcel",

          VisibleInDocuments =
            RibbonDocumentScope.ProjectDocument,
          EnabledInDocuments =
            RibbonDocumentScope.ProjectDocument,
          EnabledCondition = () =>
            telretia.Modules.ScheduleExcel.ScheduleExcelCommand
              .IsAvailable(Globals.CurrentView)
        }
      );

      // ==================================================
      // PIPING
      // ==================================================

      RibbonPanelInfo piping =
        AddPanel(
          uiApp,
          new RibbonPanelInfo
          {
            PanelName =
              i18n.GetString("RibbonTab_Piping"),
            VisibleInDocuments =
              RibbonDocumentScope.ProjectDocument,
            EnabledInDocuments =
              RibbonDocumentScope.ProjectDocument,
            LightHeaderBrush =
              CreateBrush(200, 230, 235),
            LightPanelBrush =
              CreateBrush(236, 247, 249),
            DarkHeaderBrush =
              CreateBrush(58, 84, 91),
            DarkPanelBrush =
              CreateBrush(42, 60, 66)
          }
        );

      AddPushButton(
        piping,
        new PushButtonInfo
        {
          ButtonName =
            "ConnectMep",

          ButtonText =
            "MepConnections_Connect"
              .Translate(),

          ButtonClass =
            typeof(telretia.Modules.MepConnections.ConnectMepCommand).FullName,

          ButtonTooltip =
            "MepConnections_ConnectTooltip"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_ConnectMep"
              .Translate(),

          IconKey =
            "MepConnections_Connect",

          VisibleInDocuments =
            RibbonDocumentScope.ProjectDocument,
          EnabledInDocuments =
            RibbonDocumentScope.ProjectDocument
        }
      );

      // Unlike the connect button, this one also names an availability class, so Revit can grey it
      // out on its own.
      AddPushButton(
        piping,
        new PushButtonInfo
        {
          ButtonName =
            "DisconnectMep",

          ButtonText =
            "MepConnections_Disconnect"
              .Translate(),

          ButtonClass =
            typeof(telretia.Modules.MepConnections.DisconnectMepCommand).FullName,

          AvailabilityClassName =
            typeof(telretia.Modules.MepConnections.DisconnectMepCommand).FullName,

          ButtonTooltip =
            "MepConnections_DisconnectTooltip"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_DisconnectMep"
              .Translate(),

          IconKey =
            "MepConnections_Disconnect",

          VisibleInDocuments =
            RibbonDocumentScope.ProjectDocument,
          EnabledInDocuments =
            RibbonDocumentScope.ProjectDocument
        }
      );

      // ==================================================
      // LOOKUP TABLES
      // ==================================================

      RibbonPanelInfo lookupTablesPanel =
        AddPanel(
          uiApp,
          new RibbonPanelInfo
          {
            PanelName =
              i18n.GetString("RibbonTab_LookupTables"),
            VisibleInDocuments =
              RibbonDocumentScope.FamilyDocument,
            EnabledInDocuments =
              RibbonDocumentScope.FamilyDocument,
            LightHeaderBrush =
              CreateBrush(230, 210, 245),
            LightPanelBrush =
              CreateBrush(244, 237, 250),
            DarkHeaderBrush =
              CreateBrush(82, 68, 100),
            DarkPanelBrush =
              CreateBrush(56, 47, 68)
          }
        );

      AddPushButton(
        lookupTablesPanel,
        new PushButtonInfo
        {
          ButtonName =
            "SizeTableNew",

          ButtonText =
            "RibbonButtonText_SizeTable_New"
              .Translate(),

          ButtonClass =
            typeof(telretia.Modules.SizeTable.CreateSizeTableCommand).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_SizeTable_New"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_SizeTable_New"
              .Translate(),

          IconKey =
            "SizeTable_New",
          VisibleInDocuments =
            RibbonDocumentScope.FamilyDocument,
          EnabledInDocuments =
            RibbonDocumentScope.FamilyDocument
        }
      );

      AddPushButton(
        lookupTablesPanel,
        new PushButtonInfo
        {
          ButtonName =
            "SizeTableExport",

          ButtonText =
            "RibbonButtonText_SizeTable_Edit"
              .Translate(),

          ButtonClass =
            typeof(telretia.Modules.SizeTable.ExportSizeTablesCommand).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_SizeTable_Edit"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_SizeTable_Edit"
              .Translate(),

          IconKey =
            "SizeTable_Edit",
          VisibleInDocuments =
            RibbonDocumentScope.FamilyDocument,
          EnabledInDocuments =
            RibbonDocumentScope.FamilyDocument
        }
      );

      AddPushButton(
        lookupTablesPanel,
        new PushButtonInfo
        {
          ButtonName =
            "SizeTableImport",

          ButtonText =
            "RibbonButtonText_SizeTable_Import"
              .Translate(),

          ButtonClass =
            typeof(telretia.Modules.SizeTable.ImportSizeTablesCommand).FullName,

          ButtonTooltip =
            "RibbonButtonTooltip_SizeTable_Import"
              .Translate(),

          ButtonLongDescription =
            "RibbonButtonLongDescription_SizeTable_Import"
              .Translate(),

          IconKey =
            "SizeTable_Import",
          VisibleInDocuments =
            RibbonDocumentScope.FamilyDocument,
          EnabledInDocuments =
            RibbonDocumentScope.FamilyDocument
        }
      );

      // ==================================================
      // DYNAMO VAULT
      // ==================================================

      RibbonPanelInfo dynamoVaultPanel =
        AddPanel(
          uiApp,
          new RibbonPanelInfo
          {
            PanelName = i18n.GetString("RibbonTab_DynamoVault"),
            VisibleInDocuments = RibbonDocumentScope.Any,
            EnabledInDocuments = RibbonDocumentScope.Any,
            LightHeaderBrush = CreateBrush(220, 220, 245),
            LightPanelBrush = CreateBrush(245, 245, 252),
            DarkHeaderBrush = CreateBrush(78, 78, 108),
            DarkPanelBrush = CreateBrush(54, 54, 74)
          }
        );

      // The panel itself is visible in every scope, but the import button is limited to
      // AnyDocument.
      AddPushButton(
        dynamoVaultPanel,
        new PushButtonInfo
        {
          ButtonName = "DynamoVaultImport",
          ButtonText = "RibbonButtonText_DynamoVault_Import".Translate(),
          ButtonClass = typeof(telretia.Modules.DynamoVault.ImportDynamoGraph).FullName,
          ButtonTooltip = "RibbonButtonTooltip_DynamoVault_Import".Translate(),
          ButtonLongDescription = "RibbonButtonLongDescription_DynamoVault_Import".Translate(),
          IconKey = "DynamoVault_Open",
          VisibleInDocuments = RibbonDocumentScope.AnyDocument,
          EnabledInDocuments = RibbonDocumentScope.AnyDocument
        }
      );

      // Scope Any and its own availability class keep this button usable in every state that the
      // panel allows.
      AddPushButton(
        dynamoVaultPanel,
        new PushButtonInfo
        {
          ButtonName = "DynamoVaultPersonalTools",
          ButtonText = "DynamoVault.Tools.Title".Translate(),
          ButtonClass = typeof(telretia.Modules.DynamoVault.ManagePersonalDynamoTools).FullName,
          ButtonTooltip = "RibbonButtonTooltip_DynamoVaultPersonalTools".Translate(),
          ButtonLongDescription = "RibbonButtonLongDescription_DynamoVaultPersonalTools".Translate(),
          AvailabilityClassName = typeof(telretia.Modules.DynamoVault.ManagePersonalDynamoTools).FullName,
          IconKey = "DynamoVault_Open",
          VisibleInDocuments = RibbonDocumentScope.Any,
          EnabledInDocuments = RibbonDocumentScope.Any
        }
      );

      // Hands both the Revit panel and the native panel to PersonalToolRibbon. ApplyRibbonState
      // later calls its Refresh, and Shutdown calls its Shutdown.
      Modules.DynamoVault.PersonalToolRibbon.Initialize(
        dynamoVaultPanel.Panel,
        dynamoVaultPanel.NativePanel
      );
    }
  }
}
