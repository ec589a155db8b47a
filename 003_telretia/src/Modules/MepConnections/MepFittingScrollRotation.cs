/*
 * Turns the single selected pipe fitting by a configured step for each mouse-wheel notch. This
 * happens while the status bar shows the rotate-grip text, or while notches keep landing on the
 * same grip point, and the pointer must be over one of its connectors in the active view. OnMouse
 * filters wheel messages, picks the connector under the pointer, adds the delta to shared static
 * fields and raises an external event. ProcessPending then rotates on the Revit API thread and
 * rebuilds the Target snapshot that the hook tests against. Initialize must run first, and
 * Shutdown removes the hook.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Notifications;
using telretia.Core.Settings;
using Settings = telretia.Core.Settings.Settings;

namespace telretia.Modules.MepConnections;

internal static class MepFittingScrollRotation
{
    /// <summary>
    /// Keeps the hook delegate rooted in a static field so the garbage collector cannot free it
    /// while native code still calls it.
    /// </summary>
    private static readonly HookProc Callback = OnMouse;
    private static nint _hook;
    private static nint _statusBar;
    private static ExternalEvent? _externalEvent;
    private static Target? _target;
    /// <summary>
    /// Wheel delta collected by the hook and not yet applied. A notch is 120 units, so a remainder
    /// below 120 waits here for more input.
    /// </summary>
    private static int _wheelDelta;
    private static string _rotateStatus = null!;
    /// <summary>
    /// Screen point where the last swallowed notch landed. Movement away from it, or any message
    /// other than wheel or move, ends the grip.
    /// </summary>
    private static NativePoint? _gripPoint;
    /// <summary>
    /// Set after a successful rotation, so the next notch at the grip point skips the status-bar
    /// text check.
    /// </summary>
    private static bool _continueRotation;
    private static int? _gripConnectorId;
    private static int? _pendingConnectorId;

    private const int mouseHook = 7;
    private const int mouseMessage = 0x0200;
    private const int wheelMessage = 0x020A;
    private const string viewClass = "AfxFrameOrView";
    private const string statusClass = "msctls_statusbar32";
    private const int vkLeftButton = 0x01;
    private const int vkRightButton = 0x02;
    private const int vkMiddleButton = 0x04;
    private const int vkShift = 0x10;
    private const int vkControl = 0x11;
    private const int vkMenu = 0x12;
    private const int keyDownMask = 0x8000;
    private const uint getTextMessage = 0x000D;
    private const uint statusBarItemValueMessage = 0x040C;
    private const uint statusBarItemTextMessage = 0x040D;
    private const uint statusBarItemHandleMessage = 0x040E;
    private const int simplePartId = 0xFF;
    private const long ownerDrawText = 0x10000000;
    private const long textLengthMask = 0xFFFF;

    internal static void Initialize()
    {
        // A second call does nothing while a hook is installed, and nothing is installed without a
        // main window.
        if (_hook != IntPtr.Zero || Globals.MainWindowHandle == IntPtr.Zero)
            return;
        _rotateStatus = "MepConnections_RotateGripStatus".Translate();

        _externalEvent = ExternalEvent.Create(new RotationEventHandler());
        // The hook is bound to the current thread only, so the callback runs on this thread.
        _hook = SetWindowsHookEx(mouseHook, Callback, IntPtr.Zero, GetCurrentThreadId());
        if (_hook == IntPtr.Zero)
        {
            var error = new Win32Exception(Marshal.GetLastWin32Error());
            _externalEvent.Dispose();
            _externalEvent = null;
            Logger.Write(error, LogLevel.Warning);
            return;
        }
    }

    internal static void Shutdown()
    {
        _target = null;
        _wheelDelta = 0;
        _pendingConnectorId = null;
        ClearGrip();
        // The handle is cleared before unhooking, so a failure still leaves the class inactive;
        // the exception is thrown after all state is reset.
        var hook = _hook; _hook = _statusBar = IntPtr.Zero;
        _externalEvent?.Dispose();
        _externalEvent = null;
        if (hook != IntPtr.Zero && !UnhookWindowsHookEx(hook))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Consumes the collected wheel notches and applies them on the Revit API thread.
    /// </summary>
    internal static void ProcessPending(UIApplication application)
    {
        // Without a hook nothing can queue input, and leaving _target null keeps the hook inert.
        if (_hook == IntPtr.Zero)
            return;
        // Snapshot and reset of shared state: wheel input that arrives while this runs collects
        // fresh and is not lost or applied twice.
        var target = _target;
        _target = null;
        var wheelDelta = _wheelDelta;
        var connectorId = _pendingConnectorId;
        _wheelDelta = 0;
        _pendingConnectorId = null;
        // Stays false on every early return, so the finally block drops the grip unless a matching
        // target was rebuilt below.
        var keepGrip = false;
        try
        {
            var uiDocument = application?.ActiveUIDocument; var doc = uiDocument?.Document;
            var step = Settings.PipeFittingWheelRotationAngle.Value;
            // A disabled feature or a step outside (0, 360] returns before any target is built,
            // which leaves the hook inert.
            if (!Settings.PipeFittingWheelRotationEnabled.Value || step is not (> 0 and <= 360)) return;
            // An already modifiable document means an edit is in progress, so no rotation is
            // attempted.
            if (doc is null || doc.IsFamilyDocument || doc.IsReadOnly || doc.IsModifiable) return;

            if (uiDocument!.Selection.GetElementIds() is not { Count: 1 } elementIds)
                return;
            var elementId = elementIds.Single();
            var viewId = uiDocument.ActiveView.Id;
            // Queued input counts only if the document, element, view and step still match what
            // the hook saw when it took the notches.
            var sameTarget = target is not null && target.Document.IsValidObject && target.Document.Equals(doc) && target.ElementId == elementId && target.ViewId == viewId && target.Step == step;

            // Integer division drops partial notches toward zero: 250 gives 2 steps and -130 gives
            // -1.
            if (sameTarget && connectorId is not null && wheelDelta / 120 != 0)
            {
                Logger.Write($"Pipe fitting wheel execution: steps={wheelDelta / 120}.", LogLevel.Debug);
                // With step 15 and 240 units queued, the call turns the fitting by 2 × 15 = 30.
                var rotated = MepConnectionService.Rotate(doc, elementId, connectorId.Value, wheelDelta / 120 * step);
                if (rotated)
                    _continueRotation = _gripPoint.HasValue && _gripConnectorId == connectorId;
                else
                {
                    ClearGrip();
                    ShowFailure();
                }
                uiDocument.RefreshActiveView();
            }
            else if (!sameTarget && wheelDelta != 0)
            {
                Logger.Write("Pipe fitting wheel request discarded after a context change.", LogLevel.Debug);
            }

            // The target is rebuilt even after a rotation, because turning the fitting moves its
            // connectors on screen.
            var connectors = MepConnectionService.GetRotationConnectors(doc.GetElement(elementId));
            if (connectors.Count == 0) return;
            // Projection needs the window rectangle and zoom corners of the open view that shows
            // the active view.
            var view = uiDocument.GetOpenUIViews().FirstOrDefault(view => view.ViewId == viewId);
            if (view is null) return;
            var bounds = view.GetWindowRectangle();
            var corners = view.GetZoomCorners();
            // Connector origins become pixel positions relative to the window's top-left corner.
            // Points that fail to project come back as NaN and are dropped.
            var ports = connectors.Select(connector => new RotationPort(connector.Id,
                    MepConnectorPreview.Project(connector.Origin, uiDocument.ActiveView, corners, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top))).
                Where(port => !float.IsNaN(port.Position.X) && !float.IsNaN(port.Position.Y)).ToArray();

            if (ports.Length == 0) return;
            // The window rectangle is kept in screen coordinates, which lets the hook compare raw
            // pointer positions.
            _target = new Target(doc, elementId, viewId, bounds.Left, bounds.Top,
                bounds.Right, bounds.Bottom, step, ports);
            // A grip survives only if the window kept its exact rectangle; a pan or resize would
            // make the grip point stale.
            keepGrip = sameTarget && target!.SameBounds(_target);
            // The partial-notch remainder carries over only for the same target: 180 leaves 60 and
            // -180 leaves -60.
            if (sameTarget) { _wheelDelta = wheelDelta % 120; if (_wheelDelta != 0) _pendingConnectorId = connectorId; }
        }
        catch (RegenerationFailedException)
        {
            // Regeneration failures go on to the caller instead of being logged here.
            throw;
        }
        catch (Exception exception)
        {
            Logger.Write(exception, LogLevel.Error);
            // The toast appears only if at least one whole notch was requested, so failures after
            // a pure refresh stay silent.
            if (wheelDelta / 120 != 0) ShowFailure();
        }
        finally
        {
            if (!keepGrip) ClearGrip();
        }
    }

    /// <summary>
    /// Called by Windows for each mouse message on this thread. Returning 1 swallows a wheel
    /// message so Revit does not zoom; anything else goes on to the next hook.
    /// </summary>
    private static nint OnMouse(int code, nint message, nint data)
    {
        try
        {
            // Grip tracking runs for every message, not only wheel messages, so any movement ends
            // a grip.
            if (code == 0 && _gripPoint.HasValue)
                TrackGrip(((long)message), Marshal.PtrToStructure<NativePoint>(data));
            // Acts only when Revit is the enabled foreground window, no window holds mouse
            // capture, no modifier key or mouse button is down, and the angle setting still equals
            // the target's step.
            if (code == 0 && ((long)message) == wheelMessage && TelretiaRuntime.IsActive &&
                _target is not null && Settings.PipeFittingWheelRotationEnabled.Value &&
                Settings.PipeFittingWheelRotationAngle.Value == _target.Step &&
                GetForegroundWindow() == Globals.MainWindowHandle &&
                IsWindowEnabled(Globals.MainWindowHandle) &&
                GetCapture() == IntPtr.Zero && !HasModifier())
            {
                var details = Marshal.PtrToStructure<MouseHookData>(data);
                var pointedWindow = WindowFromPoint(details.Point);
                // The pointer must lie in the target view's rectangle over a view child window. A
                // continuing grip reuses its connector; otherwise the nearest connector is used,
                // provided it is unambiguous.
                if (_target.Contains(details.Point) && IsChild(Globals.MainWindowHandle, pointedWindow) &&
                    GetWindowClass(pointedWindow).StartsWith(viewClass, StringComparison.Ordinal) &&
                    (_continueRotation || IsRotateStatus()) &&
                    (_continueRotation ? _gripConnectorId : _target.FindConnector(details.Point)) is int connectorId &&
                    QueueWheel(details.MouseData, connectorId))
                {
                    // Records where the notch landed so the next notch at the same point continues
                    // on the same connector.
                    _gripPoint = details.Point;
                    _gripConnectorId = connectorId;

                    return 1;
                }
            }
            // Any wheel message that was not swallowed ends the grip.
            if (code == 0 && ((long)message) == wheelMessage) ClearGrip();
        }
        catch (Exception exception)
        {
            // All pending state is reset so a fault leaves no stale request behind; exceptions are
            // not allowed to escape into the native caller.
            _target = null;
            _wheelDelta = 0;
            _pendingConnectorId = null;
            ClearGrip();
            Logger.Write(exception, LogLevel.Warning);
        }
        return CallNextHookEx(_hook, code, message, data);
    }

    /// <summary>
    /// A move message at the same point keeps the grip, which tolerates the move messages that can
    /// accompany wheel input.
    /// </summary>
    private static void TrackGrip(long message, NativePoint point)
    {
        if (_gripPoint is { } gripPoint &&
            (point.X != gripPoint.X || point.Y != gripPoint.Y ||
             message is not (wheelMessage or mouseMessage)))
            ClearGrip();
    }
    private static void ClearGrip()
    {
        _gripPoint = null;
        _gripConnectorId = null;
        _continueRotation = false;
    }

    /// <summary>
    /// Adds one message's delta to the pending total and raises the external event; the caller
    /// swallows the message only if this returns true.
    /// </summary>
    private static bool QueueWheel(uint mouseData, int connectorId)
    {
        // The wheel delta is the signed high word, so a data value of 0x00780000 gives +120.
        var delta = (short)(mouseData >> 16);
        if (delta == 0 || _externalEvent is null) return false;
        // Switching connectors discards a pending remainder, but refuses while a whole notch for
        // the other connector still waits.
        if (_pendingConnectorId is int pending && pending != connectorId)
        {
            if (_wheelDelta / 120 != 0) return false;
            _wheelDelta = 0;
        }
        var previousDelta = _wheelDelta; var previousConnector = _pendingConnectorId;
        // The sum is checked, so an overflow throws and OnMouse's catch resets all state.
        _wheelDelta = checked(previousDelta + delta);
        _pendingConnectorId = connectorId;
        var queued = false;
        try
        {
            var request = _externalEvent.Raise();
            // Both Accepted and Pending mean ProcessPending will run and consume the total.
            queued = request is ExternalEventRequest.Accepted or ExternalEventRequest.Pending;
            if (queued)
            {
                Logger.Write($"Pipe fitting wheel queued: connector={connectorId}; delta={delta}; request={request}.", LogLevel.Debug);
                return true;
            }
            Logger.Write($"Pipe fitting wheel event was not accepted: {request}.", LogLevel.Warning);
            return false;
        }
        finally
        {
            // Restores the previous delta and connector when the event was refused or Raise threw,
            // so an unqueued notch is never applied later.
            if (!queued)
            {
                _wheelDelta = previousDelta;
                _pendingConnectorId = previousConnector;
            }
        }
    }

    /// <summary>
    /// Excludes commands where Wheel is a registered shortcut (Ctrl+Wheel/Alt+Wheel).
    /// </summary>
    private static bool HasModifier()
        => new[] { vkLeftButton, vkRightButton, vkMiddleButton, vkShift, vkControl, vkMenu }.Any(key =>
            (GetKeyState(key) & keyDownMask) != 0);

    /// <summary>
    /// Checks for the stable status-area text Revit uses while Autodesk's Rotate grip is active.
    /// </summary>
    private static bool IsRotateStatus()
    {
        // The cached status-bar handle is searched again if that window is gone or no longer
        // belongs to the main window.
        if (!IsWindow(_statusBar) || !IsChild(Globals.MainWindowHandle, _statusBar))
        {
            _statusBar = IntPtr.Zero;
            // Returning false stops the enumeration at the first window whose class is
            // statusClass.
            EnumChildWindows(Globals.MainWindowHandle, static (window, _) =>
            {
                if (GetWindowClass(window) != statusClass) return true;
                _statusBar = window; return false;
            }, IntPtr.Zero);
        }
        // Only a status bar owned by this thread is read.
        if (_statusBar == IntPtr.Zero || GetWindowThreadProcessId(_statusBar, out _) != GetCurrentThreadId())
            return false;
        // A nonzero reply to statusBarItemHandleMessage selects the simplePartId part; otherwise
        // part zero is queried.
        var itemHandle = SendMessage(_statusBar, statusBarItemHandleMessage, IntPtr.Zero, IntPtr.Zero) == IntPtr.Zero
            ? (nint)0 : (nint)simplePartId;
        var value = (long)SendMessage(_statusBar, statusBarItemValueMessage, itemHandle, IntPtr.Zero);
        // For text flagged ownerDrawText, only part zero is compared, and the comparison uses the
        // window text.
        if ((value & ownerDrawText) != 0)
        {
            if (itemHandle != IntPtr.Zero) return false;
            // The buffer holds length + 2 characters, so a longer text is cut to length + 1 and
            // can never match by accident.
            var custom = new StringBuilder(_rotateStatus.Length + 2);
            SendMessage(_statusBar, getTextMessage, custom.Capacity, custom);
            return string.Equals(custom.ToString(), _rotateStatus, StringComparison.Ordinal);
        }

        // The low word of the reply is the text length; a different length rejects before any text
        // is copied.
        var length = (int)(value & textLengthMask);
        if (length != _rotateStatus.Length) return false;
        var text = new StringBuilder(length + 1);
        SendMessage(_statusBar, statusBarItemTextMessage, itemHandle, text);
        return string.Equals(text.ToString(), _rotateStatus, StringComparison.Ordinal);
    }

    private static string GetWindowClass(nint window)
    {
        // Class names longer than 255 characters are truncated; the prefix and equality checks
        // here are unaffected.
        var text = new StringBuilder(256);
        GetClassName(window, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>
    /// Shows a warning toast when a wheel rotation fails.
    /// </summary>
    private static void ShowFailure()
    {
        // Toast failures are only logged, so ProcessPending's error paths cannot throw a second
        // time.
        try { ToastService.Show("MepConnections_Rotate".Translate(), "MepConnections_RotateFailed".Translate(), 6, ToastKind.Warning); }
        catch (Exception exception) { Logger.Write(exception, LogLevel.Warning); }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int type, HookProc callback, nint module, uint thread);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")] private static extern nint GetCapture();
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int key);
    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(NativePoint point);
    [DllImport("user32.dll")]
    private static extern bool IsChild(nint parent, nint child);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(nint window);
    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint parameter);
    private delegate bool EnumWindowsProc(nint window, nint parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint window, StringBuilder text, int count);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint window, uint message, nint parameter, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint window, uint message, nint parameter, StringBuilder data);

    /// <summary>
    /// An immutable snapshot of what the hook may rotate: document, element, view, step, view
    /// window rectangle in screen pixels, and connector positions relative to that window.
    /// </summary>
    private sealed class Target(Document document, ElementId elementId, ElementId viewId,
        int left, int top, int right, int bottom, double step, RotationPort[] ports)
    {
        private readonly RotationPort[] _ports = ports;
        private readonly int _left = left;
        private readonly int _top = top;
        private readonly int _right = right;
        private readonly int _bottom = bottom;
        internal Document Document { get; } = document;
        internal ElementId ElementId { get; } = elementId;
        internal ElementId ViewId { get; } = viewId;
        internal double Step { get; } = step;

        /// <summary>
        /// Half-open bounds: the right and bottom edges lie outside the window.
        /// </summary>
        internal bool Contains(NativePoint point) => point.X >= _left && point.X < _right && point.Y >= _top && point.Y < _bottom;


        internal bool SameBounds(Target other)
            => _left == other._left && _top == other._top && _right == other._right && _bottom == other._bottom;

        /// <summary>
        /// Picks the connector nearest the pointer after converting the pointer to window-relative
        /// pixels.
        /// </summary>
        internal int? FindConnector(NativePoint point)
        {
            var candidates = _ports.Select(port => (
                    port.Id,
                    Distance: Math.Sqrt(Math.Pow(point.X - _left - port.Position.X, 2) +
                        Math.Pow(point.Y - _top - port.Position.Y, 2))))
                .OrderBy(port => port.Distance).ToList();
            // When the two nearest are under 4 pixels apart, the choice is ambiguous and null is
            // returned: distances 10 and 12 give null, 10 and 15 give the first.
            return candidates.Count == 0 ? null : candidates.Count > 1 &&
                candidates[1].Distance - candidates[0].Distance < 4 ? null : candidates[0].Id;
        }
    }

    /// <summary>
    /// Pairs a connector id with its projected pixel position in the view window.
    /// </summary>
    private sealed class RotationPort(int id, System.Drawing.PointF position)
    {
        internal int Id { get; } = id;
        internal System.Drawing.PointF Position { get; } = position;
    }
    private sealed class RotationEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Runs on the Revit API thread; ProcessPending runs only when EnterOperation returns an
        /// operation, which is disposed afterwards.
        /// </summary>
        public void Execute(UIApplication application)
        {
            using var operation = TelretiaRuntime.EnterOperation();
            if (operation is not null) ProcessPending(application);
        }
        public string GetName() => "Rotate pipe fitting with mouse wheel";
    }
    /// <summary>Win32 hook procedure.</summary>
    private delegate nint HookProc(int code, nint message, nint data);

    /// <summary>
    /// Sequential layout so Marshal.PtrToStructure reads the hook's data block; MouseData carries
    /// the wheel delta in its high word.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookData
    {
        internal NativePoint Point;
        internal nint Window;
        internal uint HitTestCode;
        internal nuint ExtraInfo;
        internal uint MouseData;
    }
    /// <summary>
    /// Two 32-bit integers in screen pixels, also passed by value to WindowFromPoint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { internal int X; internal int Y; }
}
