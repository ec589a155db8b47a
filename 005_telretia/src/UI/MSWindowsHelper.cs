/*
 * Clipboard access that retries while another process holds the clipboard open.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using telretia.Core;

namespace telretia.UI
{
    internal static class MSWindowsHelper
    {
        private const int Attempts = 10;

        /// <summary>
        /// Puts text on the clipboard; returns false when the clipboard stayed busy.
        /// </summary>
        internal static bool SetClipboardTextSafe(string text)
        {
            for (int attempt = 1; attempt <= Attempts; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(text ?? string.Empty, true);
                    return true;
                }
                catch (COMException ex) when (attempt < Attempts)
                {
                    Thread.Sleep(50);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Warning);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads text from the clipboard; returns null when there is none or it stayed busy.
        /// </summary>
        internal static string GetClipboardTextSafe()
        {
            for (int attempt = 1; attempt <= Attempts; attempt++)
            {
                try
                {
                    return Clipboard.ContainsText() ? Clipboard.GetText() : null;
                }
                catch (COMException ex) when (attempt < Attempts)
                {
                    Thread.Sleep(50);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Warning);
                    return null;
                }
            }
            return null;
        }
    }
}
