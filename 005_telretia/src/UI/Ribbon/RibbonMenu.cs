/*
 * Owns the registry of ribbon panels and items, and keeps them in step with the current document,
 * worksharing state, licence and view. Initialize creates the tab and content once, then sets up
 * an ExternalEvent. UpdateRibbonState only raises that event, and the handler runs
 * ApplyRibbonState when Revit calls it back. ApplyRibbonState evaluates each entry in Panels and
 * Items through IsVisible and IsEnabled, then refreshes colours, work view buttons, the point
 * cloud toggle and the personal tools. Shutdown removes everything and resets the shared static
 * state so that Initialize can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using telretia.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace telretia.UI.Ribbon
{
  internal static partial class RibbonMenu
  {
    // Fields and state properties
    private static readonly List<RibbonPanelInfo> Panels =
      new List<RibbonPanelInfo>();

    /// <summary>
    /// Push and split buttons whose Visible and Enabled flags are rewritten on every state update.
    /// </summary>
    private static readonly List<RibbonItemInfo> Items =
      new List<RibbonItemInfo>();

    /// <summary>
    /// Guards against double initialisation. While it is false, UpdateRibbonState does nothing.
    /// </summary>
    private static bool _isInitialized;
    private static string _assemblyPath;

    /// <summary>
    /// The ExternalEvent defers ribbon updates to a moment when Revit calls the handler back,
    /// instead of running them inside the caller.
    /// </summary>
    private static ExternalEvent _updateRibbonStateEvent;
    private static RibbonStateUpdateHandler _updateRibbonStateHandler;

    // Initialization methods
    public static void Initialize(
      Autodesk.Revit.UI.UIControlledApplication uiApp
    )
    {
      if (_isInitialized)
        return;

      if (uiApp == null)
        throw new ArgumentNullException(nameof(uiApp));

      Logger.Write(
        "Initializing ribbon menu.",
        LogLevel.Info
      );

      // Must be set before RegisterRibbonContent, because every PushButtonData points at this
      // assembly.
      _assemblyPath = Assembly.GetExecutingAssembly().Location;

      // Creating a tab that already exists throws an ArgumentException. That case is only logged,
      // and the existing tab is reused.
      try
      {
        uiApp.CreateRibbonTab(Globals.AddinTabName);

        Logger.Write(
          "Ribbon tab created: " + Globals.AddinTabName,
          LogLevel.Info
        );
      }
      catch (Autodesk.Revit.Exceptions.ArgumentException)
      {
        Logger.Write(
          "Ribbon tab already exists: " + Globals.AddinTabName,
          LogLevel.Debug
        );
      }

      // Icons are applied while the buttons are being created, so the helper is initialised before
      // the content is registered.
      RibbonIconHelper.Initialize();

      RegisterRibbonContent(
        uiApp
      );

      _updateRibbonStateHandler = new RibbonStateUpdateHandler();
      _updateRibbonStateEvent = ExternalEvent.Create(
        _updateRibbonStateHandler
      );

      // Set before the first update, because UpdateRibbonState returns early while this flag is
      // false.
      _isInitialized = true;

      UpdateRibbonState();

      Logger.Write(
        "Ribbon menu initialized.",
        LogLevel.Info
      );
    }

    public static void UpdateRibbonState()
    {
      if (!_isInitialized)
        return;

      try
      {
        // Only queues the update. The actual work happens later in
        // RibbonStateUpdateHandler.Execute, and a failure to raise the event is logged rather than
        // thrown.
        _updateRibbonStateEvent?.Raise();
      }
      catch (Exception ex)
      {
        Logger.Write(
          "Ribbon state update request failed.",
          LogLevel.Error
        );

        Logger.Write(ex, LogLevel.Error);
      }
    }

    internal static void Shutdown(
      UIControlledApplication application,
      bool applicationShutdown)
    {
      Modules.DynamoVault.PersonalToolRibbon.Shutdown();
      // Cleared first, so any update requested during shutdown is ignored.
      _isInitialized = false;
      _updateRibbonStateEvent?.Dispose();
      _updateRibbonStateEvent = null;
      _updateRibbonStateHandler = null;
      // Removes every panel registered through AddPanel, including the ones added later by
      // AddSOLRONIXPanel and AddPersonalDynamoPanel.
      RibbonCleanup.Remove(
        application,
        Panels
          .Select(item => item.Panel)
          .ToArray(),
        applicationShutdown);
      RibbonIconHelper.ClearRegistrations();
      WorkViewButtons.Clear();
      _workViewPlaneToggle = null;
      _pointCloudsButton = null;
      Items.Clear();
      Panels.Clear();
      _assemblyPath = null;
      // Reset so that a later Initialize recolours the panels instead of skipping the pass as a
      // duplicate.
      _lastAppliedThemeName = string.Empty;
    }

    private sealed class RibbonStateUpdateHandler
      : IExternalEventHandler
    {
      public void Execute(UIApplication app)
      {
        using (IDisposable operation = telretia.Core.TelretiaRuntime.EnterOperation())
        {
          // A null operation means no runtime operation could be entered, and the update is then
          // skipped.
          if (operation == null)
            return;

          try
          {
            // Exceptions are logged and swallowed, so a failed update leaves the ribbon in its
            // previous state.
            ApplyRibbonState();
          }
          catch (Exception ex)
          {
            Logger.Write(
              "Ribbon state update failed.",
              LogLevel.Error
            );

            Logger.Write(ex, LogLevel.Error);
          }
        }
      }

      public string GetName()
      {
        return "Ribbon State Update Handler";
      }
    }

    internal static void ApplyRibbonButtonIcons()
    {
      RibbonIconHelper.ApplyRibbonButtonIcons();
      ApplyPointCloudSwitcherRibbonState();
    }

    /// <summary>
    /// Kept so that the toggle's text, tooltip and icon can be switched between the show and hide
    /// keys.
    /// </summary>
    private static PushButtonInfo _pointCloudsButton;

    private static void RegisterPointCloudSwitcher(
      RibbonPanelInfo panel)
    {
      _pointCloudsButton = AddPushButton(
        panel,
        new PushButtonInfo
        {
          ButtonName =
              "PointCloudSwitcher_Toggle",
          ButtonText =
              "PointCloudSwitcher_Hide".Translate(),
          ButtonClass =
              typeof(telretia.Modules.PointCloudSwitcher
                .TogglePointCloudsCommand).FullName,
          ButtonTooltip =
              "PointCloudSwitcher_HideTooltip"
                .Translate(),
          ButtonLongDescription =
              "PointCloudSwitcher_HideLongDescription"
                .Translate(),
          VisibleInDocuments =
              RibbonDocumentScope.ProjectDocument,
          EnabledInDocuments =
              RibbonDocumentScope.ProjectDocument,
          EnabledCondition =
              () => telretia.Modules.PointCloudSwitcher
                .PointCloudSwitcherService.CanExecute(
                  Globals.CurrentDocument,
                  Globals.CurrentView
                )
        });

      // The button is created without an icon key, so its first icon and caption come from this
      // call.
      ApplyPointCloudSwitcherRibbonState();
    }

    private static void ApplyPointCloudSwitcherRibbonState()
    {
      if (_pointCloudsButton == null)
        return;

      // If the current view has hidden clouds, the button offers to show them. Otherwise it offers
      // to hide them.
      bool showsHidden =
        telretia.Modules.PointCloudSwitcher
          .PointCloudSwitcherService.HasHiddenClouds(
            Globals.CurrentDocument,
            Globals.CurrentView
          );

      string key = showsHidden
        ? "PointCloudSwitcher_Show"
        : "PointCloudSwitcher_Hide";

      // Text, tooltip, long description and icon all derive from one key. For example,
      // "PointCloudSwitcher_Show" gives "PointCloudSwitcher_ShowTooltip" and
      // "PointCloudSwitcher_ShowLongDescription".
      Autodesk.Revit.UI.RibbonItem item = _pointCloudsButton.Button;
      item.ItemText = FormatRibbonButtonText(key.Translate());
      item.ToolTip = (key + "Tooltip").Translate();
      item.LongDescription =
        (key + "LongDescription").Translate();

      RibbonIconHelper.ApplyIconToPushButton(
        _pointCloudsButton.Button,
        key
      );
    }

    internal static Autodesk.Revit.UI.RibbonPanel AddSOLRONIXPanel(
      Autodesk.Revit.UI.UIControlledApplication application)
    {
      // Registered in Panels like every other panel, so it follows the state updates, colouring
      // and shutdown removal.
      return AddPanel(application, new RibbonPanelInfo
      {
        PanelName = "SOLRONIX_Title".Translate(),
        VisibleInDocuments = RibbonDocumentScope.ProjectDocument,
        EnabledInDocuments = RibbonDocumentScope.ProjectDocument,
        LightHeaderBrush = CreateBrush(195, 225, 203),
        LightPanelBrush = CreateBrush(233, 245, 236),
        DarkHeaderBrush = CreateBrush(59, 88, 67),
        DarkPanelBrush = CreateBrush(42, 61, 47)
      }).Panel;
    }

    private static void ApplyRibbonState()
    {
      // Licence-dependent state in other modules is refreshed first, before this pass reads the
      // licence and feature set.
      telretia.Core.TelretiaRuntime.UpdateSOLRONIXAccess();
      telretia.Modules.DocumentEditHistory.DocumentEditHistoryService
        .UpdateLicenseState();
      telretia.Modules.Chat.ChatRevitContext.UpdateLicenseState();

      RibbonDocumentScope currentDocumentScope =
        GetCurrentDocumentScope();

      bool isWorksharedDocument =
        IsCurrentDocumentWorkshared();
      bool isCloudWorksharedDocument =
        IsCurrentDocumentCloudWorkshared();

      bool hasActiveLicense =
        GetHasActiveLicense();

      HashSet<string> licensedFeatures =
        GetLicensedFeatures();

      foreach (Autodesk.Revit.UI.RibbonPanel panel
        in Globals.UIConApp.GetRibbonPanels(Globals.AddinTabName)
      )
      {
        // Any panel on the tab that holds an item named "Telretia.Reload" is hidden, whether or not it
        // is registered in Panels.
        if (panel.GetItems()
          .Any(item => item.Name == "Telretia.Reload"))
        {
          panel.Visible = false;
        }
      }

      foreach (RibbonPanelInfo panelInfo in Panels)
      {
        bool visible = IsVisible(
          panelInfo,
          currentDocumentScope,
          isWorksharedDocument,
          isCloudWorksharedDocument,
          hasActiveLicense,
          licensedFeatures
        );

        // A hidden entry is always disabled, and IsEnabled is not evaluated for it.
        bool enabled = visible && IsEnabled(
          panelInfo,
          currentDocumentScope,
          hasActiveLicense,
          licensedFeatures
        );

        panelInfo.Panel.Visible = visible;
        panelInfo.Panel.Enabled = enabled;
      }

      foreach (RibbonItemInfo itemInfo in Items)
      {
        bool visible = IsVisible(
          itemInfo,
          currentDocumentScope,
          isWorksharedDocument,
          isCloudWorksharedDocument,
          hasActiveLicense,
          licensedFeatures
        );

        bool enabled = visible && IsEnabled(
          itemInfo,
          currentDocumentScope,
          hasActiveLicense,
          licensedFeatures
        );

        itemInfo.Item.Visible = visible;
        itemInfo.Item.Enabled = enabled;
      }

      // Runs after visibility, so panels shown by this pass get their colours. It is skipped when
      // the theme has not changed.
      ApplyRibbonPanelColors();
      ApplyWorkViewRibbonState();
      ApplyPointCloudSwitcherRibbonState();
      Modules.DynamoVault.PersonalToolRibbon.Refresh();

      Logger.Write(
        $"Ribbon state updated. Workshared={isWorksharedDocument}, " +
        $"CloudWorkshared={isCloudWorksharedDocument}.",
        LogLevel.Debug
      );
    }

    private static bool IsVisible(
      RibbonAccessInfo info,
      RibbonDocumentScope documentScope,
      bool isWorksharedDocument,
      bool isCloudWorksharedDocument,
      bool hasActiveLicense,
      HashSet<string> licensedFeatures)
    {
      if (!HasScope(info.VisibleInDocuments, documentScope))
        return false;

      // A null VisibleCondition means no condition. Only an explicit false hides the entry.
      if (info.VisibleCondition?.Invoke() == false)
        return false;

      if (!HasWorksharingRequirement(
        info.VisibleWorksharingRequirement,
        isWorksharedDocument,
        isCloudWorksharedDocument
      ))
      {
        return false;
      }

      // A missing licence hides the entry only with UnavailableBehavior.Hide. Otherwise it stays
      // visible, and IsEnabled then disables it through the same HasLicense check.
      return HasLicense(
        info,
        hasActiveLicense,
        licensedFeatures
      ) || info.UnavailableBehavior !=
        RibbonUnavailableBehavior.Hide;
    }

    private static bool IsEnabled(
      RibbonAccessInfo info,
      RibbonDocumentScope documentScope,
      bool hasActiveLicense,
      HashSet<string> licensedFeatures)
    {
      if (!HasScope(info.EnabledInDocuments, documentScope))
        return false;

      if (!HasLicense(
        info,
        hasActiveLicense,
        licensedFeatures))
      {
        return false;
      }

      // Conditions run on every update, so they should be cheap. An exception disables the entry
      // instead of aborting the pass.
      if (info.EnabledCondition == null)
        return true;

      try
      {
        return info.EnabledCondition();
      }
      catch (Exception ex)
      {
        Logger.Write(
          ex,
          LogLevel.Warning
        );

        return false;
      }
    }

    private static bool HasScope(
      RibbonDocumentScope allowed,
      RibbonDocumentScope current)
    {
      // Flag containment: every bit of the current scope must be set in the allowed scope. For
      // example, an entry allowed only in family documents fails when a project is current.
      return (allowed & current) == current;
    }

    private static bool HasWorksharingRequirement(
      RibbonWorksharingRequirement requirement,
      bool isWorksharedDocument,
      bool isCloudWorksharedDocument)
    {
      switch (requirement)
      {
        case RibbonWorksharingRequirement.None:
          return true;

        case RibbonWorksharingRequirement.WorksharedDocument:
          return isWorksharedDocument;

        case RibbonWorksharingRequirement.CloudWorksharedDocument:
          return isCloudWorksharedDocument;

        default:
          // An unrecognised requirement fails, so the entry is hidden.
          return false;
      }
    }

    private static bool IsCurrentDocumentWorkshared()
    {
      Document document = Globals.CurrentDocument;

      return document != null &&
        document.IsValidObject &&
        document.IsWorkshared;
    }

    private static bool IsCurrentDocumentCloudWorkshared()
    {
      Document document = Globals.CurrentDocument;

      // Cloud worksharing also requires IsWorkshared, so a cloud model that is not workshared
      // counts as neither.
      return document != null &&
        document.IsValidObject &&
        document.IsWorkshared &&
        document.IsModelInCloud;
    }

    private static bool HasLicense(
      RibbonAccessInfo info,
      bool hasActiveLicense,
      HashSet<string> licensedFeatures)
    {
      if (info.LicenseRequirement ==
        RibbonLicenseRequirement.None)
      {
        return true;
      }

      if (!hasActiveLicense)
        return false;

      if (info.LicenseRequirement ==
        RibbonLicenseRequirement.ActiveLicense)
      {
        return true;
      }

      // Any other requirement, such as LicensedFeature, needs a feature key. A blank key never
      // passes.
      if (string.IsNullOrWhiteSpace(info.RequiredFeatureKey))
        return false;

      return licensedFeatures.Contains(
        info.RequiredFeatureKey
      );
    }

    private static RibbonDocumentScope GetCurrentDocumentScope()
    {
      // No open document is checked first, then family before project. Any document that is not a
      // family counts as a project.
      if (Globals.CurrentDocument == null)
        return RibbonDocumentScope.NoDocument;

      if (Globals.CurrentDocument.IsFamilyDocument)
        return RibbonDocumentScope.FamilyDocument;

      return RibbonDocumentScope.ProjectDocument;
    }

    private static bool GetHasActiveLicense()
    {
      return telretia.Security.LicenseService.IsLicenseActive();
    }

    private static HashSet<string> GetLicensedFeatures()
    {
      return telretia.Security.LicenseService.GetAvailableFeatures();
    }
  }
}
