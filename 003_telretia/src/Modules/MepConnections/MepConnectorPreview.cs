/*
 * Draws a dashed arrow over the active Revit view window from a fixed connector origin to the
 * cursor, or to an unused connector captured by UpdateTarget while the cursor stays where it was
 * captured. A timer and each UpdateTarget call run UpdatePreview, which checks the view, window,
 * cursor and foreground window, converts model points to pixels with Project, and repaints only on
 * change. The magenta-keyed, click-through window never takes focus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using View = Autodesk.Revit.DB.View;

namespace telretia.Modules.MepConnections;

/// <summary>
/// Transparent Revit-owned line preview. Source and launch stay in Revit; the preview
/// follows while Telretia's main window owns the foreground.
/// </summary>
internal sealed class MepConnectorPreview : Form
{
    /// <summary>
    /// Win32 extended styles: click-through, no taskbar button, layered for transparency, and never
    /// activated.
    /// </summary>
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_LAYERED = 0x80000;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    private readonly UIDocument _uiDocument;
    private readonly UIView _uiView;
    private readonly ElementId _viewId;
    private readonly ElementId _sourceOwner;
    private readonly XYZ _origin;
    /// <summary>
    /// About 60 updates per second, so the arrow tracks cursor movement and view pans or zooms.
    /// </summary>
    private readonly Timer _timer = new() { Interval = 16 };
    private readonly Pen _pen = new(Color.Black, 1.5f) { DashPattern = [10, 6] };
    private XYZ? _targetOrigin;
    private Point _targetCursor;
    private PointF _start, _end;
    private bool _drawLine;
    private bool _disposed;

    internal int? TargetConnectorId { get; private set; }

    internal MepConnectorPreview(UIDocument uiDocument, Connector connector)
    {
        _uiDocument = uiDocument;
        _viewId = uiDocument.ActiveView.Id;
        _origin = connector.Origin;
        _sourceOwner = connector.Owner.Id;
        // Construction fails if the active view has no open UI view to size the overlay from.
        _uiView = uiDocument.GetOpenUIViews().FirstOrDefault(view => view.ViewId.Equals(_viewId))
            ?? throw new InvalidOperationException("The active view window is unavailable.");

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        ShowInTaskbar = false;
        BackColor = Color.Magenta;
        TransparencyKey = BackColor;
        Opacity = .65;
        DoubleBuffered = true;
        Text = "MepConnections_Connect".Translate();
        // Match the task/pick line-weight theme without scanning window pixels per frame.
        _pen.Color = UIThemeManager.CurrentCanvasTheme == UITheme.Light ? Color.Black : Color.White;
        _timer.Tick += UpdatePreview;
        // The first update runs at once; if starting fails, the timer and pen are released before
        // rethrowing.
        try { _timer.Start(); UpdatePreview(null, EventArgs.Empty); }
        catch { Dispose(); throw; }
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW;
            cp.Parent = Globals.MainWindowHandle;
            return cp;
        }
    }

    private void UpdatePreview(object? sender, EventArgs e)
    {
        try
        {
            View view = _uiDocument.ActiveView;
            // Hidden while the runtime is inactive or another view is active; because the timer
            // keeps running, the overlay returns when the original view comes back.
            if (!TelretiaRuntime.IsActive || view?.IsValidObject != true || !view.Id.Equals(_viewId))
            {
                Hide();
                return;
            }

            Autodesk.Revit.DB.Rectangle r = _uiView.GetWindowRectangle();
            Rectangle bounds = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            Point mouse = Cursor.Position;
            if (bounds.Width <= 0 || bounds.Height <= 0 || !bounds.Contains(mouse)
                || Globals.MainWindowHandle == nint.Zero || GetForegroundWindow() != Globals.MainWindowHandle)
            { Hide(); return; }

            IList<XYZ> corners = _uiView.GetZoomCorners();
            PointF start = Project(_origin, view, corners, bounds.Width, bounds.Height);
            // NaN marks an unprojectable source, such as a point behind the perspective eye.
            if (float.IsNaN(start.X) || float.IsNaN(start.Y)) { Hide(); return; }

            PointF end = new(mouse.X - bounds.Left, mouse.Y - bounds.Top);
            XYZ? target = GetTargetOrigin(mouse);
            if (target != null)
            {
                PointF projected = Project(target, view, corners, bounds.Width, bounds.Height);
                if (!float.IsNaN(projected.X) && !float.IsNaN(projected.Y)) end = projected;
            }
            // Compared before overwriting so Invalidate only runs when the line or window moved,
            // or on the first draw.
            bool changed = !_drawLine || _start != start || _end != end || Bounds != bounds;
            _start = start;
            _end = end;
            _drawLine = true;
            if (Bounds != bounds) Bounds = bounds;
            if (!Visible) Show();
            if (changed) Invalidate();
        }
        catch (Exception ex)
        {
            // Stopping the timer avoids logging the same failure every tick; later UpdateTarget
            // calls still run an update.
            _timer.Stop();
            Hide();
            Logger.Write(ex, LogLevel.Warning);
        }
    }

    internal void UpdateTarget(Reference? reference, XYZ position)
    {
        _targetOrigin = null;
        TargetConnectorId = null;
        // Capture cursor and target together.
        _targetCursor = Cursor.Position;
        // Elements owning the source connector are skipped so the arrow never snaps onto its own
        // element.
        if (reference != null && reference.ElementId != _sourceOwner)
        {
            var connector = MepConnectionService.ClosestUnused(_uiDocument.Document.GetElement(reference.ElementId), position);
            if (connector != null) { _targetOrigin = connector.Origin; TargetConnectorId = connector.Id; }
        }
        UpdatePreview(null, EventArgs.Empty);
    }

    /// <summary>Returns the captured target only while the cursor is where the target was captured.</summary>
    internal XYZ? GetTargetOrigin(Point cursor) => cursor == _targetCursor ? _targetOrigin : null;

    /// <summary>
    /// Maps a model point to window pixels through the view's right and up axes and the two zoom
    /// corners; NaN coordinates mean the point cannot be mapped.
    /// </summary>
    internal static PointF Project(XYZ point, View view, IList<XYZ> corners, int width, int height)
    {
        XYZ right = view.RightDirection.Normalize(), up = view.UpDirection.Normalize();
        // Both Revit corners carry the view depth; its midpoint is the inverse-mapping origin.
        XYZ origin = (corners[0] + corners[1]) * .5;
        if (view is View3D view3D && view3D.IsPerspective)
        {
            // Perspective corners are the far plane. Cast to the rendered mid-depth plane
            // before applying the usual orthographic right/up mapping.
            XYZ eye = view3D.GetOrientation().EyePosition, forward = view.ViewDirection.Normalize();
            double point_depth = (point - eye).DotProduct(forward);
            double plane_depth = (origin - eye).DotProduct(forward);
            // A point at eye depth, or on the other side of the eye from the plane, has no
            // projection.
            if (Math.Abs(point_depth) < 1e-9 || point_depth * plane_depth <= 0) return new PointF(float.NaN, float.NaN);
            // Slides the point along its ray from the eye onto the corners' plane; plane depth 20
            // and point depth 40 halve its offset from the eye.
            point = eye + (point - eye) * (plane_depth / point_depth);
        }
        XYZ extent = corners[1] - corners[0];
        double world_width = Math.Abs(extent.DotProduct(right)), world_height = Math.Abs(extent.DotProduct(up));
        if (world_width < 1e-9 || world_height < 1e-9) return new PointF(float.NaN, float.NaN);
        XYZ offset = point - origin;
        // Example: corners (0,0,0) and (10,6,0), right along X and up along Y, give origin
        // (5,3,0); point (7.5,3,0) in an 800×600 window maps to x (.5 + 2.5/10)·800 = 600 and y
        // 300, with y flipped since screen rows grow downwards.
        return new PointF((float)((.5 + offset.DotProduct(right) / world_width) * width),
            (float)((.5 - offset.DotProduct(up) / world_height) * height));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!_drawLine) return;
        float dx = _end.X - _start.X, dy = _end.Y - _start.Y;
        float length = (float)Math.Sqrt(dx * dx + dy * dy);
        if (length < 1f) return;
        // Sizes scale from 96 DPI, so at 144 DPI the head is up to 21 pixels long and the pen 2.25
        // wide.
        float scale = e.Graphics.DpiX / 96f;
        // The head never exceeds the line, and its half width never exceeds half the head.
        float head = Math.Min(14f * scale, length);
        float half = Math.Min(4f * scale, head / 2f);
        float ux = dx / length, uy = dy / length;
        PointF tip = new(_end.X - ux * head, _end.Y - uy * head);
        _pen.Width = 1.5f * scale;
        e.Graphics.DrawLine(_pen, _start, tip);
        using SolidBrush brush = new(_pen.Color);
        // Arrowhead triangle: the end point plus two base corners offset perpendicular to the
        // line.
        e.Graphics.FillPolygon(brush,
        [
            _end,
            new PointF(tip.X - uy * half, tip.Y + ux * half),
            new PointF(tip.X + uy * half, tip.Y - ux * half)
        ]);
    }

    protected override void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls release the timer and pen only once.
        if (disposing && !_disposed)
        {
            _disposed = true;
            _timer.Stop();
            _timer.Tick -= UpdatePreview;
            _timer.Dispose();
            _pen.Dispose();
        }
        base.Dispose(disposing);
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
}
