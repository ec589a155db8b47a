/*
 * Implements IR2PHost for the SOLRONIX module by forwarding runtime, licensing, language and
 * data-folder queries to TelretiaRuntime, LicenseService and Globals. It also holds the two editor pane
 * ids. RegisterPanes must create the panes through the loader host, and SetPaneContent later fills
 * them through TelretiaRuntime.Host under the same GUIDs.
 */
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using telretia.Security;
using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace telretia.Core;

/// <summary>
/// Supplies SOLRONIX with Telretia runtime, licensing and window services.
/// </summary>
internal sealed class SOLRONIXHost : IR2PHost
{
    /// <summary>
    /// RegisterPanes, SetPaneContent and the two DockablePaneId properties all derive from these
    /// GUIDs, so each pane keeps one identity across them.
    /// </summary>
    private static readonly System.Guid ElementEditorPane = new("5B4DD1F8-15AA-4B0E-8236-34B7AB52F936");
    private static readonly System.Guid IsoPane = new("8126981C-795D-4723-A2CF-A15CFB4F9D10");

    private const int PaneMinimumWidth = 420;

    public bool IsActive => TelretiaRuntime.IsActive;

    public bool IsFeatureAvailable => LicenseService.IsFeatureAvailable("solronix");

    public string DataDirectory => Path.Combine(Globals.AddinBaseDirectory, "SOLRONIX");

    /// <summary>
    /// The language of the running Revit.
    /// </summary>
    public string Language => Globals.RevitLanguage.ToString();

    public Type LicenseCommand => typeof(Core.Security.OpenLicenseManager);

    public Type UpdateCommand => typeof(Core.Security.CheckForUpdates);

    public Type BugReportCommand => typeof(Core.Security.OpenBugReport);

    public IDisposable? EnterOperation() => TelretiaRuntime.EnterOperation();

    /// <summary>
    /// Registers the two SOLRONIX editor panes with the loader.
    /// </summary>
    internal static void RegisterPanes(loader.ILoaderHost host)
    {
        // The non-short-circuit & tries both registrations even if the first fails; a false result
        // only logs a warning.
        bool registered = host.RegisterPane(ElementEditorPane, "SOLRONIX_ElementEditor".Translate(), PaneMinimumWidth) &
            host.RegisterPane(IsoPane, "SOLRONIX_IsoEditor".Translate(), PaneMinimumWidth);
        if (!registered)
            Logger.Write("SOLRONIX editor panes are available after the next Revit start.", LogLevel.Warning);
    }

    public void SetPaneContent(bool isometrics, FrameworkElement? content)
    {
        var host = TelretiaRuntime.Host;
        // A missing host or refused update is logged only when content is non-null, so passing
        // null for an unavailable pane stays silent.
        if ((host == null || !host.SetPaneContent(isometrics ? IsoPane : ElementEditorPane, content)) && content != null)
            Logger.Write("SOLRONIX editor pane is not registered in this Revit session.", LogLevel.Warning);
    }

    public void ShowAccessNotice()
    {
        // Nothing is shown when EnterOperation returns null. The license manager opens only when
        // the access window returns true, and it receives a fresh UpdateAsync task rather than the
        // first one.
        using var operation = TelretiaRuntime.EnterOperation();
        if (operation == null)
            return;

        var update = LicenseService.UpdateAsync(cancellationToken: CancellationToken.None);
        if (new Core.Security.Windows.SOLRONIXAccessWindow(update).ShowDialog() == true)
            new Core.Security.Windows.LicenseManagerWindow(LicenseService.UpdateAsync(cancellationToken: CancellationToken.None)).ShowDialog();
    }

    public DockablePaneId ElementEditorPaneId { get; } = new(ElementEditorPane);

    public DockablePaneId IsoPaneId { get; } = new(IsoPane);
}
