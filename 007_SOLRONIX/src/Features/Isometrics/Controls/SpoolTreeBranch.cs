/*
 * Draws one tree item's dotted guide lines by painting single device pixels instead of stroking
 * lines. OnRender turns the element's position in the root visual and its size into device-pixel
 * coordinates. It picks pixels on a checkerboard anchored to that root and draws each one as a
 * rectangle converted back into element units. It records the origin and DPI it used, and the
 * LayoutUpdated handler requests a repaint only when either of them changes.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace SOLRONIX.Features.Isometrics.Controls;

/// <summary>
/// Interior lines of the spool tree: a vertical dotted stem down the branch plus a horizontal dotted
/// bar from the stem to this item's bullet, like a file explorer.
/// </summary>
/// <remarks>
/// Each branch repaints its entire image from scratch, so a layout pass that moves the branch or
/// changes its DPI leaves the dots on the device-pixel lattice rather than keeping stale pixels.
/// </remarks>
public sealed class SpoolTreeBranch : FrameworkElement
{
    /// <summary>
    /// Height of the item's header. The bullet row is its vertical middle, and a value of zero or
    /// less draws nothing. Because of AffectsRender, setting it triggers OnRender.
    /// </summary>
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

    /// <summary>True for the spool's own branch when it is the last of its parent's children, letting
    /// the line stop at the bullet instead of running to the bottom of the children's edge.</summary>
    public bool IsLastSibling
    {
        get => (bool)GetValue(IsLastSiblingProperty);
        set => SetValue(IsLastSiblingProperty, value);
    }

    // One stroke color for every line.
    private static readonly Brush DotBrush = CreateDotBrush();

    // Position and DPI the last render was drawn at. A layout pass that changes either must
    // repaint; any other layout pass leaves the existing image as it is.
    private Point _renderOrigin;
    private DpiScale _renderDpi;

    public SpoolTreeBranch()
    {
        // Let clicks and drags pass through to the header and the TreeViewItem background.
        IsHitTestVisible = false;

        // Snap to device pixels so the hairline lines do not smear across two device pixels.
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);

        // LayoutUpdated is raised after any layout pass in the tree, not only passes that touch
        // this element, so the handler compares values before it invalidates.
        LayoutUpdated += OnBranchLayoutUpdated;
    }

    private void OnBranchLayoutUpdated(object? sender, EventArgs e)
    {
        if (!IsVisible)
        {
            return;
        }

        var renderRoot = PresentationSource.FromVisual(this)?.RootVisual;
        // Without a presentation source the element is not connected to a root, so there is no
        // position to compare.
        if (renderRoot is null)
        {
            return;
        }

        var renderOrigin = TransformToAncestor(renderRoot).Transform(default);
        var dpi = VisualTreeHelper.GetDpi(this);

        // Repaint only when the position or the DPI scale changed, since either decides where
        // every line lands on the device grid.
        if (renderOrigin != _renderOrigin || !dpi.Equals(_renderDpi))
        {
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        if (ActualWidth <= 0 || ActualHeight <= 0 || HeaderHeight <= 0)
        {
            return;
        }

        var dpi = VisualTreeHelper.GetDpi(this);
        var renderRoot = PresentationSource.FromVisual(this)?.RootVisual;
        // With no root the origin falls back to (0, 0), and the checkerboard is then anchored to
        // the element itself.
        var renderOrigin = renderRoot is not null
            ? TransformToAncestor(renderRoot).Transform(new Point(0, 0))
            : new Point(0, 0);
        _renderOrigin = renderOrigin;
        _renderDpi = dpi;
        var originX = renderOrigin.X * dpi.DpiScaleX;
        var originY = renderOrigin.Y * dpi.DpiScaleY;
        // Example at DPI scale 1.5, origin (10, 4), width 16 and header 20: originX is 15, originY
        // is 6, stemX is floor(15 + 12) = 27 and bulletY is floor(6 + 15) = 21.
        var stemX = (int)Math.Floor(originX + ActualWidth * dpi.DpiScaleX / 2.0);
        var bulletY = (int)Math.Floor(originY + HeaderHeight * dpi.DpiScaleY / 2.0);
        // A last sibling's stem ends on the bullet row and forms an L. Otherwise it runs to the
        // last device row the element covers: with height 40 in the example, that is ceil(6 + 60)
        // - 1 = 65.
        var stemBottom = IsLastSibling
            ? bulletY
            : (int)Math.Ceiling(originY + ActualHeight * dpi.DpiScaleY) - 1;
        var barRight = (int)Math.Ceiling(originX + ActualWidth * dpi.DpiScaleX) - 1;

        // The stem is a vertical dotted line in the branch's middle device column, from the top
        // down to the bullet's row, or to the bottom when more siblings follow. Dots sit on every
        // other device pixel of a checkerboard anchored to the root, so neighbouring branches line up.
        for (var y = (int)Math.Ceiling(originY); y <= stemBottom; y++)
        {
            if (((stemX + y) & 1) == 0)
            {
                DrawPixel(drawingContext, stemX, y, originX, originY, dpi);
            }
        }

        // The bar is a horizontal dotted line on the bullet's row, from the stem's column to the
        // branch's right edge, on the same checkerboard.
        for (var x = stemX; x <= barRight; x++)
        {
            // In the example, row 21 keeps the odd columns, so column 27 gets a dot. The stem also
            // keeps odd rows, so bar and stem meet at (27, 21).
            if (((x + bulletY) & 1) == 0)
            {
                DrawPixel(drawingContext, x, bulletY, originX, originY, dpi);
            }
        }
    }

    /// <summary>
    /// Maps a device pixel back into element units and draws a rectangle exactly one device pixel
    /// in size. In the example, column 27 becomes x = (27 - 15) / 1.5 = 8, with width 1 / 1.5.
    /// </summary>
    private static void DrawPixel(DrawingContext context, int x, int y, double originX, double originY, DpiScale dpi) =>
        context.DrawRectangle(
            DotBrush,
            null,
            new Rect((x - originX) / dpi.DpiScaleX, (y - originY) / dpi.DpiScaleY, 1 / dpi.DpiScaleX, 1 / dpi.DpiScaleY));

    private static Brush CreateDotBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(170, 170, 170));

        // A frozen brush is immutable and thread-safe, so the one shared instance stays valid,
        // and freezing spares the renderer change tracking on a brush that is never edited.
        brush.Freeze();
        return brush;
    }
}
