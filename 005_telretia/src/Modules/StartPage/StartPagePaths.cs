/*
 * Converts between a mapped drive path (Z:\Projects\A.rvt) and its UNC form
 * (\\server\share\Projects\A.rvt). Entries are stored and compared in their mapped form, so a file
 * reached both ways is one entry; Unc gives the form written into a central model. The drive
 * mappings are read once through WNetGetConnection; where that is unavailable there are none and
 * every path stays as it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace telretia.Modules.StartPage
{
    internal static class StartPagePaths
    {
        private static readonly Lazy<List<(string Drive, string Unc)>> Drives = new Lazy<List<(string, string)>>(ReadDrives);

        /// <summary>
        /// The mapped form of a UNC path, or the path itself when no mapped drive covers it; the
        /// longest matching share wins. Null stays null.
        /// </summary>
        internal static string Mapped(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(@"\\", StringComparison.Ordinal))
                return path;
            foreach (var (drive, unc) in Drives.Value.OrderByDescending(mapping => mapping.Unc.Length))
            {
                if (path.Equals(unc, StringComparison.OrdinalIgnoreCase))
                    return drive + @"\";
                if (path.StartsWith(unc + @"\", StringComparison.OrdinalIgnoreCase))
                    return drive + path.Substring(unc.Length);
            }
            return path;
        }

        /// <summary>
        /// The UNC form of a path on a mapped drive, or the path itself for local drives and paths
        /// already in UNC form.
        /// </summary>
        internal static string Unc(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':')
                return path;
            var drive = path.Substring(0, 2).ToUpperInvariant();
            var unc = Drives.Value.FirstOrDefault(mapping => mapping.Drive == drive).Unc;
            return unc == null ? path : unc + path.Substring(2);
        }

        /// <summary>
        /// The server name of a path's UNC form, e.g. "server" for \\server\share\a.rvt, or null for
        /// a local path.
        /// </summary>
        internal static string Server(string path)
        {
            var unc = Unc(path);
            if (unc == null || !unc.StartsWith(@"\\", StringComparison.Ordinal))
                return null;
            var end = unc.IndexOf('\\', 2);
            var server = end < 0 ? unc.Substring(2) : unc.Substring(2, end - 2);
            return server.Length == 0 ? null : server;
        }

        internal static StartPageEntry Map(StartPageEntry entry)
        {
            if (entry == null)
                return null;
            entry.Path = Mapped(entry.Path);
            entry.Location = Mapped(entry.Location);
            entry.CentralPath = Mapped(entry.CentralPath);
            return entry;
        }

        internal static StartPageOpen Map(StartPageOpen open)
        {
            if (open == null)
                return null;
            open.Location = Mapped(open.Location);
            return open;
        }

        private static List<(string Drive, string Unc)> ReadDrives()
        {
            var drives = new List<(string, string)>();
            try
            {
                foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Network))
                {
                    var name = drive.Name.Substring(0, 2).ToUpperInvariant();
                    var unc = Connection(name);
                    if (!string.IsNullOrEmpty(unc))
                        drives.Add((name, unc.TrimEnd('\\')));
                }
            }
            catch (Exception exception) when (exception is DllNotFoundException || exception is EntryPointNotFoundException || exception is IOException || exception is UnauthorizedAccessException)
            {
                // No drive mappings can be read here; paths are then used as they are.
            }
            return drives;
        }

        private static string Connection(string drive)
        {
            var length = 512;
            var buffer = new StringBuilder(length);
            return WNetGetConnection(drive, buffer, ref length) == 0 ? buffer.ToString() : null;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
    }
}
