/*
 * Lazily yields every visual descendant of the requested type below an element, walking the tree
 * with an explicit stack instead of recursion; the start element itself is never returned, and a
 * null start yields nothing.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace telretia.Modules.TabColor;

internal static class VisualTreeHelpers
{
    public static IEnumerable<T> FindDescendants<T>(this DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null)
            yield break;

        var stack = new Stack<DependencyObject>();
        stack.Push(parent);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            var childCount = VisualTreeHelper.GetChildrenCount(current);

            // Pushing children from last to first makes the first child the next one descended
            // into, while direct children are yielded last to first: with children A and B the
            // order is B, A, then A's subtree, then B's.
            for (var i = childCount - 1; i >= 0; i--)
            {
                var child = VisualTreeHelper.GetChild(current, i);
                if (child is T typedChild)
                    yield return typedChild;
                stack.Push(child);
            }
        }
    }
}
