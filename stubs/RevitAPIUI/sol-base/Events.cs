// Stand-in for Autodesk RevitAPIUI (host program, not served by any registry): the dockable-pane
// visibility and theme events of the UI application.
using System;

namespace Autodesk.Revit.UI
{
    public enum ThemeType { UITheme = 0, CanvasTheme = 1 }

    public partial class UIControlledApplication
    {
        public event EventHandler<Events.DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged;
        public event EventHandler<Events.ThemeChangedEventArgs> ThemeChanged;

    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class DockableFrameVisibilityChangedEventArgs : RevitAPISingleEventArgs
    {
        public DockableFrameVisibilityChangedEventArgs(DockablePaneId paneId, bool shown) { PaneId = paneId; DockableFrameShown = shown; }
        public DockablePaneId PaneId { get; }
        public bool DockableFrameShown { get; }
    }

    public partial class ThemeChangedEventArgs : RevitAPISingleEventArgs
    {
        public ThemeChangedEventArgs(ThemeType themeType) { ThemeType = themeType; }
        public ThemeType ThemeType { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        /// <summary>Stand-in only: the session's UI application (the last one created), which Revit hands to a new RibbonItemEventArgs.</summary>
        public static UIApplication Session { get; set; }
    }
}
