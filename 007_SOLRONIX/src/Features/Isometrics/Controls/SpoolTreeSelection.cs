/*
 * Finds, selects, reveals and clears item containers in a TreeView whose items are SpoolElement
 * roots with SubSpoolElement children. Because the tree is virtualized, a container may not exist
 * until its item is scrolled into view. SelectItem resolves containers through GetContainer.
 * GetContainer forces a layout pass and, if that is not enough, scrolls the first
 * VirtualizingStackPanel to the item's index and tries again. FindVisualChild is the depth-first
 * search behind both the scroll-viewer lookup and the panel lookup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SOLRONIX.Features.Spools.Models;

namespace SOLRONIX.Features.Isometrics.Controls;

/// <summary>
/// Shared selection helpers for the spool tree surfaces: pure item/container operations on a
/// TreeView.
/// </summary>
internal static class SpoolTreeSelection
{
    /// <summary>The tree's displayed items that are <see cref="SpoolElement"/>s.</summary>
    public static List<SpoolElement> GetVisibleSpools(TreeView spoolList)
    {
        // Only the top-level items are returned; sub-spools nested under them are not included.
        return spoolList.Items.Cast<object>().OfType<SpoolElement>().ToList();
    }

    /// <summary>
    /// Selects the matching container in a virtualized tree, bringing the root into view.
    /// With <paramref name="subSpool"/> the root is expanded and the sub-spool
    /// container is resolved from it; without one, only the root is affected and
    /// <paramref name="expandRoot"/> controls whether to expand it first.
    /// </summary>
    public static void SelectItem(TreeView spoolList, SpoolElement rootSpool, SubSpoolElement? subSpool, bool expandRoot)
    {
        // The result is null when the root is not among the tree's items or its container still
        // could not be generated. In that case nothing is selected.
        var rootContainer = GetContainer(spoolList, rootSpool);
        if (rootContainer is null)
        {
            return;
        }

        rootContainer.BringIntoView();

        if (subSpool is null)
        {
            if (expandRoot && rootSpool.SubSpools.Count > 0)
            {
                rootContainer.IsExpanded = true;
            }
            rootContainer.IsSelected = true;
            return;
        }

        // The root has to be expanded and laid out before its sub-spool containers can be
        // generated and searched.
        rootContainer.IsExpanded = true;
        rootContainer.UpdateLayout();

        // A TreeViewItem is itself an ItemsControl, so the sub-spool is looked up among the root's
        // own children. If it is not found, nothing is selected.
        var subContainer = GetContainer(rootContainer, subSpool);
        if (subContainer is not null)
        {
            subContainer.IsSelected = true;
            subContainer.BringIntoView();
        }
    }

    public static ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        return FindVisualChild<ScrollViewer>(parent);
    }

    public static void ClearSelection(ItemsControl? parent)
    {
        if (parent is null)
        {
            return;
        }

        // Only realized containers are visited. Items that virtualization has removed have no
        // container, so they and their descendants are skipped.
        for (var i = 0; i < parent.Items.Count; i++)
        {
            var container = parent.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
            if (container is null)
            {
                continue;
            }

            container.IsSelected = false;
            ClearSelection(container);
        }
    }

    private static TreeViewItem? GetContainer(ItemsControl parent, object item)
    {
        parent.UpdateLayout();

        var container = parent.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
        if (container is not null)
        {
            return container;
        }

        var index = parent.Items.IndexOf(item);
        if (index < 0)
        {
            return null;
        }

        var panel = FindVisualChild<VirtualizingStackPanel>(parent);
        if (panel is null)
        {
            return null;
        }

        // Scrolling the panel to the index makes it generate that container, and the layout pass
        // that follows realizes it. The final lookup can still return null.
        panel.BringIndexIntoViewPublic(index);
        parent.UpdateLayout();

        return parent.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
    }

    private static T? FindVisualChild<T>(DependencyObject? parent)
        where T : DependencyObject
    {
        if (parent is null)
        {
            return null;
        }

        // Each child is tested before its own subtree is searched, and the parent itself is never
        // tested. The result is the first match in depth-first order.
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
            {
                return typed;
            }

            var descendant = FindVisualChild<T>(child);
            if (descendant is not null)
            {
                return descendant;
            }
        }

        return null;
    }
}
