/*
 * The SOLRONIX log: one line per entry with time, level, calling method and source file, appended to
 * SOLRONIX.log in the add-in's version directory. Entries above the configured level are skipped;
 * Success counts as Info. Writing never throws; Shutdown closes the file, and the next Write reopens it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using SOLRONIX.Infrastructure.Files;

namespace SOLRONIX.Infrastructure.Logging
{
    internal static class Logger
    {
        private static readonly object Sync = new object();
        private static StreamWriter _writer;

        /// <summary>The most detailed level written.</summary>
        internal static LogLevel Level { get; set; } = LogLevel.Info;

        /// <summary>The file written to; null until the first entry.</summary>
        internal static string LogFilePath { get; private set; }

        internal static void Write(string message, LogLevel level = LogLevel.Info, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
        {
            if (!IsEnabled(level))
            {
                return;
            }
            Append(level, method, file, message ?? string.Empty);
        }

        internal static void Write(Exception exception, LogLevel level = LogLevel.Error, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
        {
            if (!IsEnabled(level))
            {
                return;
            }
            Append(level, method, file, exception?.ToString() ?? "Unknown exception.");
        }

        internal static void WriteException(string operation, Exception exception, LogLevel level = LogLevel.Error, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
        {
            if (!IsEnabled(level))
            {
                return;
            }
            Append(level, method, file, operation + " failed: " + (exception?.ToString() ?? "Unknown exception."));
        }

        internal static bool IsEnabled(LogLevel level)
        {
            var effective = level == LogLevel.Success ? LogLevel.Info : level;
            return effective <= Level;
        }

        internal static void Shutdown()
        {
            lock (Sync)
            {
                try
                {
                    _writer?.Flush();
                    _writer?.Dispose();
                }
                catch (IOException)
                {
                }
                finally
                {
                    _writer = null;
                }
            }
        }

        private static void Append(LogLevel level, string method, string file, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}.{3}: {4}",
                DateTime.Now, level, Path.GetFileNameWithoutExtension(file ?? string.Empty), method, message);
            Debug.WriteLine(line);
            lock (Sync)
            {
                try
                {
                    if (_writer == null)
                    {
                        string directory = AddinPaths.GetVersionDirectory(FileManager.Instance.VersionNumber);
                        Directory.CreateDirectory(directory);
                        LogFilePath = Path.Combine(directory, "SOLRONIX.log");
                        _writer = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
                    }
                    _writer.WriteLine(line);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    Debug.WriteLine("SOLRONIX log could not be written: " + exception.Message);
                }
            }
        }
    }
}
