// Stand-in for Revit's copy of Xceed.Wpf.AvalonDock (host program, not served by any registry):
// the docking manager with its layout root and floating windows, the document pane control and
// its tab panel, and the LayoutRoot.Updated event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.AvalonDock.Controls;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock
{
    public partial class DockingManager : Control
    {
        private readonly List<LayoutFloatingWindowControl> _floatingWindows = new List<LayoutFloatingWindowControl>();
        public LayoutRoot Layout { get; set; } = new LayoutRoot();
        public IEnumerable<LayoutFloatingWindowControl> FloatingWindows => _floatingWindows.ToList();
    }
}

namespace Xceed.Wpf.AvalonDock.Layout
{
    public partial class LayoutRoot
    {
        public event EventHandler Updated;
    }
}

namespace Xceed.Wpf.AvalonDock.Controls
{
    public partial class LayoutDocumentPaneControl : TabControl { }

    public partial class DocumentPaneTabPanel : Panel
    {

    }

    public abstract partial class LayoutFloatingWindowControl : Window { }
}
