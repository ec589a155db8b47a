/*
 * Draws the dotted connector lines of a spool tree and provides helpers that select and clear
 * items in that tree. SpoolTreeBranch works in device pixels and places each dot by the parity of
 * its absolute screen coordinate. It records where and at what DPI it last rendered, and redraws
 * when either changes. SpoolTreeSelection makes the WPF TreeView create row containers for
 * virtualized rows before it expands or selects them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SOLRONIX.Features.Spools.Models;

namespace SOLRONIX.Features.Isometrics.Controls
{
    /// <summary>
    /// Renders tree branch lines with dotted lines based on alternating pixel phase.
    /// </summary>
    public sealed class SpoolTreeBranch : FrameworkElement
    {
        /// <summary>
        /// One frozen brush is shared by every branch instance, because a frozen Freezable can be
        /// shared without change tracking.
        /// </summary>
        private static readonly Brush DotBrush = CreateDotBrush();
        /// <summary>
        /// Holds the root-relative origin and DPI of the last OnRender, so OnBranchLayoutUpdated
        /// can tell whether the dot pattern has gone stale.
        /// </summary>
        private Point _renderOrigin;
        private DpiScale _renderDpi;

        public static readonly DependencyProperty HeaderHeightProperty =
            DependencyProperty.Register(nameof(HeaderHeight), typeof(double), typeof(SpoolTreeBranch),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IsLastSiblingProperty =
            DependencyProperty.Register(nameof(IsLastSibling), typeof(bool), typeof(SpoolTreeBranch),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public double HeaderHeight
        {
            get => (double)GetValue(HeaderHeightProperty);
            set => SetValue(HeaderHeightProperty, value);
        }

        public bool IsLastSibling
        {
            get => (bool)GetValue(IsLastSiblingProperty);
            set => SetValue(IsLastSiblingProperty, value);
        }

        public SpoolTreeBranch()
        {
            // Hit testing is turned off so the lines never take clicks meant for the tree rows
            // underneath.
            IsHitTestVisible = false;
            // Aliased edges keep each one-pixel rectangle from being blurred over its neighbours.
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            // LayoutUpdated fires for layout passes anywhere in the window, so the handler only
            // compares values and invalidates on a real change.
            LayoutUpdated += OnBranchLayoutUpdated;
        }

        private void OnBranchLayoutUpdated(object sender, EventArgs e)
        {
            if (!IsVisible)
            {
                return;
            }

            Visual rootVisual = PresentationSource.FromVisual(this)?.RootVisual;
            if (rootVisual == null)
            {
                return;
            }

            // Dots depend on absolute pixel parity, so a shift of one device pixel swaps which
            // pixels are dotted and needs a redraw even if this element's size is unchanged.
            Point origin = TransformToAncestor(rootVisual).Transform(new Point(0, 0));
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            if (origin != _renderOrigin || !dpi.Equals(_renderDpi))
            {
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // Until a header height is set there is no horizontal line to place, so nothing is
            // drawn.
            if (ActualWidth <= 0 || ActualHeight <= 0 || HeaderHeight <= 0)
            {
                return;
            }

            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            Visual rootVisual = PresentationSource.FromVisual(this)?.RootVisual;
            Point origin = rootVisual == null
                ? new Point(0, 0)
                : TransformToAncestor(rootVisual).Transform(new Point(0, 0));
            _renderOrigin = origin;
            _renderDpi = dpi;

            // Works in device pixels so that every dot covers exactly one physical pixel at any
            // scaling.
            double originX = origin.X * dpi.DpiScaleX;
            double originY = origin.Y * dpi.DpiScaleY;

            // Example: an origin X of 10 DIPs, a width of 16 and a 1.5 scale give originX 15 and
            // centerX floor(15 + 12) = 27.
            int centerX = (int)Math.Floor(originX + ActualWidth * dpi.DpiScaleX / 2);
            int horizontalY = (int)Math.Floor(originY + HeaderHeight * dpi.DpiScaleY / 2);

            // The last sibling's vertical line stops at its own horizontal line, which gives an L
            // shape instead of a line running on to the next row.
            int lastY = IsLastSibling
                ? horizontalY
                : (int)Math.Ceiling(originY + ActualHeight * dpi.DpiScaleY) - 1;

            int lastX = (int)Math.Ceiling(originX + ActualWidth * dpi.DpiScaleX) - 1;

            // Vertical line.
            for (int y = (int)Math.Ceiling(originY); y <= lastY; y++)
            {
                // Uses checkerboard parity on (x + y) so that dots in stacked branches line up
                // across rows. With centerX 27, row 28 gives 55 and is skipped, while row 29 gives
                // 56 and is drawn.
                if (((centerX + y) & 1) == 0)
                {
                    DrawPixel(drawingContext, centerX, y, originX, originY, dpi);
                }
            }

            // Horizontal line.
            for (int x = centerX; x <= lastX; x++)
            {
                // The same parity rule is applied here, so the horizontal dots continue the
                // vertical pattern where the two lines meet.
                if (((x + horizontalY) & 1) == 0)
                {
                    DrawPixel(drawingContext, x, horizontalY, originX, originY, dpi);
                }
            }
        }

        /// <summary>
        /// Converts a device pixel back to DIPs relative to this element and fills a rectangle
        /// exactly one device pixel in size.
        /// </summary>
        private static void DrawPixel(DrawingContext context, int x, int y,
            double originX, double originY, DpiScale dpi)
        {
            context.DrawRectangle(
                DotBrush,
                null,
                new Rect(
                    (x - originX) / dpi.DpiScaleX,
                    (y - originY) / dpi.DpiScaleY,
                    1.0 / dpi.DpiScaleX,
                    1.0 / dpi.DpiScaleY));
        }

        private static Brush CreateDotBrush()
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA));
            brush.Freeze();
            return brush;
        }
    }

    internal static class SpoolTreeSelection
    {
        /// <summary>
        /// Returns only top-level items that are SpoolElement. Child sub-spools are not included.
        /// </summary>
        public static List<SpoolElement> GetVisibleSpools(TreeView spoolList)
        {
            return spoolList.Items.Cast<object>()
                .OfType<SpoolElement>()
                .ToList();
        }

        /// <summary>
        /// Selects the root spool, or one of its sub-spools when subSpool is given. If no container
        /// can be obtained for the root, it does nothing.
        /// </summary>
        public static void SelectItem(TreeView spoolList, SpoolElement rootSpool,
            SubSpoolElement subSpool, bool expandRoot)
        {
            TreeViewItem rootItem = GetContainer(spoolList, rootSpool);
            if (rootItem is null)
            {
                return;
            }

            rootItem.BringIntoView();

            if (subSpool is null)
            {
                if (expandRoot && rootSpool.SubSpools.Count > 0)
                {
                    rootItem.IsExpanded = true;
                }

                rootItem.IsSelected = true;
                return;
            }

            // The root must be expanded and laid out first, because otherwise no containers exist
            // for its children.
            rootItem.IsExpanded = true;
            rootItem.UpdateLayout();
            TreeViewItem subItem = GetContainer(rootItem, subSpool);
            if (subItem != null)
            {
                subItem.IsSelected = true;
                subItem.BringIntoView();
            }
        }

        public static ScrollViewer FindScrollViewer(DependencyObject parent)
        {
            return FindVisualChild<ScrollViewer>(parent);
        }

        /// <summary>
        /// Recurses only into containers that already exist. Items that are virtualized away have
        /// no container and are left as they are.
        /// </summary>
        public static void ClearSelection(ItemsControl parent)
        {
            if (parent is null)
            {
                return;
            }

            for (int i = 0; i < parent.Items.Count; i++)
            {
                if (parent.ItemContainerGenerator.ContainerFromIndex(i) is TreeViewItem item)
                {
                    item.IsSelected = false;
                    ClearSelection(item);
                }
            }
        }

        /// <summary>
        /// Asks for the container directly first. If the row is virtualized, it scrolls the index
        /// into view so the panel creates the container, then asks again. It returns null when the
        /// item is not in the list or no panel is found.
        /// </summary>
        private static TreeViewItem GetContainer(ItemsControl parent, object item)
        {
            parent.UpdateLayout();
            if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem result)
            {
                return result;
            }

            int index = parent.Items.IndexOf(item);
            VirtualizingStackPanel panel = FindVisualChild<VirtualizingStackPanel>(parent);
            if (index < 0 || panel is null)
            {
                return null;
            }

            // After this call the container exists only once the following UpdateLayout has run.
            panel.BringIndexIntoViewPublic(index);
            parent.UpdateLayout();
            return parent.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
        }

        /// <summary>
        /// Searches depth-first in child order and returns the first match, which may be nested
        /// inside an earlier child.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent)
            where T : DependencyObject
        {
            if (parent is null)
            {
                return null;
            }

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                {
                    return match;
                }

                match = FindVisualChild<T>(child);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }
    }
}
