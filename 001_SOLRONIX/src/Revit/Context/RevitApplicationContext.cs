/*
 * Captures the host application at startup and keeps static copies of its identity and window data
 * for the rest of the session. Initialize must run once before any property is read; until then
 * the properties are null or zero. Each missing link in the chain from the controlled application
 * to the application object aborts startup with an ArgumentNullException whose message comes from
 * the bootstrap strings.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using Autodesk.Revit.UI.Events;
using SOLRONIX.Infrastructure.Localization;

namespace SOLRONIX.Revit.Context
{
    internal static class RevitApplicationContext
    {
        internal static UIControlledApplication? ControlledApplication { get; private set; }
        internal static IntPtr MainWindowHandle { get; private set; }

        internal static string? VersionNumber { get; private set; }
        internal static string? SubVersionNumber { get; private set; }
        internal static string? Language { get; private set; }
        internal static string? LoginUserId { get; private set; }
        internal static string? UserName { get; private set; }

        internal static void Initialize(UIControlledApplication uiConApp)
        {
            ControlledApplication = uiConApp;

            // The check follows the assignment, so a null argument still leaves
            // ControlledApplication set to null before the throw.
            if (ControlledApplication == null)
                throw new ArgumentNullException(nameof(uiConApp), 
                    LocalizationService.GetBootstrapString((uiConApp?.ControlledApplication?.Language).GetValueOrDefault(), 
                        "Startup_MissingContext", "UIControlledApplication"));

            // The full application object is taken from a newly created RibbonItemEventArgs rather
            // than from the controlled application passed in.
            UIApplication? uiApp = new RibbonItemEventArgs().Application;

            if (uiApp == null)
                throw new ArgumentNullException("UIApp", 
                    LocalizationService.GetBootstrapString((uiConApp?.ControlledApplication?.Language).GetValueOrDefault(), 
                        "Startup_MissingContext", "UIApplication"));

            Autodesk.Revit.ApplicationServices.Application? app = uiApp.Application;

            if (app == null)
                throw new ArgumentNullException("App", 
                    LocalizationService.GetBootstrapString((uiConApp?.ControlledApplication?.Language).GetValueOrDefault(), 
                        "Startup_MissingContext", "Application"));

            LoginUserId = app.LoginUserId;
            UserName = app.Username;

            VersionNumber = app.VersionNumber;
            SubVersionNumber = app.SubVersionNumber;
            Language = app.Language.ToString();

            MainWindowHandle = uiApp.MainWindowHandle;
        }
    }
}
