/*
 * Gives commands and other internal parts one access point to the host. It offers read-only
 * session status, per-user settings and the two dockable pane ids, plus three calls that act on
 * the host. What each member actually does depends on the implementing host.
 */
using Autodesk.Revit.UI;
using System;
using System.Windows;

namespace SOLRONIX.Application.Integration;

/// <summary>
/// Exposes the functionality of the SOLRONIX host to internal components, like
/// the Revit commands.
/// </summary>
/// <remarks>
/// Keeps those components decoupled from the concrete host implementation
/// while still giving them a single access point.
/// </remarks>
public interface IR2PHost
{
    /// <summary>
    /// A value indicating whether the plugin has been activated for this
    /// session.
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    /// A value indicating whether the current license grants access to the
    /// plugin's features.
    /// </summary>
    bool IsFeatureAvailable { get; }

    /// <summary>
    /// Gets the per-user data directory. Null before login.
    /// </summary>
    string? DataDirectory { get; }

    /// <summary>
    /// The plugin's active display language.
    /// </summary>
    string Language { get; }

    /// <summary>
    /// Gets the dockable pane that hosts the element editor UI.
    /// </summary>
    DockablePaneId ElementEditorPaneId { get; }

    /// <summary>
    /// Gets the dockable pane that hosts the isometrics command UI.
    /// </summary>
    DockablePaneId IsoPaneId { get; }

    /// <summary>
    /// The command types for the license, update and bug report commands.
    /// </summary>
    Type LicenseCommand { get; }
    /// <summary>
    /// Like LicenseCommand, these return Type objects rather than instances.
    /// </summary>
    Type UpdateCommand { get; }
    Type BugReportCommand { get; }

    /// <summary>
    /// The result is IDisposable, so callers can scope an operation with a using block that ends
    /// the operation on disposal.
    /// </summary>
    IDisposable EnterOperation();
    void ShowAccessNotice();
    /// <summary>
    /// The isometrics flag chooses which pane receives the WPF content.
    /// </summary>
    void SetPaneContent(bool isometrics, FrameworkElement content);
}
