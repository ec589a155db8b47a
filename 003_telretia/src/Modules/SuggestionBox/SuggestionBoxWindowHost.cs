/*
 * Gives the suggestion box, which runs on its own thread, Revit's main window as its Win32 owner:
 * a WPF Owner cannot be set across threads, but an owned top-level window still stays above its
 * owner and is minimised with it. Refresh re-applies the owner and lifts the window to the top of
 * the z-order without activating it, so it stays in front while a project opens and when the
 * opening state changes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace telretia.Modules.SuggestionBox;

internal sealed class SuggestionBoxWindowHost
{
    private const int GwlpHwndParent = -8;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private static readonly IntPtr HwndTop = IntPtr.Zero;

    private readonly Window _window;
    private readonly IntPtr _owner;

    internal SuggestionBoxWindowHost(Window window, IntPtr owner)
    {
        _window = window;
        _owner = owner;
        // Without a Revit window (owner zero) the box stays an ordinary top-level window.
        if (owner != IntPtr.Zero)
            new WindowInteropHelper(window).Owner = owner;
        window.SourceInitialized += (_, _) => Refresh();
    }

    internal void Refresh()
    {
        IntPtr handle = new WindowInteropHelper(_window).Handle;
        if (handle == IntPtr.Zero)
            return;
        if (_owner != IntPtr.Zero && IsWindow(_owner))
            SetWindowLongPtr(handle, GwlpHwndParent, _owner);
        SetWindowPos(handle, HwndTop, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(IntPtr handle);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr handle, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    private static IntPtr SetWindowLongPtr(IntPtr handle, int index, IntPtr value) =>
        IntPtr.Size == 8 ? SetWindowLongPtr64(handle, index, value) : new IntPtr(SetWindowLong32(handle, index, value.ToInt32()));

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
    private static extern IntPtr SetWindowLongPtr64(IntPtr handle, int index, IntPtr value);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
    private static extern int SetWindowLong32(IntPtr handle, int index, int value);
}
