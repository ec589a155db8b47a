/*
 * Runs the external isometric generator on one PCF file inside the plug-in's access guard, with a
 * 30-minute limit and detailed logging. It logs size, time and a hash prefix for each input, plus
 * the executable's version, before validating them. It snapshots the output folder and starts the
 * process with both streams read asynchronously. After exit it takes a second snapshot and logs
 * which files are new or changed. The exit code and captured text go back to the caller; a nonzero
 * exit code is not treated as an error here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using SOLRONIX.Application.Integration;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Features.Isometrics.Services;

internal static class IsogenProcessRunner
{
    private static readonly TimeSpan ProcessTimeout = TimeSpan.FromMinutes(30);

    public static IsoProcessResult Execute(IsogenProcessRequest request, long operationId)
    {
        // When Enter returns null, the run is abandoned as a cancellation rather than reported as
        // a failure.
        using (IDisposable access = SOLRONIXAccess.Enter(false))
        {
            if (access == null)
                throw new OperationCanceledException();

            // Diagnostics run before validation, so a missing file still leaves a log entry ahead
            // of the exception thrown for it.
            LogInput(operationId, "PCF", request.PcfPath);
            LogInput(operationId, "IsoConfig", request.IsoConfigPath);
            LogExecutable(operationId, request.PnpIsoPath);

            if (!File.Exists(request.PnpIsoPath))
                throw new FileNotFoundException(LocalizationService.GetString("Iso_ExecutableMissing"), request.PnpIsoPath);
            if (!File.Exists(request.IsoConfigPath))
                throw new FileNotFoundException(LocalizationService.GetString("Iso_ConfigMissing"), request.IsoConfigPath);
            if (string.IsNullOrWhiteSpace(request.RegRoot))
                throw new InvalidOperationException(LocalizationService.GetString("Iso_RegistryProfileMissing"));

            Directory.CreateDirectory(request.IsoOutputFolder);
            // Taken before the process starts, so files the generator overwrites show up as
            // changed through their size or write time.
            var outputBefore = GetOutputFiles(operationId, request.IsoOutputFolder);

            using (Process process = new Process())
            {
                process.StartInfo.FileName = request.PnpIsoPath;
                // The arguments are, in order: the config switch, the PCF path, the output folder
                // and the registry root. The three paths are quoted so that spaces stay inside one
                // argument.
                process.StartInfo.Arguments = $"/config:\"{request.IsoConfigPath}\" \"{request.PcfPath}\" \"{request.IsoOutputFolder}\" {request.RegRoot}";
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(request.PnpIsoPath);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;

                Logger.Write($"Iso operation {operationId}: PnPIsoWorkingDirectory={process.StartInfo.WorkingDirectory}.");
                process.Start();
                Logger.Write($"Iso operation {operationId}: PnPIso process started. PID={process.Id}.");
                // Both streams are drained from the start. If they were read only after exit, the
                // child could block once a pipe buffer filled, and the wait would run into the
                // timeout.
                Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                Task<string> errorTask = process.StandardError.ReadToEndAsync();

                // 30 minutes is 1,800,000 ms, which fits in the int that WaitForExit takes.
                if (!process.WaitForExit((int)ProcessTimeout.TotalMilliseconds))
                {
                    Logger.Write($"Iso operation {operationId}: PnPIso did not finish within {ProcessTimeout.TotalMinutes:0} minutes and is stopped. PID={process.Id}.", LogLevel.Error);
                    try
                    {
                        // Kill is followed by a short 10-second wait. A failure to stop the
                        // process is only logged; the timeout exception is thrown either way.
                        process.Kill();
                        process.WaitForExit(10000);
                    }
                    catch (Exception ex) { Logger.WriteException($"Stop PnPIso process {process.Id}", ex, LogLevel.Error); }
                    throw new TimeoutException(LocalizationService.GetString("Iso_ProcessTimeout", (int)ProcessTimeout.TotalMinutes));
                }

                // The untimed wait plus WaitAll ensure the process has exited and both streams
                // have been read to their end. Result therefore returns at once and never blocks.
                process.WaitForExit();
                Task.WaitAll(outputTask, errorTask);
                var outputAfter = GetOutputFiles(operationId, request.IsoOutputFolder);
                LogOutputChanges(operationId, outputBefore, outputAfter);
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
    /// Any exception becomes a warning, so these diagnostics can never stop the export itself.
    /// </summary>
    private static void LogInput(long operationId, string label, string path)
    {
        try
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists)
            {
                Logger.Write($"Iso operation {operationId}: {label} missing.", LogLevel.Warning);
                return;
            }
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = info.OpenRead())
            {
                // Only the first 8 hash bytes are kept, giving 16 hex characters. That is enough
                // to tell whether two runs saw the same file.
                string hash = BitConverter.ToString(sha.ComputeHash(stream), 0, 8).Replace("-", "");
                Logger.Write($"Iso operation {operationId}: {label} present. Bytes={info.Length}, "
                    + $"ModifiedUtc={info.LastWriteTimeUtc:O}, SHA256Prefix={hash}.");
            }
        }
        catch (Exception ex) { Logger.Write($"Iso operation {operationId}: {label} diagnostics failed:{ex.Message}", LogLevel.Warning); }
    }

    private static void LogExecutable(long operationId, string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                Logger.Write($"Iso operation {operationId}: PnPIso.exe missing.", LogLevel.Warning);
                return;
            }
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(path);
            Logger.Write($"Iso operation {operationId}: PnPIso.exe present. FileVersion={versionInfo.FileVersion}.");
        }
        catch (Exception ex) { Logger.Write($"Iso operation {operationId}: EXE diagnostics failed:{ex.Message}", LogLevel.Warning); }
    }

    /// <summary>
    /// Returns null on any failure, which makes LogOutputChanges skip its report.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, OutputFileState> GetOutputFiles(long operationId, string folder)
    {
        try
        {
            // Keys are paths relative to the folder, compared case-insensitively. Trailing
            // separators are trimmed and the +1 skips the separator after the folder. For example,
            // folder C:\Iso\Job\ and file C:\Iso\Job\sub\a.dwg give the key sub\a.dwg.
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Select(path => new FileInfo(path))
                .ToDictionary(
                    file => file.FullName.Substring(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1),
                    file => new OutputFileState(file.Length, file.LastWriteTimeUtc),
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Logger.Write($"Iso operation {operationId}: output files could not be read:{ex.Message}", LogLevel.Warning);
            return null;
        }
    }

    /// <summary>
    /// Only size and last write time are compared; file contents are never read.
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

    private static void LogOutputChanges(
        long operationId,
        System.Collections.Generic.Dictionary<string, OutputFileState> before,
        System.Collections.Generic.Dictionary<string, OutputFileState> after)
    {
        // If either snapshot failed, nothing is logged.
        if (before == null || after == null) return;
        // A file counts when it is missing from the earlier snapshot or its size or time differs.
        // Only the later snapshot is walked, so deleted files are not reported.
        var changed = after
            .Where(entry => !before.TryGetValue(entry.Key, out var old)
                || old.Length != entry.Value.Length
                || old.LastWriteTimeUtc != entry.Value.LastWriteTimeUtc)
            .OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Drawing files are counted separately by a case-insensitive .dwg extension match.
        Logger.Write($"Iso operation {operationId}: output files before={before.Count}, after={after.Count}, "
            + $"newOrChanged={changed.Count}, dwgNewOrChanged={changed.Count(entry => string.Equals(Path.GetExtension(entry.Key), ".dwg", StringComparison.OrdinalIgnoreCase))}.");
        foreach (var entry in changed)
            Logger.Write($"Iso operation {operationId}: output file new/changed:{entry.Key}, "
                + $"Bytes={entry.Value.Length}, ModifiedUtc={entry.Value.LastWriteTimeUtc:O}.");
    }
}
