/*
 * Handles one cloud version in the collector and worker roles: Revit downloads it into this
 * process's work folder, a worker then hands the file to the pool for its controller, while the
 * watching collector reads it at once into a snapshot. The step in progress is written to the work
 * folder's step file for the controller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;
using telretia.Core;
using telretia.Core.Helper;

namespace telretia.Modules.DocumentEditHistory
{
    internal static partial class DocumentEditHistoryCollector
    {
        /// <summary>
        /// Downloads the version and, for the collector, reads and stores it. A failed download of
        /// a version younger than FreshVersionAge is only delayed by FreshVersionRetry, because the
        /// cloud may not offer it yet; other failures count as attempts. The claim taken for the
        /// version is released in every case.
        /// </summary>
        private static VersionResult ProcessVersion(Job job, HistoryEntry entry)
        {
            var result = new VersionResult { Version = entry.Version, Pooled = _role == Role.Worker };
            string path = ReadPath(job, entry.Version);
            string step = "download";
            object windowsBefore = TakeProgressWindows();
            try
            {
                WriteStep(job, entry, StepDownloadKey);
                Stopwatch stopwatch = Stopwatch.StartNew();
                try
                {
                    Directory.CreateDirectory(job.WorkFolder);
                    if (File.Exists(path))
                        File.Delete(path);
                    _download.Invoke(null, new object[] { job.CloudPath, entry.Version, path, _fileType });
                }
                finally
                {
                    if (windowsBefore != null)
                        CloseProgressWindows(windowsBefore);
                }
                if (!File.Exists(path))
                    throw new FileNotFoundException("Revit created no file for the cloud version.", path);
                result.Download = stopwatch.Elapsed;
                result.Size = new FileInfo(path).Length;
                if (_role == Role.Worker)
                {
                    step = "pool";
                    Directory.CreateDirectory(job.PoolFolder);
                    File.Move(path, job.PoolPath(entry.Version));
                    Logger.Write(string.Format("Cloud version {0} downloaded into the pool. Size: {1} bytes. Duration: {2:F1} s.",
                        entry.Version, result.Size, result.Download.Value.TotalSeconds));
                }
                else
                {
                    step = "read";
                    WriteStep(job, entry, StepCaptureKey);
                    stopwatch.Restart();
                    try
                    {
                        WriteFileSnapshot(job, entry, path, CancellationToken.None);
                    }
                    catch (Exception exception)
                    {
                        RecordReadFailure(job, entry.Version, step, path, exception);
                        result.Failed = true;
                        return result;
                    }
                    result.Capture = stopwatch.Elapsed;
                }
                result.Success = true;
            }
            catch (Exception exception)
            {
                Exception cause = exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception;
                if (step == "download" && DateTime.UtcNow - entry.TimeUtc < FreshVersionAge)
                    RecordFailure(job, entry.Version, step, cause, 0, DateTime.UtcNow + FreshVersionRetry);
                else
                {
                    RecordFailure(job, entry.Version, step, cause, 1);
                    result.Failed = true;
                }
            }
            finally
            {
                if (File.Exists(path))
                    DeleteEntry(path);
                File.Delete(job.ClaimPath(entry.Version));
                File.Delete(Path.Combine(job.WorkFolder, StepFileName));
            }
            return result;
        }

        /// <summary>
        /// Revit shows its own progress windows while it downloads; the windows open before the
        /// download are taken so that only those left over afterwards are closed. Without WPF, as
        /// when the collector's steps run in the tests under Mono, there are none.
        /// </summary>
        private static object TakeProgressWindows()
        {
            try
            {
                return OpenWindows();
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        private static object OpenWindows()
        {
            return new HashSet<PresentationSource>(PresentationSource.CurrentSources.OfType<PresentationSource>());
        }

        private static void CloseProgressWindows(object windowsBefore)
        {
            CloseDownloadProgressWindows((HashSet<PresentationSource>)windowsBefore);
        }

        /// <summary>
        /// The controller reads a worker's step file while its task file exists.
        /// </summary>
        private static void WriteStep(Job job, HistoryEntry entry, string stepKey)
        {
            using (Process current = Process.GetCurrentProcess())
            {
                var progress = new DocumentEditHistoryCollectorWorker
                {
                    ProcessId = current.Id,
                    Ready = true,
                    Version = entry.Version,
                    StepKey = stepKey,
                    StepStartedUtc = DateTime.UtcNow
                };
                TextFileHelper.WriteFileAtomically(Path.Combine(job.WorkFolder, StepFileName), JsonConvert.SerializeObject(progress), overwrite: true);
            }
        }
    }
}
