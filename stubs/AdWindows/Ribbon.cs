// Stand-in for Autodesk AdWindows (the ribbon library of the host program, not served by any
// registry): the ribbon control with its tabs, panels and items, kept as plain objects in
// observable collections. Nothing is drawn. WPF values are kept in object fields, so the classes
// load where WPF is absent (Mono).
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static partial class ComponentManager
    {
        /// <summary>The application's ribbon (the host's ribbon exists for the whole session).</summary>
        public static RibbonControl Ribbon { get; set; } = new RibbonControl();
    }

    public partial class RibbonControl
    {
        public RibbonTabCollection Tabs { get; } = new RibbonTabCollection();
    }

    public partial class RibbonTabCollection : ObservableCollection<RibbonTab> { }
    public partial class RibbonPanelCollection : ObservableCollection<RibbonPanel> { }
    public partial class RibbonItemCollection : ObservableCollection<RibbonItem> { }

    public partial class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public bool IsVisible { get; set; } = true;
        public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection();
    }

    public partial class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        private object _titleBarBackground, _background;
        public Brush CustomPanelTitleBarBackground { get => (Brush)_titleBarBackground; set => _titleBarBackground = value; }
        public Brush CustomPanelBackground { get => (Brush)_background; set => _background = value; }
    }

    public partial class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public enum RibbonItemSize { Standard, Large }

    public partial class RibbonItem
    {
        /// <summary>
        /// Setting any of these plain properties raises no PropertyChanged event in this stub,
        /// unlike AdWindows, whose ribbon items notify their bindings of changes.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; } = true;
        public RibbonItemSize Size { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public object ToolTip { get; set; }
        private object _image, _largeImage;
        public ImageSource Image { get => (ImageSource)_image; set => _image = value; }
        public ImageSource LargeImage { get => (ImageSource)_largeImage; set => _largeImage = value; }
    }

    public partial class RibbonButton : RibbonItem
    {
        private object _orientation;
        public Orientation Orientation { get => _orientation == null ? Orientation.Horizontal : (Orientation)_orientation; set => _orientation = value; }
        public bool IsCheckable { get; set; }
        public bool IsChecked { get; set; }
    }

    public partial class RibbonToggleButton : RibbonButton { }

    public partial class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public enum RibbonSplitButtonListStyle { Icon, List, Descriptive }

    public partial class RibbonListButton : RibbonButton
    {
        private object _itemsView;
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
        /// <summary>The view of Items the drop-down shows (filterable).</summary>
        public ICollectionView ItemsView => (ICollectionView)(_itemsView ??= CollectionViewSource.GetDefaultView(Items));
        public RibbonSplitButtonListStyle ListStyle { get; set; }
    }

    public partial class RibbonSplitButton : RibbonListButton
    {
        public RibbonItem Current { get; set; }
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }
}
