/*
 * Reads machine facts such as uptime, processor name, installed and free memory, drive C space,
 * graphics adapter names, Windows and .NET versions, cumulative processor times and per-drive busy
 * share. The string getters catch their own failures and return fallback text. The Try methods
 * return false with outputs left at zero. Values come from kernel32 and pdh.dll calls, the
 * registry, DriveInfo and WMI. Memory and processor times are snapshots or running totals, and a
 * rate needs two readings compared, which DriveActivity does itself through PDH samples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace telretia.Core.Helper {
    internal static class SystemInfoHelper {
        /// <summary>
        /// Measures how busy the logical drive holding a folder is, through a PDH query on that
        /// drive's % Idle Time counter. Create it with TryCreate, call TryRead as often as needed,
        /// and Dispose it to close the native query.
        /// </summary>
        internal sealed class DriveActivity : IDisposable {
            /// <summary>
            /// Offsets must match the native formatted-counter layout: a 4-byte status at 0, and
            /// the double at 8 because of 8-byte alignment. TryRead reads only Value.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
#pragma warning disable CS0649
            private struct PdhCounterValue {
                [FieldOffset(0)]
                public uint Status;
                [FieldOffset(8)]
                public double Value;
            }
#pragma warning restore CS0649
            /// <summary>
            /// Asks PdhGetFormattedCounterValue for the double form, which is the one written into
            /// Value.
            /// </summary>
            const uint FormatDouble = 0x00000200;
            /// <summary>
            /// Native handles owned by this instance; the counter belongs to the query and is
            /// released along with it by PdhCloseQuery.
            /// </summary>
            IntPtr _query, _counter;

            [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
            static extern int PdhOpenQuery(string dataSource, IntPtr userData, out IntPtr query);
            /// <summary>
            /// English counter names make the path work whatever the system's display language is.
            /// </summary>
            [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
            static extern int PdhAddEnglishCounter(IntPtr query, string path, IntPtr userData, out IntPtr counter);
            [DllImport("pdh.dll")]
            static extern int PdhCollectQueryData(IntPtr query);
            [DllImport("pdh.dll")]
            static extern int PdhGetFormattedCounterValue(IntPtr counter, uint format, out uint type, out PdhCounterValue value);
            [DllImport("pdh.dll")]
            static extern int PdhCloseQuery(IntPtr query);
            /// <summary>
            /// Private so instances only come from TryCreate, which returns either a ready query or
            /// null.
            /// </summary>
            DriveActivity() { }
            internal static DriveActivity TryCreate(string folder) {
                var activity = new DriveActivity();
                // Example: folder C:\Projects\Model gives root C:\, trimmed to C:, so the counter
                // path becomes \LogicalDisk(C:)\% Idle Time. A relative folder is first made
                // absolute against the current directory.
                string drive = Path.GetPathRoot(Path.GetFullPath(folder)).TrimEnd('\\');
                string path = "\\LogicalDisk(" + drive + ")\\% Idle Time";
                // Short-circuit && runs the three steps in order and stops at the first nonzero
                // status. The first collection is a baseline sample, because a percentage of time
                // needs two samples, and the first TryRead is measured against it.
                if (PdhOpenQuery(null, IntPtr.Zero, out activity._query) == 0 &&
                    PdhAddEnglishCounter(activity._query, path, IntPtr.Zero, out activity._counter) == 0 &&
                    PdhCollectQueryData(activity._query) == 0) {
                    return activity;
                }

                // A failure at any step closes whatever query was opened and returns null, so
                // callers must check for null.
                activity.Dispose();
                return null;
            }
            /// <summary>
            /// Collects a new sample and formats it against the previous one, so the value covers
            /// the time since the last collection or since TryCreate. Any PDH failure returns false
            /// with busy left at 0.
            /// </summary>
            internal bool TryRead(out double busy) {
                busy = 0;
                PdhCounterValue value;
                uint type;
                if (PdhCollectQueryData(_query) != 0 || PdhGetFormattedCounterValue(_counter, FormatDouble, out type, out value) != 0) {
                    return false;
                }

                // Idle percent becomes a busy fraction clamped to 0..1: idle 25 gives 1 - 0.25 =
                // 0.75, while an idle reading of 104 would give -0.04 and is clamped to 0.
                busy = Math.Max(0, Math.Min(1, 1 - value.Value / 100));
                return true;
            }
            /// <summary>
            /// Zeroes the handle after closing, so a second Dispose does nothing.
            /// </summary>
            public void Dispose() {
                if (_query != IntPtr.Zero) {
                    PdhCloseQuery(_query);
                }

                _query = IntPtr.Zero;
            }
        }

        /// <summary>
        ///     MEMORYSTATUSEX struct for GlobalMemoryStatusEx
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX {
            /// <summary>
            /// Must hold the struct size before the call, and the field order must match the native
            /// structure; TryGetPhysicalMemory sets the size from Marshal.SizeOf.
            /// </summary>
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// Milliseconds since the system started; this 64-bit count does not wrap after about 49.7
        /// days the way the 32-bit tick count does.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = false)]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Outputs are FILETIME-style totals in 100-nanosecond units, read directly into longs.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        ///     Gets the PC uptime as a formatted string.
        /// </summary>
        internal static string GetPcUptimeString() {
            // Example: 90,061,000 ms is 1 day, 1 h, 1 min, 1 s and prints as 1d 01h 01m 01s. Under
            // a day the day part is dropped, so 3,725,000 ms prints as 01h 02m 05s.
            var uptime = TimeSpan.FromMilliseconds(GetTickCount64());

            if (uptime.Days > 0)
                return $"{uptime.Days}d {uptime.Hours:00}h {uptime.Minutes:00}m {uptime.Seconds:00}s";

            return $"{uptime.Hours:00}h {uptime.Minutes:00}m {uptime.Seconds:00}s";
        }

        /// <summary>
        ///     Gets the name of the device's central processing unit (CPU).
        /// </summary>
        /// <returns>
        ///     A string containing the name of the CPU. If the CPU name cannot be determined, returns
        ///     "Unknown CPU".
        /// </returns>
        internal static string GetProcessorName() {
            try {
                // Reads the name of processor 0 only. GetValue returns the null default when the
                // value is missing, which falls through to the fallback text.
                var value = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                    "ProcessorNameString",
                    null);

                // Trimming before the blank check means a name made only of spaces also gives the
                // fallback text.
                var cpu = value?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(cpu))
                    return cpu;
                return "Unknown CPU";
            } catch {
                // Any exception, such as refused registry access, gives the same fallback as a
                // missing value.
                return "Unknown CPU";
            }
        }

        /// <summary>
        ///     Returns the installed physical memory (RAM) in GB as a string.
        /// </summary>
        /// <returns>
        ///     A string representing the total installed RAM in gigabytes, formatted as "{GB} GB".
        ///     If the RAM size cannot be determined, returns "Unknown RAM".
        /// </returns>
        internal static string GetInstalledMemoryInGb() {
            try {
                // A zero total, which TryGetPhysicalMemory leaves behind on failure, maps to the
                // fallback text.
                var totalBytes = GetTotalPhysicalMemory();
                if (totalBytes == 0)
                    return "Unknown RAM";

                // Three divisions by 1024 give binary gigabytes: 17,179,869,184 bytes is exactly
                // 16 and prints as 16 GB, while 17,000,000,000 bytes prints as 15.83 GB.
                var ramGb = totalBytes / 1024d / 1024d / 1024d; // GiB
                return $"{ramGb:0.##} GB";
            } catch {
                return "Unknown RAM";
            }
        }

        /// <summary>
        ///     Gets a string representation of the free disk space on drive C and its total size.
        /// </summary>
        /// <returns>
        ///     Returns a string in the format "{freeGb} GB of {totalGb} GB free", where both values are formatted to at most
        ///     two decimal places.
        ///     If the drive is not ready, returns the string "Drive C not ready".
        ///     If the drive size cannot be determined, returns the string "Unknown drive space".
        /// </returns>
        internal static string GetDriveCFreeSpaceString() {
            try {
                // The drive letter C is fixed, so other volumes are never reported.
                var driveInfo = new DriveInfo("C");
                if (!driveInfo.IsReady) return "Drive C not ready";

                // AvailableFreeSpace is the space available to the current user, which can be less
                // than the drive's total free space when quotas apply.
                var freeGb = driveInfo.AvailableFreeSpace / 1024d / 1024d / 1024d;
                var totalGb = driveInfo.TotalSize / 1024d / 1024d / 1024d;
                // Uses the same binary-gigabyte conversion and 0.## format as the memory reading,
                // e.g. 100 GiB free of a 476.94 GiB drive prints as 100 GB of 476.94 GB free.
                return $"{freeGb:0.##} GB of {totalGb:0.##} GB free";
            } catch {
                return "Unknown drive space";
            }
        }

        /// <summary>
        ///     Gets the total amount of physical memory installed on the system.
        /// </summary>
        /// <returns>
        ///     The total physical memory in bytes. Returns 0 if the information cannot be retrieved.
        /// </returns>
        private static ulong GetTotalPhysicalMemory() {
            // The availability output is discarded; a failed or zero reading returns 0.
            TryGetPhysicalMemory(out var totalBytes, out _);
            return totalBytes;
        }

        /// <summary>
        ///     Retrieves the current physical memory availability without exposing the native Windows
        ///     status structure to the caller.
        /// </summary>
        /// <param name="totalBytes">Total physical memory installed on the computer.</param>
        /// <param name="availableBytes">Physical memory currently available to processes.</param>
        /// <returns><c>true</c> when Windows returned a valid paired reading.</returns>
        internal static bool TryGetPhysicalMemory(out ulong totalBytes, out ulong availableBytes) {
            // Outputs are zeroed first so every false return leaves them at 0.
            totalBytes = availableBytes = 0;
            var status = new MEMORYSTATUSEX {
                dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX))
            };
            // Like TryGetDriveCSpace, a failing call (no kernel32 outside Windows) reports false.
            try {
                if (!GlobalMemoryStatusEx(ref status))
                    return false;
            } catch {
                return false;
            }

            totalBytes = status.ullTotalPhys;
            availableBytes = status.ullAvailPhys;
            // A zero total counts as failure even when the native call succeeded, so true never
            // comes with a 0 total.
            return totalBytes > 0;
        }

        /// <summary>
        ///     Retrieves drive C capacity and currently reported available bytes.
        /// </summary>
        internal static bool TryGetDriveCSpace(out long totalBytes, out long availableBytes) {
            // Same zero-first rule as TryGetPhysicalMemory. Unlike GetDriveCFreeSpaceString, it
            // gives raw bytes and reports a drive that is not ready, or any exception, as false.
            totalBytes = availableBytes = 0;
            try {
                var driveInfo = new DriveInfo("C");
                if (!driveInfo.IsReady)
                    return false;
                totalBytes = driveInfo.TotalSize;
                availableBytes = driveInfo.AvailableFreeSpace;
                return totalBytes > 0;
            } catch {
                return false;
            }
        }

        /// <summary>
        ///     Retrieves the names of the graphics cards installed in the system using WMI.
        /// </summary>
        /// <returns>
        ///     A comma-separated string of graphics card names, or a message indicating no graphics cards were found or
        ///     an error occurred.
        /// </returns>
        internal static string GetGraphicsCardList() {
            try {
                // WMI exceptions are logged and replaced by a message string instead of reaching
                // the caller.
                var graphicsCards = GetGraphicsCardsFromWmi();

                if (graphicsCards.Count == 0)
                    return "No graphics cards found.";

                // Example: two adapters give "Adapter A, Adapter B"; duplicates were already
                // removed while reading.
                return string.Join(", ", graphicsCards);
            } catch (Exception ex) {
                Logger.Write(ex, LogLevel.Error);
                return "Failed to read graphics cards.";
            }
        }

        /// <summary>
        ///     Retrieves the names of graphics cards from WMI.
        /// </summary>
        /// <returns>
        ///     A list of unique graphics card names reported by Win32_VideoController.
        /// </returns>
        private static List<string> GetGraphicsCardsFromWmi() {
            var graphicsCards = new List<string>();

            // Only the Name property is requested; disposing the searcher ends the query.
            using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController")) {
                foreach (ManagementObject obj in searcher.Get()) {
                    // A missing or null Name becomes null here and is then dropped by
                    // AddGraphicsCardName.
                    var name = obj["Name"]?.ToString()?.Trim();
                    AddGraphicsCardName(graphicsCards, name);
                }
            }

            return graphicsCards;
        }

        /// <summary>
        ///     Adds a graphics card name to the list if it is not null, empty, or already present (case-insensitive).
        /// </summary>
        /// <param name="graphicsCards">The list of graphics card names to add to.</param>
        /// <param name="name">The graphics card name to add.</param>
        private static void AddGraphicsCardName(List<string> graphicsCards, string name) {
            if (string.IsNullOrWhiteSpace(name))
                return;

            // The case-insensitive check keeps the first spelling seen, so "Basic Display"
            // followed by "BASIC DISPLAY" gives one entry, and the order follows the WMI
            // enumeration.
            if (!graphicsCards.Contains(name, StringComparer.OrdinalIgnoreCase))
                graphicsCards.Add(name);
        }

        /// <summary>
        ///     Gets a readable Windows version string (example: Windows 11 (10.0.26100)).
        /// </summary>
        internal static string GetReadableOsVersion() {
            try {
                var version = Environment.OSVersion.Version;
                // The product name comes from GetWindowsName, and the full Version text follows it
                // in parentheses.
                var windowsName = GetWindowsName(version);

                return $"{windowsName} ({version})";
            } catch (Exception ex) {
                Logger.Write(ex, LogLevel.Error);
                // The fallback uses the runtime's own OS description, which needs no name mapping.
                return Environment.OSVersion.ToString();
            }
        }

        /// <summary>
        ///     Maps Windows NT kernel version details to the corresponding Windows product name.
        /// </summary>
        private static string GetWindowsName(Version version) {
            if (version == null)
                return "Windows";

            // Windows 11 is reported as NT 10.0 and has build numbers starting at 22000.
            if (version.Major == 10 && version.Build >= 22000)
                return "Windows 11";

            // Reached only for NT 10 builds below 22000, e.g. 10.0.19045 gives Windows 10.
            if (version.Major == 10)
                return "Windows 10";

            // NT 6.x versions are told apart by Minor: 6.3, 6.2 and 6.1. Anything else, such as
            // 6.0, falls through to plain Windows.
            if (version.Major == 6 && version.Minor == 3)
                return "Windows 8.1";
            if (version.Major == 6 && version.Minor == 2)
                return "Windows 8";
            if (version.Major == 6 && version.Minor == 1)
                return "Windows 7";

            return "Windows";
        }

        internal static string GetDotNetRuntimeDescription() {
            try {
                // Text that describes the .NET runtime the process is running on.
                return System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
            } catch (Exception exception) {
                Logger.Write(exception, LogLevel.Error);
                return System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
            }
        }

        /// <summary>
        ///     Gets total system CPU time counters.
        /// </summary>
        /// <param name="idle">
        ///     Output: cumulative idle time.
        /// </param>
        /// <param name="total">
        ///     Output: cumulative kernel + user time.
        /// </param>
        /// <returns>
        ///     True when counters were successfully retrieved, otherwise false.
        /// </returns>
        internal static bool TryGetSystemTimes(out long idle, out long total) {
            // Zeroed first so a false return leaves both outputs at 0.
            idle = total = 0;
            if (!GetSystemTimes(out var idleTime, out var kernelTime, out var userTime))
                return false;
            idle = idleTime;
            // GetSystemTimes counts idle time inside kernel time, so total already includes idle.
            // Between two readings the busy share is 1 - Δidle/Δtotal: idle rising by 300 while
            // total rises by 1,000 gives 0.7.
            total = kernelTime + userTime;
            return true;
        }
    }
}
