/*
 * Reads and writes clipboard text by running each operation on a new single-threaded-apartment
 * thread, because the WPF clipboard calls need an STA thread and the caller may not be on one.
 * Each method blocks until that thread finishes, and failures are logged instead of thrown, so
 * control always returns to the caller.
 */
using System;
using System.Threading;
using System.Windows;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.UI.Helpers
{
    /// <summary>
    /// Provides thread-safe methods for reading and writing text to the system clipboard (STA aware).
    /// </summary>
    internal static class ClipboardService
    {
        /// <summary>
        /// Reads text from the clipboard using an STA thread.
        /// </summary>
        /// <returns>Clipboard text or an empty string on failure.</returns>
        internal static string GetClipboardTextSafe()
        {
            // The lambda writes into this captured variable, so it stays empty when the clipboard
            // holds no text or the read fails.
            string result = string.Empty;

            Thread staThread = new Thread(() =>
            {
                try
                {
                    if (Clipboard.ContainsText())
                    {
                        result = Clipboard.GetText();
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteException("Read text from clipboard", ex);
                }
            });

            // The apartment state has to be set before Start, because it cannot be changed once
            // the thread is running.
            staThread.SetApartmentState(ApartmentState.STA);
            staThread.Start();
            staThread.Join(); // Warten, bis das Ergebnis feststeht

            return result;
        }

        /// <summary>
        /// Writes text to the clipboard using an STA thread.
        /// </summary>
        /// <param name="text">The text to copy to the clipboard.</param>
        internal static void SetClipboardTextSafe(string text)
        {
            Thread staThread = new Thread(() =>
            {
                try
                {
                    // A null or empty argument clears the clipboard instead of writing, so copying
                    // nothing also removes older contents.
                    if (!string.IsNullOrEmpty(text))
                    {
                        Clipboard.SetText(text);
                        Logger.Write("Text copied to clipboard.", LogLevel.Info);
                    }
                    else
                    {
                        Clipboard.Clear();
                        Logger.Write("Clipboard cleared because input text was null or empty.", LogLevel.Info);
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteException("Write text to clipboard", ex);
                }
            });

            staThread.SetApartmentState(ApartmentState.STA);
            staThread.Start();
            staThread.Join();
        }
    }
}
