// Stand-in for Revit's copy of Xceed.Wpf.AvalonDock (host program, not served by any registry):
// the docking manager with its layout root and floating windows, the document pane control and
// its tab panel. Layout changes are announced through LayoutRoot.Updated, raised by a caller.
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
        public void AddFloatingWindow(LayoutFloatingWindowControl window) => _floatingWindows.Add(window);
    }
}

namespace Xceed.Wpf.AvalonDock.Layout
{
    public partial class LayoutRoot
    {
        public event EventHandler Updated;
        public void RaiseUpdated() => Updated?.Invoke(this, EventArgs.Empty);
    }
}

namespace Xceed.Wpf.AvalonDock.Controls
{
    public partial class LayoutDocumentPaneControl : TabControl { }

    public partial class DocumentPaneTabPanel : Panel
    {
        /// <summary>Lays the tabs out in one row, each at its desired size.</summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            double width = 0, height = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                width += child.DesiredSize.Width;
                height = Math.Max(height, child.DesiredSize.Height);
            }
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double x = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Arrange(new Rect(x, 0, child.DesiredSize.Width, finalSize.Height));
                x += child.DesiredSize.Width;
            }
            return finalSize;
        }
    }

    public abstract partial class LayoutFloatingWindowControl : Window { }
}
