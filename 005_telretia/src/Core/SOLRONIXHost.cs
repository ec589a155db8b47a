/*
 * Implements IR2PHost, giving the SOLRONIX module this add-in's runtime state, licensing, paths,
 * language, command types and two dockable panes. RegisterPanes registers the two pane GUIDs with
 * the loader host, and SetPaneContent addresses the same GUIDs, so both must keep using these
 * fields.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using loader;
using SOLRONIX.Application.Integration;
using telretia.Core;
using telretia.Core.Security;
using telretia.Core.Security.Windows;
using telretia.Security;
using System;
using System.IO;
using System.Windows;

namespace telretia.Core
{
    internal sealed class SOLRONIXHost : IR2PHost
    {
        private const int PaneMinimumWidth = 420;

        private static readonly Guid ElementEditorPane = new Guid("5B4DD1F8-15AA-4B0E-8236-34B7AB52F936");
        private static readonly Guid IsoPane = new Guid("8126981C-795D-4723-A2CF-A15CFB4F9D10");

        public DockablePaneId ElementEditorPaneId { get; } = new DockablePaneId(ElementEditorPane);
        public DockablePaneId IsoPaneId { get; } = new DockablePaneId(IsoPane);

        public bool IsActive => TelretiaRuntime.IsActive;
        public bool IsFeatureAvailable => LicenseService.IsFeatureAvailable("solronix");
        public string DataDirectory => Path.Combine(Globals.AddinBaseDirectory, "SOLRONIX");
        public string Language => Globals.RevitLanguage.ToString();

        public Type LicenseCommand => typeof(OpenLicenseManager);
        public Type UpdateCommand => typeof(CheckForUpdates);
        public Type BugReportCommand => typeof(OpenBugReport);

        public IDisposable EnterOperation() => TelretiaRuntime.EnterOperation();

        internal static void RegisterPanes(ILoaderHost host)
        {
            // The non-short-circuiting | makes both panes register even if the first one fails; a
            // false from either logs that the panes appear only after the next Revit start.
            if (!host.RegisterPane(ElementEditorPane, StringTranslationExtensions.Translate("SOLRONIX_ElementEditor"), PaneMinimumWidth) |
                !host.RegisterPane(IsoPane, StringTranslationExtensions.Translate("SOLRONIX_IsoEditor"), PaneMinimumWidth))
            {
                Logger.Write("SOLRONIX editor panes are available after the next Revit start.",
                    LogLevel.Warning);
            }
        }

        public void SetPaneContent(bool isometrics, FrameworkElement content)
        {
            // Content goes to the isometric pane or to the element editor pane; null content never
            // logs, even when the pane is not attached.
            bool attached = TelretiaRuntime.Host?.SetPaneContent(
                isometrics ? IsoPane : ElementEditorPane, content) == true;
            if (!attached && content != null)
                Logger.Write("SOLRONIX editor pane is not registered in this Revit session.", LogLevel.Warning);
        }

        /// <summary>
        /// A null operation means no operation may start now, so nothing is shown. The license
        /// manager opens only when the access notice returns true, and each dialog gets its own
        /// UpdateAsync task.
        /// </summary>
        public void ShowAccessNotice()
        {
            using IDisposable operation = TelretiaRuntime.EnterOperation();
            if (operation == null)
                return;

            if (new SOLRONIXAccessWindow(LicenseService.UpdateAsync()).ShowDialog() == true)
                new LicenseManagerWindow(LicenseService.UpdateAsync()).ShowDialog();
        }
    }
}
