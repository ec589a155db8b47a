/*
 * Draws a see-through overlay window on top of the active view that shows a dashed arrow from a
 * picked connector's model point to the cursor, or to a free connector on the hovered element. A
 * timer and UpdateTarget both call UpdatePreview, which checks the view and the foreground window,
 * projects model points to view pixels with Project, and invalidates only when something moved.
 * OnPaint then draws from the stored points. UpdateTarget stores the hit target together with the
 * cursor position at that moment, and GetTargetOrigin drops that target once the cursor moves.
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
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using View = Autodesk.Revit.DB.View;

namespace telretia.Modules.MepConnections
{
    // Shows a temporary straight line from the picked connector to the cursor with a pointed end, so the user can see which connector the selection belongs to and where the element will connect.
    internal sealed class MepConnectorPreview : Form
    {
        private readonly UIDocument _uiDocument;
        private readonly UIView _uiView;
        private readonly ElementId _viewId;
        /// <summary>
        /// UpdateTarget uses this to ignore hits on the element that owns the picked connector.
        /// </summary>
        private readonly ElementId _sourceOwner;
        private readonly XYZ _origin;
        private readonly Timer _timer = new Timer { Interval = 16 };
        private readonly Pen _pen = new Pen(Color.Black, 1.5f) { DashPattern = new[] { 10f, 6f } };
        private XYZ _targetOrigin;
        private Point _targetCursor;
        /// <summary>
        /// Overlay client pixels; the overlay covers the view window exactly. _drawLine stays false
        /// until the first successful projection, so OnPaint draws nothing before then.
        /// </summary>
        private PointF _start, _end;
        private bool _drawLine;
        private bool _disposed;

        /// <summary>
        /// Set by the last UpdateTarget call, or null when no usable connector was hovered; moving
        /// the cursor does not clear it.
        /// </summary>
        internal int? TargetConnectorId { get; private set; }

        internal MepConnectorPreview(UIDocument uiDocument, Connector connector)
        {
            _uiDocument = uiDocument;
            _viewId = uiDocument.ActiveView.Id;
            _origin = connector.Origin;
            _sourceOwner = connector.Owner.Id;
            // Throws when the active view has no open window, because Project needs that window's
            // rectangle and zoom corners.
            _uiView = uiDocument.GetOpenUIViews().FirstOrDefault(view => view.ViewId.Equals(_viewId))
                ?? throw new InvalidOperationException("The active view window is unavailable.");
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            ShowInTaskbar = false;
            BackColor = Color.Magenta;
            // Every pixel left in the back colour becomes see-through, so only the arrow shows
            // over the view.
            TransparencyKey = BackColor;
            Opacity = 0.65;
            DoubleBuffered = true;
            Text = "MepConnections_Connect".Translate();
            _timer.Tick += UpdatePreview;
            // If starting the timer or the first update fails, the form is disposed so the timer
            // does not keep ticking before the exception is rethrown.
            try
            {
                _timer.Start();
                UpdatePreview(null, EventArgs.Empty);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Showing the overlay leaves focus with the drawing view.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                // Adds fixed extended styles to the base set and ties the window to the main
                // application window handle.
                createParams.ExStyle |= 0x00000020 | 0x00000080 | 0x00080000 | 0x08000000;
                createParams.Parent = Globals.MainWindowHandle;
                return createParams;
            }
        }

        private void UpdatePreview(object sender, EventArgs e)
        {
            try
            {
                View view = _uiDocument.ActiveView;
                // Hides when the runtime is inactive or the active view is null, invalid, or not
                // the view the preview was built for. The timer keeps running, so the overlay
                // reappears if that view becomes active again.
                if (!TelretiaRuntime.IsActive || view?.IsValidObject != true || !view.Id.Equals(_viewId))
                {
                    Hide();
                    return;
                }

                Autodesk.Revit.DB.Rectangle rectangle = _uiView.GetWindowRectangle();
                Rectangle bounds = Rectangle.FromLTRB(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
                Point cursor = Cursor.Position;
                // Also hides while the cursor is outside the view window or the main window is not
                // in the foreground, so the arrow never floats over other applications.
                if (bounds.Width <= 0 || bounds.Height <= 0 || !bounds.Contains(cursor) ||
                    Globals.MainWindowHandle == IntPtr.Zero || GetForegroundWindow() != Globals.MainWindowHandle)
                {
                    Hide();
                    return;
                }

                IList<XYZ> corners = _uiView.GetZoomCorners();
                PointF start = Project(_origin, view, corners, bounds.Width, bounds.Height);
                // Project returns NaN for a point behind the eye or for degenerate zoom corners.
                if (float.IsNaN(start.X) || float.IsNaN(start.Y))
                {
                    Hide();
                    return;
                }

                // The end defaults to the cursor in overlay client coordinates. A current target
                // connector replaces it only if it projects.
                PointF end = new PointF(cursor.X - bounds.Left, cursor.Y - bounds.Top);
                XYZ targetOrigin = GetTargetOrigin(cursor);
                if (targetOrigin != null)
                {
                    PointF target = Project(targetOrigin, view, corners, bounds.Width, bounds.Height);
                    if (!float.IsNaN(target.X) && !float.IsNaN(target.Y))
                        end = target;
                }

                // This is computed before the fields and Bounds are overwritten, so a tick with
                // the cursor at rest triggers no repaint.
                bool changed = !_drawLine || _start != start || _end != end || Bounds != bounds;
                _start = start;
                _end = end;
                _drawLine = true;
                if (Bounds != bounds)
                    Bounds = bounds;
                if (!Visible)
                    Show();
                if (changed)
                    Invalidate();
            }
            catch (Exception ex)
            {
                // Stopping the timer keeps a repeating failure from being logged on every tick;
                // after this, only UpdateTarget calls refresh the overlay.
                _timer.Stop();
                Hide();
                Logger.Write(ex, LogLevel.Warning);
            }
        }

        internal void UpdateTarget(Reference reference, XYZ position)
        {
            _targetOrigin = null;
            TargetConnectorId = null;
            _targetCursor = Cursor.Position;
            // Hits on the source's own element are ignored, so the arrow never points back at it.
            if (reference != null && reference.ElementId != _sourceOwner)
            {
                Connector connector = MepConnectionService.ClosestUnused(_uiDocument.Document.GetElement(reference.ElementId), position);
                if (connector != null)
                {
                    _targetOrigin = connector.Origin;
                    TargetConnectorId = connector.Id;
                }
            }
            UpdatePreview(null, EventArgs.Empty);
        }

        // The hovered target, but only while the cursor has not moved since it was hit-tested.
        internal XYZ GetTargetOrigin(Point cursor) => cursor == _targetCursor ? _targetOrigin : null;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        // The model zoom corners are the bottom-left and top-right corners regardless of the view orientation, and the zoom factor is uniform, so the orientation axes derive from them. A point behind the eye cannot belong in a perspective view and is reported as unprojectable instead of being mirrored.
        internal static PointF Project(XYZ point, View view, IList<XYZ> corners, int width, int height)
        {
            XYZ xAxis = view.RightDirection.Normalize();
            XYZ yAxis = view.UpDirection.Normalize();
            XYZ center = (corners[0] + corners[1]) * 0.5;
            if (view is View3D view3D && view3D.IsPerspective)
            {
                XYZ eye = view3D.GetOrientation().EyePosition;
                XYZ viewDirection = view.ViewDirection.Normalize();
                double depth = (point - eye).DotProduct(viewDirection);
                double centerDepth = (center - eye).DotProduct(viewDirection);
                // If the product is zero or negative, the point lies at the eye plane or on the
                // other side of it from the view center. Otherwise the point is scaled along its
                // sight line onto the plane through the center, where it appears at the same
                // screen position.
                if (Math.Abs(depth) < 1e-9 || depth * centerDepth <= 0)
                    return new PointF(float.NaN, float.NaN);
                point = eye + (point - eye) * (centerDepth / depth);
            }
            // Example: corners (0,0,0) and (10,6,0) in a plan view, with width 1000 and height
            // 600, give a center of (5,3), sx 10 and sy 6. The point (7.5,4.5) then maps to x =
            // (0.5+0.25)*1000 = 750 and y = (0.5-0.25)*600 = 150, because screen y grows downward.
            XYZ size = corners[1] - corners[0];
            double sx = Math.Abs(size.DotProduct(xAxis));
            double sy = Math.Abs(size.DotProduct(yAxis));
            if (sx < 1e-9 || sy < 1e-9) return new PointF(float.NaN, float.NaN);
            XYZ delta = point - center;
            return new PointF((float)((0.5 + delta.DotProduct(xAxis) / sx) * width),
                              (float)((0.5 - delta.DotProduct(yAxis) / sy) * height));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!_drawLine) return;
            float dx = _end.X - _start.X;
            float dy = _end.Y - _start.Y;
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (length < 1) return;
            // Example at 96 DPI: a length of 100 gives a head of 14 and a half-width of 4. The
            // dashed line stops at 86 along the line, and the triangle's base sits there, 4 pixels
            // to each side. A length of 10 shrinks the head to 10, and lengths under 1 draw
            // nothing.
            float scale = e.Graphics.DpiX / 96f;
            float head = Math.Min(14f * scale, length);
            float width = Math.Min(4f * scale, head / 2f);
            float unitX = dx / length, unitY = dy / length;
            PointF baseCenter = new PointF(_end.X - unitX * head, _end.Y - unitY * head);
            _pen.Width = 1.5f * scale;
            e.Graphics.DrawLine(_pen, _start, baseCenter);
            using (SolidBrush arrowHead = new SolidBrush(_pen.Color))
            {
                e.Graphics.FillPolygon(arrowHead, new[]
                {
                    _end,
                    new PointF(baseCenter.X - unitY * width, baseCenter.Y + unitX * width),
                    new PointF(baseCenter.X + unitY * width, baseCenter.Y - unitX * width)
                });
            }
        }

        protected override void Dispose(bool disposing)
        {
            // _disposed keeps the timer and pen from being disposed twice. Detaching the tick
            // handler first stops any further UpdatePreview calls from the timer.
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
    }
}
