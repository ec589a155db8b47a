/*
 * Contract the host implements so the installer can read runtime state, pane ids, command types
 * and data settings, wrap work in a disposable operation scope, and set the content of either dock
 * pane.
 */
using System;
using Autodesk.Revit.UI;
using System.Windows;

namespace SOLRONIX.Application.Integration;

/// <summary>
/// Exposes SOLRONIX runtime access to the installer without depending on concrete feature services.
/// </summary>
public interface IR2PHost
{
    bool IsActive { get; }
    bool IsFeatureAvailable { get; }
    string DataDirectory { get; }
    string Language { get; }
    DockablePaneId ElementEditorPaneId { get; }
    DockablePaneId IsoPaneId { get; }
    Type LicenseCommand { get; }
    Type UpdateCommand { get; }
    Type BugReportCommand { get; }
    IDisposable EnterOperation();
    void ShowAccessNotice();
    void SetPaneContent(bool isometrics, FrameworkElement content);
}
