/*
 * Wires tab colouring into the add-in's module lifecycle: at session start and whenever settings
 * change it asks TabColor to refresh the current context, it passes each view activation through,
 * and it hands shutdown on to TabColor.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using telretia.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.AvalonDock;

namespace telretia.Modules.TabColor;

internal sealed class TabColorModule : TelretiaModule
{
    internal override int Order => 130;

    internal override void StartSession(UIApplication application)
    {
        TabColor.RefreshCurrentContext();
    }

    internal override void OnViewActivated(ViewActivatedEventArgs e)
    {
        TabColor.HandleViewActivated(e);
    }

    internal override void OnSettingsChanged()
    {
        TabColor.RefreshCurrentContext();
    }

    internal override void Shutdown()
    {
        TabColor.Shutdown();
    }
}
