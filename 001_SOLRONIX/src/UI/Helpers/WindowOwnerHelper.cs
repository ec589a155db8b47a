/*
 * Makes the host application's main window the native owner of a WPF window, using the handle held
 * by RevitApplicationContext. The dialog then stays tied to that window.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using SOLRONIX.Revit.Context;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.UI.Helpers
{
    /// <summary>
    /// Provides helper methods to configure WPF windows for Revit.
    /// </summary>
    internal class WindowOwnerHelper
    {
        /// <summary>
        /// Sets the Revit main window as the owner of a WPF window.
        /// </summary>
        /// <param name="window">The WPF window to configure.</param>
        internal static void SetRevitAsOwner(Window window)
        {
            // Without a known handle the window is left unowned, and nothing is logged.
            if (RevitApplicationContext.MainWindowHandle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                // Set the Revit main window handle as the owner for this window.
                WindowInteropHelper helper = new WindowInteropHelper(window)
                {
                    Owner = RevitApplicationContext.MainWindowHandle
                };
            }
            catch (Exception ex)
            {
                // A failure is only logged, and the window stays usable without an owner.
                Logger.Write(ex, LogLevel.Error);
            }
        }
    }
}
