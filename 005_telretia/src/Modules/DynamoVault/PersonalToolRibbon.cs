/*
 * Keeps one ribbon button per personal Dynamo tool. A tool without a panel name sits on the
 * DynamoVault panel, the others on a panel of that name made through RibbonMenu.AddPersonalDynamoPanel.
 * Each button runs the command class PersonalToolCommands writes for its tool. Revit cannot remove
 * a button or a panel, so Refresh hides the buttons of tools that are gone or moved to another
 * panel, and the personal panels left without a visible button; a tool coming back reuses its
 * button. The native ribbon then gets the buttons in catalog order and the personal panels, in the
 * order of their first tool, right after the DynamoVault panel (PersonalToolRibbonOrder).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using telretia.Core;
using telretia.UI.Ribbon;

namespace telretia.Modules.DynamoVault
{
    internal static class PersonalToolRibbon
    {
        private const string ButtonPrefix = "DynamoVaultTool_";
        private const string DefaultIconKey = "DynamoVault_Open";

        private static Autodesk.Revit.UI.RibbonPanel _panel;
        private static Autodesk.Windows.RibbonPanel _nativePanel;
        /// <summary>Personal panels by name; the DynamoVault panel is the one for an empty name.</summary>
        private static readonly Dictionary<string, Autodesk.Revit.UI.RibbonPanel> Panels =
            new Dictionary<string, Autodesk.Revit.UI.RibbonPanel>(StringComparer.Ordinal);
        /// <summary>Buttons by panel name and tool id; a button stays where Revit created it.</summary>
        private static readonly Dictionary<(string Panel, string Id), Autodesk.Revit.UI.PushButton> Buttons =
            new Dictionary<(string Panel, string Id), Autodesk.Revit.UI.PushButton>();

        internal static void Initialize(Autodesk.Revit.UI.RibbonPanel panel, Autodesk.Windows.RibbonPanel nativePanel)
        {
            _panel = panel;
            _nativePanel = nativePanel;
            Panels.Clear();
            Buttons.Clear();
            Panels[""] = panel;
            Refresh();
        }

        /// <summary>
        /// Brings the buttons in line with the stored catalog. A failure is logged and leaves the
        /// ribbon as it was, so it never breaks the ribbon update that calls it.
        /// </summary>
        internal static void Refresh()
        {
            if (_panel == null) return;
            try
            {
                var store = new PersonalToolStore();
                var tools = store.Read();
                var document = Globals.CurrentDocument;
                var shown = new HashSet<(string Panel, string Id)>();
                foreach (var tool in tools)
                {
                    var panelName = tool.PanelName ?? "";
                    Autodesk.Revit.UI.PushButton button;
                    try { button = GetButton(panelName, tool); }
                    catch (Exception exception)
                    {
                        // One tool whose command or panel cannot be made leaves the others shown.
                        Logger.Write($"Personal Dynamo tool button unavailable. ToolId: {tool.Id}.", LogLevel.Warning);
                        Logger.Write(exception, LogLevel.Warning);
                        continue;
                    }
                    shown.Add((panelName, tool.Id));
                    button.ItemText = tool.Name;
                    button.Visible = true;
                    // A tool runs only where its scope allows it, like ExecuteTool checks.
                    button.Enabled = tool.Enabled && document != null && document.IsValidObject
                        && (document.IsFamilyDocument ? tool.Families : tool.Projects);
                    ApplyIcon(button, store, tool);
                }
                foreach (var entry in Buttons.Where(entry => !shown.Contains(entry.Key)))
                    entry.Value.Visible = false;
                foreach (var entry in Panels.Where(entry => entry.Key.Length > 0))
                    entry.Value.Visible = shown.Any(key => key.Panel == entry.Key);
                ApplyOrder(tools);
            }
            catch (Exception exception)
            {
                Logger.Write("Personal Dynamo tool ribbon refresh failed.", LogLevel.Error);
                Logger.Write(exception, LogLevel.Error);
            }
        }

        internal static void Shutdown()
        {
            // The panels themselves are removed with the other registered panels by RibbonMenu.
            Panels.Clear();
            Buttons.Clear();
            _panel = null;
            _nativePanel = null;
        }

        private static Autodesk.Revit.UI.PushButton GetButton(string panelName, PersonalTool tool)
        {
            if (Buttons.TryGetValue((panelName, tool.Id), out var existing)) return existing;
            if (!Panels.TryGetValue(panelName, out var panel))
                Panels[panelName] = panel = RibbonMenu.AddPersonalDynamoPanel(_panel, panelName);
            var data = new Autodesk.Revit.UI.PushButtonData(
                ButtonPrefix + tool.Id,
                tool.Name,
                PersonalToolCommands.Create(tool.Id),
                PersonalToolCommands.ClassName(tool.Id));
            var button = (Autodesk.Revit.UI.PushButton)panel.AddItem(data);
            Buttons[(panelName, tool.Id)] = button;
            Logger.Write($"Personal Dynamo tool button created. ToolId: {tool.Id}.", LogLevel.Debug);
            return button;
        }

        /// <summary>
        /// The tool's own icon when it has a readable one, otherwise the DynamoVault icon.
        /// </summary>
        private static void ApplyIcon(Autodesk.Revit.UI.PushButton button, PersonalToolStore store, PersonalTool tool)
        {
            BitmapSource icon = null;
            try
            {
                var bytes = store.Icon(tool);
                if (bytes != null) icon = PersonalToolIcons.Load(bytes);
            }
            catch (Exception exception) when (exception is PersonalToolException || exception is IOException)
            {
                Logger.Write($"Personal Dynamo tool icon unavailable; using the standard icon. ToolId: {tool.Id}.", LogLevel.Warning);
            }
            if (icon == null)
            {
                RibbonIconHelper.ApplyIconToPushButton(button, DefaultIconKey);
                return;
            }
            button.LargeImage = icon;
            button.Image = icon;
        }

        /// <summary>
        /// Orders the native items of every personal panel by catalog order and places the personal
        /// panels after the DynamoVault panel. Skipped while the native ribbon is not reachable.
        /// </summary>
        private static void ApplyOrder(IReadOnlyList<PersonalTool> tools)
        {
            var tab = _nativePanel == null ? null : Autodesk.Windows.ComponentManager.Ribbon?.Tabs
                .SingleOrDefault(item => item.Panels.Contains(_nativePanel));
            if (tab == null) return;
            var orderedPanels = new List<Autodesk.Windows.RibbonPanel>();
            foreach (var panelName in Panels.Keys.ToList())
            {
                var nativePanel = panelName.Length == 0 ? _nativePanel
                    : tab.Panels.SingleOrDefault(item => item.Source?.Title == panelName);
                if (nativePanel?.Source == null) return;
                var items = nativePanel.Source.Items;
                var registered = Buttons.Where(entry => entry.Key.Panel == panelName)
                    .Select(entry => FindNativeItem(items, entry.Value.Name)).ToList();
                var ordered = tools.Where(tool => (tool.PanelName ?? "") == panelName && Buttons.ContainsKey((panelName, tool.Id)))
                    .Select(tool => FindNativeItem(items, ButtonPrefix + tool.Id)).ToList();
                if (registered.Contains(null) || ordered.Contains(null)) return;
                PersonalToolRibbonOrder.Apply(items, ordered, registered);
                if (panelName.Length > 0 && ordered.Count > 0) orderedPanels.Add(nativePanel);
            }
            // A panel follows the position of its first tool in the catalog.
            orderedPanels = orderedPanels
                .OrderBy(panel => tools.ToList().FindIndex(tool => tool.PanelName == panel.Source.Title))
                .ToList();
            PersonalToolRibbonOrder.ApplyPanels(tab.Panels, _nativePanel, orderedPanels);
        }

        /// <summary>
        /// Revit names the native item of an add-in button "CustomCtrl_%CustomCtrl_%tab%panel%name".
        /// </summary>
        private static Autodesk.Windows.RibbonItem FindNativeItem(Autodesk.Windows.RibbonItemCollection items, string name)
        {
            return items.FirstOrDefault(item => item.Id != null && item.Id.EndsWith("%" + name, StringComparison.Ordinal));
        }
    }
}
