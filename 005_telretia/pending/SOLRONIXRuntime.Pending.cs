/*
 * TEMPORARY build placeholder, not part of the program: the SOLRONIX integration types the runtime
 * uses (SOLRONIX.Application.Integration.SOLRONIXRuntime and IR2PHost, both in 001_SOLRONIX), so the
 * core compiles before SOLRONIX.dll provides them. SOLRONIX does not start with this placeholder.
 * When SOLRONIX.csproj builds RevitAddinRuntime.cs and IR2PHost.cs, delete this file and its
 * Compile line in telretia.csproj (ItemGroup "Core").
 */
using System;
using System.Windows;
using Autodesk.Revit.UI;
using telretia.Core;

namespace SOLRONIX.Application.Integration
{
    internal interface IR2PHost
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

    internal sealed class SOLRONIXRuntime
    {
        public bool IsBusy => false;

        public void Start(UIControlledApplication application, UIApplication context, RibbonPanel panel, IR2PHost host)
        {
            Logger.Write("SOLRONIX is not part of this build yet.", LogLevel.Warning);
        }

        public void UpdateAccess(UIApplication context) { }
        public void RestorePanels(UIApplication context, bool elements, bool isometrics) { }
        public void CapturePanels(out bool elements, out bool isometrics) { elements = false; isometrics = false; }
        public void Stop(bool applicationShutdown) { }
    }
}
