/*
 * Reorders the ribbon panels and items of personal Dynamo tools, refusing any move that would lose
 * an item or add it twice. Move shifts one item between collections, ApplyPanels lines panels up
 * directly after an anchor panel, and Apply packs items into one block where the earliest
 * registered item sits.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Windows;

namespace telretia.Modules.DynamoVault
{
    /// <summary>
    /// Moves personal Dynamo ribbon items without duplicating or losing them.
    /// </summary>
    internal static class PersonalToolRibbonOrder
    {
        internal static void Move(RibbonItem item, RibbonItemCollection current, RibbonItemCollection destination)
        {
            // A move within the same collection does nothing. Otherwise the item must be in
            // current and must not already be in destination.
            if (ReferenceEquals(current, destination)) return;
            if (!current.Contains(item) || destination.Contains(item))
                throw new System.InvalidOperationException("A personal Dynamo ribbon item cannot be moved between panels.");
            current.Remove(item);
            destination.Add(item);
        }

        internal static void ApplyPanels(
            RibbonPanelCollection panels, RibbonPanel anchor,
            IReadOnlyList<RibbonPanel> ordered)
        {
            // Each panel goes directly after the anchor, so working backwards leaves them in list
            // order. With [A, x, y], anchor A and ordered [x, y], y is placed after A first, then
            // x is placed in front of it.
            foreach (var panel in ordered.Reverse())
            {
                var oldIndex = panels.IndexOf(panel);
                var anchorIndex = panels.IndexOf(anchor);
                if (oldIndex < 0 || anchorIndex < 0 || ReferenceEquals(panel, anchor))
                    throw new System.InvalidOperationException("A personal Dynamo ribbon panel is missing or invalid.");
                // A panel before the anchor takes anchorIndex itself, because removing it shifts
                // the anchor down one place.
                var target = anchorIndex + (oldIndex >= anchorIndex ? 1 : 0);
                if (oldIndex != target) panels.Move(oldIndex, target);
            }
        }

        /// <summary>
        /// Moves the ordered items into a block starting at the first registered item.
        /// </summary>
        internal static void Apply(
            RibbonItemCollection items, IReadOnlyList<RibbonItem> ordered, IReadOnlyList<RibbonItem> registered)
        {
            if (ordered.Count == 0) return;
            // The block starts at the lowest index held by any registered item.
            var target = items.Select((item, index) => new { item, index })
                .Where(entry => registered.Contains(entry.item)).Select(entry => entry.index).Min();
            for (var offset = 0; offset < ordered.Count; offset++)
            {
                var item = ordered[offset];
                var old = items.IndexOf(item);
                if (old < 0) throw new System.InvalidOperationException("A personal Dynamo ribbon item is missing.");
                // Each item is placed at target + offset in turn, so the items already placed keep
                // their slots.
                if (old != target + offset) items.Move(old, target + offset);
            }
        }
    }
}
