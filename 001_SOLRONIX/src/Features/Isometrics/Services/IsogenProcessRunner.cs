/*
 * Runs the external isometric generator on a PCF file under an access scope and a 30-minute limit.
 * Before the run it logs diagnostics for the PCF, the config and the executable. It then checks
 * that the required files and the registry root exist. It snapshots the output folder, starts the
 * process with both output streams redirected, and waits for it to finish. It snapshots the folder
 * again and logs which files are new or changed. It returns the exit code and captured text, and
 * throws on cancellation, missing inputs or timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using SOLRONIX.Application.Integration;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Features.Isometrics.Services
{
    internal static class IsogenProcessRunner
    {
        /// <summary>
        /// Cast to int milliseconds for WaitForExit: 30 minutes gives 1,800,000 ms.
        /// </summary>
        private static readonly TimeSpan ProcessTimeout = TimeSpan.FromMinutes(30);

        public static IsoProcessResult Execute(IsogenProcessRequest request, long operationId)
        {
            // The scope stays held for the whole run, including the wait. A null result from Enter
            // aborts the run as a cancellation.
            using (var access = SOLRONIXAccess.Enter(false))
            {
                if (access == null)
                    throw new OperationCanceledException();

                return ExecuteWithAccess(request, operationId);
            }
        }

        /// <summary>
        /// The part of Execute that runs once access was granted.
        /// </summary>
        internal static IsoProcessResult ExecuteWithAccess(IsogenProcessRequest request, long operationId)
        {
            {
                // Diagnostics run before the checks below, so a missing file is first logged as a
                // warning and then raised.
                LogInput(operationId, "PCF", request.PcfPath);
                LogInput(operationId, "IsoConfig", request.IsoConfigPath);
                LogExecutable(operationId, request.PnpIsoPath);
                // The checks run in this order: executable, then config, then registry root. The
                // PCF path is only logged, not checked here.
                if (!File.Exists(request.PnpIsoPath))
                    throw new FileNotFoundException(LocalizationService.GetString("Iso_ExecutableMissing"), request.PnpIsoPath);

                if (!File.Exists(request.IsoConfigPath))
                    throw new FileNotFoundException(LocalizationService.GetString("Iso_ConfigMissing"), request.IsoConfigPath);

                if (string.IsNullOrWhiteSpace(request.RegRoot))
                    throw new InvalidOperationException(LocalizationService.GetString("Iso_RegistryProfileMissing"));

                // The folder must exist so that the snapshot below can enumerate it.
                Directory.CreateDirectory(request.IsoOutputFolder);
                // This is null if the folder could not be read, which later turns off change
                // logging.
                var outputFilesBefore = GetOutputFiles(operationId, request.IsoOutputFolder);

                using (var process = new Process())
                {
                    process.StartInfo.FileName = request.PnpIsoPath;
                    // The resulting command line is /config:"config" "pcf" "output folder"
                    // followed by RegRoot without quotes.
                    process.StartInfo.Arguments = "/config:\"" + request.IsoConfigPath + "\" \"" + request.PcfPath + "\" \"" + request.IsoOutputFolder + "\" " + request.RegRoot;
                    process.StartInfo.WorkingDirectory = Path.GetDirectoryName(request.PnpIsoPath);
                    // Redirecting the streams needs UseShellExecute set to false.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.CreateNoWindow = true;

                    Logger.Write(string.Format("Iso operation {0}: PnPIsoWorkingDirectory={1}.", operationId, process.StartInfo.WorkingDirectory));
                    process.Start();
                    Logger.Write(string.Format("Iso operation {0}: PnPIso process started. PID={1}.", operationId, process.Id));
                    // Both streams are drained asynchronously before the wait starts. Otherwise a
                    // child that fills a pipe buffer would block and never exit.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    var errorTask = process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit((int)ProcessTimeout.TotalMilliseconds))
                    {
                        Logger.Write(string.Format(
                            "Iso operation {0}: PnPIso did not finish within {1:0} minutes and is stopped. PID={2}.",
                            operationId,
                            ProcessTimeout.TotalMinutes,
                            process.Id), LogLevel.Error);

                        try
                        {
                            // Kills the process and waits up to 10 seconds for it to end. A
                            // failure while stopping is only logged, so the TimeoutException below
                            // is still thrown.
                            process.Kill();
                            process.WaitForExit(10000);
                        }
                        catch (Exception exception)
                        {
                            Logger.WriteException(string.Format("Stop PnPIso process {0}", process.Id), exception);
                        }
                        throw new TimeoutException(LocalizationService.GetString("Iso_ProcessTimeout", (int)ProcessTimeout.TotalMinutes));
                    }

                    // The untimed wait after a successful timed wait completes the exit handling.
                    // WaitAll then makes sure both reads reached end of stream before Result is
                    // read.
                    process.WaitForExit();
                    Task.WaitAll(outputTask, errorTask);
                    var outputFilesAfter = GetOutputFiles(operationId, request.IsoOutputFolder);
                    LogOutputChanges(operationId, outputFilesBefore, outputFilesAfter);

                    // A non-zero exit code is returned, not thrown; the caller judges success.
                    return new IsoProcessResult
                    {
                        ExitCode = process.ExitCode,
                        Output = outputTask.Result,
                        Error = errorTask.Result
                    };
                }
            }
        }

        /// <summary>
        /// Logs the file's size, its UTC modification time in round-trip format, and a short
        /// SHA-256 prefix. Any failure is only logged as a warning, so diagnostics never stop the
        /// run.
        /// </summary>
        private static void LogInput(long operationId, string label, string path)
        {
            try
            {
                var file = new FileInfo(path);
                if (!file.Exists)
                {
                    Logger.Write(string.Format("Iso operation {0}: {1} missing.", operationId, label), LogLevel.Warning);
                    return;
                }

                using (var hash = SHA256.Create())
                using (var stream = file.OpenRead())
                {
                    // Takes the first 8 hash bytes. BitConverter writes them as pairs joined by
                    // dashes, so removing the dashes leaves 16 hex characters.
                    var hashText = BitConverter.ToString(hash.ComputeHash(stream), 0, 8).Replace("-", "");
                    Logger.Write(string.Format(
                        "Iso operation {0}: {1} present. Bytes={2}, ",
                        operationId,
                        label,
                        file.Length) + string.Format("ModifiedUtc={0:O}, SHA256Prefix={1}.", file.LastWriteTimeUtc, hashText));
                }
            }
            catch (Exception exception)
            {
                Logger.Write(string.Format("Iso operation {0}: {1} diagnostics failed:{2}", operationId, label, exception.Message), LogLevel.Warning);
            }
        }

        /// <summary>
        /// Logs whether the executable exists and its file version. Errors are only logged as a
        /// warning.
        /// </summary>
        private static void LogExecutable(long operationId, string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    Logger.Write(string.Format("Iso operation {0}: PnPIso.exe missing.", operationId), LogLevel.Warning);
                    return;
                }

                var version = FileVersionInfo.GetVersionInfo(path);
                Logger.Write(string.Format("Iso operation {0}: PnPIso.exe present. FileVersion={1}.", operationId, version.FileVersion));
            }
            catch (Exception exception)
            {
                Logger.Write(string.Format("Iso operation {0}: EXE diagnostics failed:{1}", operationId, exception.Message), LogLevel.Warning);
            }
        }

        /// <summary>
        /// Maps each file under the folder, including subfolders, to its size and write time. Keys
        /// are paths relative to the folder and compared without regard to case.
        /// </summary>
        private static Dictionary<string, OutputFileState> GetOutputFiles(long operationId, string folder)
        {
            try
            {
                // Trimming trailing separators before taking the length makes the +1 skip exactly
                // one separator. For example, folder "C:\Out\" becomes "C:\Out" (6 characters), so
                // "C:\Out\sub\a.dwg" gets the key "sub\a.dwg".
                return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                    .Select(path => new FileInfo(path))
                    .ToDictionary(
                        file => file.FullName.Substring(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1),
                        file => new OutputFileState(file.Length, file.LastWriteTimeUtc),
                        StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception exception)
            {
                // Returns null rather than an empty map, so a failed read is not mistaken for an
                // empty folder.
                Logger.Write(string.Format("Iso operation {0}: output files could not be read:{1}", operationId, exception.Message), LogLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// Logs the before/after file counts, the number of new or changed files with a separate
        /// count for .dwg files, and then one line per such file.
        /// </summary>
        private static void LogOutputChanges(long operationId, Dictionary<string, OutputFileState> before, Dictionary<string, OutputFileState> after)
        {
            // If either snapshot failed, no comparison is possible and nothing is logged.
            if (before == null || after == null)
                return;

            // A file counts as changed when its key is absent from the earlier snapshot, or when
            // its size or write time differs. Deleted files are not reported. Sorting keeps the
            // log order stable.
            var changed = after
                .Where(entry => !before.TryGetValue(entry.Key, out var previous)
                    || previous.Length != entry.Value.Length
                    || previous.LastWriteTimeUtc != entry.Value.LastWriteTimeUtc)
                .OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            Logger.Write(string.Format(
                "Iso operation {0}: output files before={1}, after={2}, ",
                operationId,
                before.Count,
                after.Count) + string.Format(
                "newOrChanged={0}, dwgNewOrChanged={1}.",
                changed.Count,
                changed.Count(entry => string.Equals(Path.GetExtension(entry.Key), ".dwg", StringComparison.OrdinalIgnoreCase))));

            foreach (var entry in changed)
            {
                Logger.Write(string.Format(
                    "Iso operation {0}: output file new/changed:{1}, ",
                    operationId,
                    entry.Key) + string.Format("Bytes={0}, ModifiedUtc={1:O}.", entry.Value.Length, entry.Value.LastWriteTimeUtc));
            }
        }

        /// <summary>
        /// Holds the immutable size and UTC write time of one output file for the before/after
        /// comparison.
        /// </summary>
        private readonly struct OutputFileState
        {
            internal OutputFileState(long length, DateTime lastWriteTimeUtc)
            {
                Length = length;
                LastWriteTimeUtc = lastWriteTimeUtc;
            }

            internal long Length { get; }
            internal DateTime LastWriteTimeUtc { get; }
        }
    }
}
