/*
 * Watches Revit's own dialog windows on a background thread. Every 250 ms it lists the visible
 * top-level dialog windows (class #32770) of this process that it has not handled yet and that no
 * add-in window excluded. Each one is read through DialogWindowProbe.Inspect. If a dialog event
 * queued a screenshot shortly before, the window belongs to that snapshot: its observation is
 * applied and the window is captured to the snapshot's screenshot path. Otherwise the window is a
 * native-only dialog: its stored answer, if any, is pressed through UI Automation; without one it
 * is captured and recorded. Task dialogs already known through the API are not recorded twice.
 * Every attempt is written to the ScreenshotAttempts diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using telretia.Core;

namespace telretia.Modules.DialogHandler;

internal static class DialogScreenshotTrigger
{
    /// <summary>A queued screenshot waits this long for its window to appear.</summary>
    private static readonly TimeSpan QueueTimeout = TimeSpan.FromSeconds(10);

    private static readonly object SyncRoot = new();
    private static readonly HashSet<IntPtr> ExcludedWindows = new();
    private static readonly HashSet<IntPtr> HandledWindows = new();
    private static readonly List<(DialogSnapshot Snapshot, string CorrelationId, DateTime QueuedUtc)> Queue = new();
    private static Thread watcher;
    private static volatile bool stopRequested;
    private static bool suppressSuccessTaskDialog;

    internal static bool IsStopped
    {
        get { lock (SyncRoot) return watcher == null || !watcher.IsAlive; }
    }

    /// <summary>
    /// Starts the watcher once. With suppressSuccessTaskDialog, a successful capture is only
    /// logged and never announced with a dialog of its own.
    /// </summary>
    internal static void Initialize(bool suppressSuccessTaskDialog)
    {
        lock (SyncRoot)
        {
            DialogScreenshotTrigger.suppressSuccessTaskDialog = suppressSuccessTaskDialog;
            if (watcher != null && watcher.IsAlive) return;
            stopRequested = false;
            watcher = new Thread(Watch) { IsBackground = true, Name = "telretia dialog watcher" };
            watcher.SetApartmentState(ApartmentState.STA);
            watcher.Start();
        }
    }

    /// <summary>Remembers that the next dialog window belongs to this snapshot.</summary>
    internal static void QueueScreenshot(DialogSnapshot snapshot, string correlationId)
    {
        if (snapshot == null) return;
        lock (SyncRoot)
        {
            if (stopRequested) return;
            Queue.Add((snapshot, correlationId, DateTime.UtcNow));
        }
        DialogDiagnostics.WriteScreenshot("Queued", correlationId, new { snapshot.IdentityKey, snapshot.ScreenshotFilePath });
    }

    internal static void RequestStop()
    {
        stopRequested = true;
    }

    internal static void Dispose()
    {
        Thread thread;
        lock (SyncRoot)
        {
            stopRequested = true;
            thread = watcher;
            Queue.Clear();
        }
        thread?.Join(TimeSpan.FromSeconds(2));
    }

    internal static void ExcludeWindow(IntPtr handle)
    {
        if (handle == IntPtr.Zero) return;
        lock (SyncRoot) ExcludedWindows.Add(handle);
    }

    internal static void IncludeWindow(IntPtr handle)
    {
        lock (SyncRoot) ExcludedWindows.Remove(handle);
    }

    private static void Watch()
    {
        while (!stopRequested)
        {
            try
            {
                var open = FindDialogWindows();
                lock (SyncRoot)
                {
                    // Closed windows are forgotten, so a handle reused later counts as new.
                    HandledWindows.IntersectWith(open);
                    Queue.RemoveAll(x => DateTime.UtcNow - x.QueuedUtc > QueueTimeout);
                }
                foreach (var handle in open)
                {
                    bool skip;
                    lock (SyncRoot) skip = ExcludedWindows.Contains(handle) || !HandledWindows.Add(handle);
                    if (!skip) HandleWindow(handle);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Without the Windows user interface there are no dialog windows to watch.
                Logger.Write("Dialog watcher stopped: native windows are not available.", LogLevel.Warning);
                return;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Warning);
            }
            Thread.Sleep(250);
        }
    }

    private static void HandleWindow(IntPtr handle)
    {
        var observation = DialogWindowProbe.Inspect(handle);
        if (observation == null) return;

        (DialogSnapshot Snapshot, string CorrelationId, DateTime QueuedUtc) queued = default;
        lock (SyncRoot)
        {
            if (Queue.Count > 0)
            {
                queued = Queue[0];
                Queue.RemoveAt(0);
            }
        }

        if (queued.Snapshot != null)
        {
            // A dialog raised through the API: its window gives the texts and buttons.
            queued.Snapshot.ApplyWindowObservation(observation);
            bool captured = Capture(handle, queued.Snapshot.ScreenshotFilePath);
            queued.Snapshot.ScreenshotVerified = captured;
            DialogDiagnostics.WriteScreenshot(captured ? "Captured" : "CaptureFailed", queued.CorrelationId,
                new { queued.Snapshot.IdentityKey, queued.Snapshot.ScreenshotFilePath, observation.Title });
            if (captured)
            {
                DialogHandler.RecordCapturedDialog(queued.Snapshot);
                if (!suppressSuccessTaskDialog)
                    Logger.Write($"Dialog screenshot saved: {queued.Snapshot.ScreenshotFilePath}.");
            }
            return;
        }

        var correlationId = DialogDiagnostics.NewCorrelationId();
        var snapshot = new DialogSnapshot(observation);
        DialogHandler.TryUseStoredSnapshot(snapshot);
        var answer = DialogHandler.GetNativeDialogAnswer(snapshot);
        var buttonText = DialogHandler.GetStoredButtonText(snapshot);
        if ((answer != null && answer.AnswerId != DialogAnswerId.None) || !string.IsNullOrWhiteSpace(buttonText))
        {
            bool pressed = DialogWindowProbe.TryInvokeObservedButton(handle, answer, buttonText);
            DialogDiagnostics.WriteScreenshot(pressed ? "NativeAnswered" : "NativeAnswerFailed", correlationId,
                new { snapshot.IdentityKey, answer = answer?.AnswerId.ToString(), buttonText });
            if (pressed)
            {
                DialogHandler.NotifyDialogAnswered(snapshot, answer, buttonText);
                return;
            }
        }

        // A task dialog that the API event already reported is recorded under its API snapshot.
        if (DialogHandler.HasMatchingApiTaskDialog(snapshot))
            return;

        bool saved = File.Exists(snapshot.ScreenshotFilePath) || Capture(handle, snapshot.ScreenshotFilePath);
        snapshot.ScreenshotVerified = saved;
        DialogDiagnostics.WriteScreenshot(saved ? "NativeCaptured" : "NativeCaptureFailed", correlationId,
            new { snapshot.IdentityKey, snapshot.ScreenshotFilePath, observation.Title });
        DialogHandler.RecordCapturedDialog(snapshot);
    }

    /// <summary>Copies the window's screen area into a PNG; false when the window has no area.</summary>
    private static bool Capture(IntPtr handle, string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !GetWindowRect(handle, out var rect)) return false;
            int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
            if (width <= 0 || height <= 0) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(width, height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, new Size(width, height));
                bitmap.Save(path, ImageFormat.Png);
            }
            return true;
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Warning);
            return false;
        }
    }

    private static HashSet<IntPtr> FindDialogWindows()
    {
        var result = new HashSet<IntPtr>();
        var processId = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
        var className = new StringBuilder(64);
        EnumWindows((handle, _) =>
        {
            GetWindowThreadProcessId(handle, out var owner);
            if (owner != processId || !IsWindowVisible(handle)) return true;
            className.Clear();
            GetClassName(handle, className, className.Capacity);
            if (className.ToString() == "#32770") result.Add(handle);
            return true;
        }, IntPtr.Zero);
        return result;
    }

    private delegate bool EnumWindowsProc(IntPtr handle, IntPtr parameter);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr handle, StringBuilder className, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr handle, out Rect rect);
}
