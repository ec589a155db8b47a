// Stand-in for Autodesk RevitAPIUI (host program, not served by any registry): Revit's bookkeeping
// behind the ribbon API. Each tab, panel and item an add-in creates also appears on the AdWindows
// ribbon (ComponentManager.Ribbon: the tab, the panel with its source, the items as buttons), and
// Revit's private registries hold them: UIApplication.m_ItemsNameDictionary maps a tab id to its
// panels by name; a panel keeps its AdWindows panel (m_RibbonPanel) and its items by name
// (m_ItemsNameDictionary). Where the AdWindows classes cannot load (no WPF), only the registries
// are kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        private static readonly Dictionary<string, Dictionary<string, RibbonPanel>> m_ItemsNameDictionary = new Dictionary<string, Dictionary<string, RibbonPanel>>();
        internal static Dictionary<string, Dictionary<string, RibbonPanel>> RibbonRegistry => m_ItemsNameDictionary;
    }

    public partial class RibbonPanel
    {
        private object m_RibbonPanel;
        private readonly Dictionary<string, RibbonItem> m_ItemsNameDictionary = new Dictionary<string, RibbonItem>();
        internal object NativePanel { get => m_RibbonPanel; set => m_RibbonPanel = value; }
        internal Dictionary<string, RibbonItem> ItemRegistry => m_ItemsNameDictionary;
    }

    public partial class RibbonItem
    {
        internal object NativeItem { get; set; }
    }

    internal static class RibbonRegistry
    {
        internal static void AddTab(string tabName)
        {
            UIApplication.RibbonRegistry[tabName] = new Dictionary<string, RibbonPanel>();
            Native(() => AddNativeTab(tabName));
        }

        internal static void AddPanel(string tabName, RibbonPanel panel)
        {
            UIApplication.RibbonRegistry[tabName][panel.Name] = panel;
            Native(() => AddNativePanel(tabName, panel));
        }

        /// <summary>A panel counts as on its tab while the tab's registry holds it.</summary>
        internal static bool IsRegistered(string tabName, RibbonPanel panel) =>
            UIApplication.RibbonRegistry.TryGetValue(tabName, out var panels) && panels.Values.Contains(panel);

        internal static void AddItem(RibbonPanel panel, RibbonItem item)
        {
            panel.ItemRegistry[item.Name] = item;
            Native(() => AddNativeItem(panel, item));
        }

        internal static void AddSubItem(RibbonItem parent, RibbonItem item) => Native(() => AddNativeSubItem(parent, item));

        private static void Native(Action action)
        {
            try { action(); }
            catch (TypeLoadException) { }
            catch (FileNotFoundException) { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddNativeTab(string tabName) =>
            Autodesk.Windows.ComponentManager.Ribbon?.Tabs.Add(new Autodesk.Windows.RibbonTab { Id = tabName, Name = tabName, Title = tabName });

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddNativePanel(string tabName, RibbonPanel panel)
        {
            var tab = Autodesk.Windows.ComponentManager.Ribbon?.Tabs.FirstOrDefault(t => t.Id == tabName);
            if (tab == null) return;
            var native = new Autodesk.Windows.RibbonPanel { Source = new Autodesk.Windows.RibbonPanelSource { Id = panel.Name, Name = panel.Name, Title = panel.Name } };
            tab.Panels.Add(native);
            panel.NativePanel = native;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddNativeItem(RibbonPanel panel, RibbonItem item)
        {
            if (panel.NativePanel is Autodesk.Windows.RibbonPanel native)
                native.Source.Items.Add(CreateNative(item));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddNativeSubItem(RibbonItem parent, RibbonItem item)
        {
            if (parent.NativeItem is Autodesk.Windows.RibbonListButton list)
                list.Items.Add(CreateNative(item));
        }

        private static Autodesk.Windows.RibbonItem CreateNative(RibbonItem item)
        {
            Autodesk.Windows.RibbonButton native = item is SplitButton ? new Autodesk.Windows.RibbonSplitButton()
                : item is PulldownButton ? new Autodesk.Windows.RibbonListButton()
                : new Autodesk.Windows.RibbonButton();
            native.Id = item.Name;
            native.Name = item.Name;
            native.Text = item.ItemText;
            item.NativeItem = native;
            return native;
        }
    }
}
