/*
 * Builds the add-in's ribbon controls and then keeps their state in step with the session.
 * RibbonBuilder creates a panel or reuses a supplied one. It puts three command buttons into a
 * pulldown and adds a separate working-view button beside it, using RibbonButtonFactory to turn a
 * command type into button data and to load icons from embedded resources. The created buttons go
 * to a RibbonController, whose Update hides the panel in family documents and enables or hides
 * buttons from the access state and whether the active view is a working view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using SOLRONIX.Commands;
using SOLRONIX.Features.ElementEditor.Views;
using SOLRONIX.Features.Isometrics.Views;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.WorkingViews;

namespace SOLRONIX.Application.Ribbon
{
    internal static class RibbonBuilder
    {
        /// <summary>
        /// Returns null, after logging, when the pulldown could not be filled, so callers must
        /// treat null as a failed build.
        /// </summary>
        public static RibbonController Build(
            UIControlledApplication uiApp,
            RibbonPanel suppliedPanel = null)
        {
            Logger.Write(
                "Creating ribbon panel 'SOLRONIX' in the Revit Add-Ins tab");

            // If CreatePanel fails it returns null; CreateCommandMenu then returns an empty list,
            // and the count check below turns that into a null result before panel is used
            // directly.
            RibbonPanel panel = suppliedPanel ?? CreatePanel(uiApp);
            // These internal names are the keys the Single lookups at the end search for, so a
            // renamed button must be renamed in both places and each name must stay unique.
            List<PushButtonData> commandButtons = new List<PushButtonData>
            {
                RibbonButtonFactory.CreatePushButton(
                    "ToggleElementEditor",
                    LocalizationService.GetString("RibbonMenu_ToggleElementEditor"),
                    typeof(ToggleElementEditorPaneCommand),
                    LocalizationService.GetString("RibbonTooltip_ElementEditor"),
                    LocalizationService.GetString("RibbonLongDescription_ElementEditor"),
                    ""),
                RibbonButtonFactory.CreatePushButton(
                    "ToggleIsoEditor",
                    LocalizationService.GetString("RibbonMenu_ToggleIsoEditor"),
                    typeof(ToggleIsoPaneCommand),
                    LocalizationService.GetString("RibbonTooltip_IsoEditor"),
                    LocalizationService.GetString("RibbonLongDescription_IsoEditor"),
                    ""),
                RibbonButtonFactory.CreatePushButton(
                    "ResetModel",
                    LocalizationService.GetString("RibbonMenu_ResetModel"),
                    typeof(ResetModelCommand),
                    LocalizationService.GetString("RibbonTooltip_ResetModel"),
                    LocalizationService.GetString("RibbonLongDescription_ResetModel"),
                    "")
            };

            List<PushButton> createdCommandButtons =
                CreateCommandMenu(panel, commandButtons);

            // Example: three data entries but no pulldown added gives 0 created buttons, and 0 !=
            // 3 ends the build before the working-view button is added.
            if (createdCommandButtons.Count != commandButtons.Count)
            {
                Logger.Write(
                    "SOLRONIX pulldown button could not be fully created.",
                    LogLevel.Error);
                return null;
            }

            // Added to the panel itself, outside the pulldown; the as-cast leaves null if AddItem
            // returns another kind of item, and both UpdateTheme and Update check for that null.
            PushButton goToWorkingViewButton = panel.AddItem(
                RibbonButtonFactory.CreatePushButton(
                    "GoToWorkingView",
                    LocalizationService.GetString("RibbonButtonText_WorkingView"),
                    typeof(GoToWorkingViewCommand),
                    LocalizationService.GetString("RibbonTooltip_WorkingView"),
                    LocalizationService.GetString("RibbonLongDescription_WorkingView"),
                    "")) as PushButton;

            // Single throws if a name is missing or repeated among the created buttons; the count
            // check above ensures all three were added.
            return new RibbonController(
                panel,
                goToWorkingViewButton,
                createdCommandButtons.Single(
                    item => item.Name == "ToggleElementEditor"),
                createdCommandButtons.Single(
                    item => item.Name == "ToggleIsoEditor"),
                createdCommandButtons.Single(
                    item => item.Name == "ResetModel"));
        }

        /// <summary>
        /// Host exceptions are logged and turned into null so that Build reports the failure
        /// through its own count check.
        /// </summary>
        private static RibbonPanel CreatePanel(UIControlledApplication uiApp)
        {
            try
            {
                RibbonPanel panel = uiApp.CreateRibbonPanel("SOLRONIX");
                Logger.Write("Ribbon panel 'SOLRONIX' added");
                return panel;
            }
            catch (Exception exception)
            {
                Logger.Write(exception, LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Returns the buttons actually created, which can be fewer than requested; an empty list
        /// means the panel or the pulldown was missing.
        /// </summary>
        private static List<PushButton> CreateCommandMenu(
            RibbonPanel panel,
            List<PushButtonData> commandButtons)
        {
            var createdButtons = new List<PushButton>();
            if (panel == null)
            {
                return createdButtons;
            }

            var commandMenuData = new PulldownButtonData(
                "SOLRONIXCommands",
                "SOLRONIX")
            {
                ToolTip = LocalizationService.GetString(
                    "RibbonTooltip_CommandMenu"),
                LongDescription = LocalizationService.GetString(
                    "RibbonLongDescription_CommandMenu")
            };

            // One icon serves both sizes; a missing resource gives null and the pulldown is added
            // without an image.
            ImageSource icon = RibbonButtonFactory.LoadEmbeddedImage(
                "Branding.SOLRONIX.png");
            commandMenuData.Image = icon;
            commandMenuData.LargeImage = icon;

            // The pattern match both checks the item type and binds it; a null or different item
            // leaves the list empty.
            if (!(panel.AddItem(commandMenuData) is PulldownButton commandMenu))
            {
                return createdButtons;
            }

            // AddPushButton is applied in list order, so the returned list keeps the order of
            // commandButtons.
            createdButtons.AddRange(commandButtons.Select(commandMenu.AddPushButton));
            Logger.Write(
                "Pulldown button 'SOLRONIXCommands' added to ribbon panel 'SOLRONIX'");

            return createdButtons;
        }
    }

    /// <summary>
    /// Turns a command type into ribbon button data and reads icons from this assembly's embedded
    /// resources, for both RibbonBuilder and RibbonController.
    /// </summary>
    public static class RibbonButtonFactory
    {
        public static PushButtonData CreatePushButton(
            string internalButtonName,
            string buttonText,
            Type commandType,
            string buttonTooltip,
            string buttonLongDescription,
            string iconPath)
        {
            // The button is bound to its command by assembly file path and the type's full name,
            // so the command class must come from an assembly loaded from a file.
            string pathToAssembly = commandType.Assembly.Location;

            var data = new PushButtonData(
                internalButtonName,
                buttonText,
                pathToAssembly,
                commandType.FullName)
            {
                ToolTip = buttonTooltip,
                LongDescription = buttonLongDescription
            };

            // An empty iconPath leaves the button without an image; a path that fails to load does
            // too, with only LoadEmbeddedImage's log entry.
            if (!string.IsNullOrEmpty(iconPath))
            {
                ImageSource image = LoadEmbeddedImage(iconPath);
                if (image != null)
                {
                    data.Image = image;
                    data.LargeImage = image;
                    Logger.Write(
                        "Button '" + buttonText + "' created");
                }
            }

            return data;
        }

        /// <summary>
        /// Returns the first frame of an embedded image, or null for a missing resource, an image
        /// with no frames or any decoding exception; for example Branding.SOLRONIX.png is read as
        /// SOLRONIX.resources.icons.Branding.SOLRONIX.png.
        /// </summary>
        public static ImageSource LoadEmbeddedImage(string path)
        {
            string icoPath = "SOLRONIX.resources.icons." + path;

            try
            {
                using (System.IO.Stream s =
                    Assembly.GetExecutingAssembly().GetManifestResourceStream(icoPath))
                {
                    if (s == null)
                    {
                        Logger.Write(
                            "Embedded ribbon icon not found.", LogLevel.Error);
                        return null;
                    }

                    // Any extension other than .ico, compared case-insensitively, is decoded as
                    // PNG.
                    if (path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                    {
                        var decoder = new IconBitmapDecoder(
                            s, BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.OnLoad);
                        return decoder.Frames.Count > 0 ? decoder.Frames[0] : null;
                    }
                    else
                    {
                        var decoder = new PngBitmapDecoder(
                            s, BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.OnLoad);
                        return decoder.Frames.Count > 0 ? decoder.Frames[0] : null;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Write(exception, LogLevel.Error);
            }

            return null;
        }
    }

    /// <summary>
    /// Holds the buttons created by Build and applies icon and enabled or visible state to them;
    /// every button field is null-checked before use, but the panel is not, so it must be non-null.
    /// </summary>
    internal sealed class RibbonController
    {
        private readonly RibbonPanel _panel;
        private readonly PushButton _goToWorkingViewButton;
        private readonly PushButton _toggleElementEditorButton;
        private readonly PushButton _toggleIsoEditorButton;
        private readonly PushButton _resetModelButton;

        public RibbonController(
            RibbonPanel panel,
            PushButton goToWorkingViewButton,
            PushButton toggleElementEditorButton,
            PushButton toggleIsoEditorButton,
            PushButton resetModelButton)
        {
            _panel = panel;
            _goToWorkingViewButton = goToWorkingViewButton;
            _toggleElementEditorButton = toggleElementEditorButton;
            _toggleIsoEditorButton = toggleIsoEditorButton;
            _resetModelButton = resetModelButton;
            UpdateTheme();
        }

        /// <summary>
        /// Sets the working-view icon from a theme-suffixed resource name; if the button or the
        /// image is missing, the current image is kept.
        /// </summary>
        public void UpdateTheme()
        {
            if (_goToWorkingViewButton == null)
            {
                return;
            }

            bool darkTheme = false;
            string themeSuffix = darkTheme ? "dark" : "light";
            ImageSource workingViewIcon =
                RibbonButtonFactory.LoadEmbeddedImage(
                    "Ribbon.WorkingView_32_" + themeSuffix + ".png");
            if (workingViewIcon == null)
            {
                return;
            }

            _goToWorkingViewButton.Image = workingViewIcon;
            _goToWorkingViewButton.LargeImage = workingViewIcon;
        }

        /// <summary>
        /// In a family document the whole panel is hidden and no button state is touched; otherwise
        /// the panel is shown again before buttons are set.
        /// </summary>
        public void Update(bool isFamilyDocument, bool isWorkingView)
        {
            _panel.Visible = !isFamilyDocument;

            if (isFamilyDocument)
            {
                return;
            }

            bool activeAccess = SOLRONIXAccess.IsAvailable;
            // Trace: access unavailable gives true whatever the view; access available in a
            // working view gives true; access available outside a working view gives false and
            // disables both editor toggles.
            bool workControlsAllowed = !activeAccess || isWorkingView;
            if (_toggleElementEditorButton != null)
            {
                _toggleElementEditorButton.Enabled = workControlsAllowed;
            }
            if (_toggleIsoEditorButton != null)
            {
                _toggleIsoEditorButton.Enabled = workControlsAllowed;
            }
            // Reset is always enabled outside family documents, whatever the access or view state.
            if (_resetModelButton != null)
            {
                _resetModelButton.Enabled = true;
            }

            // Hidden and disabled while already in a working view, shown and enabled otherwise.
            if (_goToWorkingViewButton != null)
            {
                _goToWorkingViewButton.Enabled = !isWorkingView;
                _goToWorkingViewButton.Visible = !isWorkingView;
            }
        }

    }
}
