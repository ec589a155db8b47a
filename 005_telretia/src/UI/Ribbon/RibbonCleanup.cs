/*
 * Detaches the add-in's ribbon panels from the running Revit ribbon by reading non-public Revit
 * fields through reflection, so the panels can be rebuilt without restarting. It finds the add-in
 * tab on the AdWindows ribbon and checks every private field and panel before changing anything.
 * Only then does it remove each panel from the visible tab and from Revit's internal name
 * registries, and it confirms each removal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using RibbonPanel = Autodesk.Revit.UI.RibbonPanel;
using telretia.Core;

namespace telretia.UI.Ribbon
{

    internal static class RibbonCleanup
    {

        internal static void Remove(UIControlledApplication application, RibbonPanel[] panels, bool applicationShutdown)
        {

            // An empty array leaves the ribbon untouched and skips all reflection.
            if (panels.Length == 0) { return; }

            var ribbonTab = ComponentManager.Ribbon?.Tabs.SingleOrDefault(item => item.Title == Globals.AddinTabName);

            // A missing tab is tolerated silently only during shutdown; otherwise the same
            // condition throws below.
            if (ribbonTab == null && applicationShutdown) { return; }

            var itemNameFieldInfo = typeof(UIApplication).GetField("m_ItemsNameDictionary", BindingFlags.Static | BindingFlags.NonPublic);
            var ribbonPanelFieldInfo = typeof(RibbonPanel).GetField("m_RibbonPanel", BindingFlags.Instance | BindingFlags.NonPublic);
            var panelItemNameFieldInfo = typeof(RibbonPanel).GetField("m_ItemsNameDictionary", BindingFlags.Instance | BindingFlags.NonPublic);
            var revitMajorVersion = typeof(UIApplication).Assembly.GetName().Version.Major;
            // An unexpected assembly major version or a missing private field throws before
            // anything is changed, so the ribbon is never left half-edited.
            if (revitMajorVersion < 21 || revitMajorVersion > 27 || ribbonTab == null ||
                itemNameFieldInfo == null || ribbonPanelFieldInfo == null || panelItemNameFieldInfo == null)
            {
                throw new NotSupportedException("The installed Revit ribbon internals are not supported for Telretia live reload.");
            }

            // The static registry maps a tab id to that tab's name-to-panel dictionary, and the
            // tab's entry must exist.
            if (!(itemNameFieldInfo.GetValue(null) is Dictionary<string, Dictionary<string, RibbonPanel>> nameDictionary) ||
                !nameDictionary.TryGetValue(ribbonTab.Id, out var tabItems))
            {
                throw new InvalidOperationException("The Telretia ribbon registration was not found.");
            }

            // This first pass only validates, so a bad third panel throws before the first panel
            // is touched.
            foreach (var panel in panels)
            {
                if (!(ribbonPanelFieldInfo.GetValue(panel) is Autodesk.Windows.RibbonPanel ribbonPanel) ||
                    !ribbonTab.Panels.Contains(ribbonPanel) || !tabItems.Values.Any(item => item == panel))
                {
                    throw new InvalidOperationException("A Telretia ribbon panel cannot be consistently removed.");
                }
            }

            foreach (var panel in panels)
            {
                var ribbonPanel = (Autodesk.Windows.RibbonPanel)ribbonPanelFieldInfo.GetValue(panel);
                ribbonTab.Panels.Remove(ribbonPanel);

                // The matching keys are copied with ToArray because removing entries while
                // enumerating the dictionary would throw.
                foreach (var key in tabItems.Where(item => item.Value == panel).Select(item => item.Key).ToArray())
                {
                    tabItems.Remove(key);
                }

                (panelItemNameFieldInfo.GetValue(panel) as IDictionary)?.Clear();

                // Re-checks both the AdWindows tab and the public Revit API so that a stale
                // registration is reported rather than ignored.
                if (ribbonTab.Panels.Contains(ribbonPanel) || application.GetRibbonPanels(Globals.AddinTabName).Any(item => item == panel))
                {
                    throw new InvalidOperationException("Telretia ribbon panel removal verification failed.");
                }
            }
        }
    }
}
