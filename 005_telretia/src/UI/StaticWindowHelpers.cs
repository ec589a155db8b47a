/*
 * Places the add-in's WPF windows relative to the Revit main window: owner, maximum height as a
 * fraction of the Revit window, and centring. Callable as static methods or as extensions.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using telretia.Core;

namespace telretia.UI
{
    internal static class StaticWindowHelpers
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        /// <summary>
        /// Makes the Revit main window the owner, so the window stays in front of Revit and
        /// minimizes with it. Does nothing when the handle is not known.
        /// </summary>
        internal static void SetRevitAsOwner(this Window window)
        {
            if (window == null || Globals.MainWindowHandle == IntPtr.Zero)
                return;
            new WindowInteropHelper(window).Owner = Globals.MainWindowHandle;
        }

        /// <summary>
        /// Limits the window height to the given fraction of the Revit window's height (in device
        /// independent units); without a Revit window the work area height is used.
        /// </summary>
        internal static void SetMaxHeightToRevitWindow(this Window window, double fraction = 0.75)
        {
            if (window == null)
                return;
            double height = SystemParameters.WorkArea.Height;
            if (TryGetRevitBounds(window, out Rect bounds) && bounds.Height > 0)
                height = bounds.Height;
            window.MaxHeight = Math.Max(100, height * fraction);
        }

        /// <summary>
        /// Centres the window on the Revit window once its size is known.
        /// </summary>
        internal static void CenterOnRevitWindow(this Window window)
        {
            if (window == null || !TryGetRevitBounds(window, out Rect bounds))
                return;
            window.WindowStartupLocation = WindowStartupLocation.Manual;

            void Center()
            {
                double width = double.IsNaN(window.ActualWidth) || window.ActualWidth <= 0 ? window.Width : window.ActualWidth;
                double height = double.IsNaN(window.ActualHeight) || window.ActualHeight <= 0 ? window.Height : window.ActualHeight;
                if (double.IsNaN(width) || double.IsNaN(height))
                    return;
                window.Left = bounds.Left + (bounds.Width - width) / 2;
                window.Top = bounds.Top + (bounds.Height - height) / 2;
            }

            if (window.IsLoaded)
                Center();
            else
                window.SourceInitialized += (_, _) => Center();
            window.SizeChanged += (_, e) =>
            {
                if (e.PreviousSize.Width == 0 && e.PreviousSize.Height == 0)
                    Center();
            };
        }

        private static bool TryGetRevitBounds(Window window, out Rect bounds)
        {
            bounds = Rect.Empty;
            if (Globals.MainWindowHandle == IntPtr.Zero || !GetWindowRect(Globals.MainWindowHandle, out RECT rect))
                return false;
            // Converts device pixels to device independent units with the window's DPI.
            DpiScale dpi = VisualTreeHelper.GetDpi(window);
            bounds = new Rect(rect.Left / dpi.DpiScaleX, rect.Top / dpi.DpiScaleY,
                (rect.Right - rect.Left) / dpi.DpiScaleX, (rect.Bottom - rect.Top) / dpi.DpiScaleY);
            return true;
        }
    }
}
