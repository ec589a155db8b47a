/*
 * Asks voidtools Everything, when it runs, for files matching a search through its SDK
 * (Everything64.dll or Everything32.dll beside the add-in or on the path). IsRunning tells whether
 * Everything answers; Query returns null when it does not, so the index crawls the folders itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace telretia.Modules.StartPage
{
    internal static class StartPageEverything
    {
        /// <summary>
        /// Request flags for Everything_SetRequestFlags, ORed together at the calls below: 0x4 |
        /// 0x10 | 0x40 gives 0x54, so each result carries its full path, size and modified time.
        /// </summary>
        private const uint RequestFullPath = 0x00000004;
        private const uint RequestSize = 0x00000010;
        private const uint RequestDateModified = 0x00000040;

        /// <summary>
        /// One search result. ModifiedUtc is converted from the Windows file time that the SDK
        /// returns.
        /// </summary>
        internal sealed class FileItem
        {
            internal string Path { get; set; }
            internal long Size { get; set; }
            internal DateTime ModifiedUtc { get; set; }
        }

        /// <summary>
        /// True when the SDK can be loaded and Everything has its database loaded.
        /// </summary>
        internal static bool IsRunning
        {
            get
            {
                try
                {
                    // The SDK matching the process bitness is chosen, because a 32-bit process
                    // cannot load Everything64.dll and a 64-bit one cannot load Everything32.dll.
                    // The DLL is loaded on the first call, so a missing or wrong DLL shows up here
                    // as one of the caught exceptions.
                    return Environment.Is64BitProcess ? Sdk64.Everything_IsDBLoaded() : Sdk32.Everything_IsDBLoaded();
                }
                catch (Exception exception) when (exception is DllNotFoundException || exception is EntryPointNotFoundException || exception is BadImageFormatException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Files found for the search text in Everything's own syntax, or null when Everything is
        /// not available or the query fails.
        /// </summary>
        internal static List<FileItem> Query(string search)
        {
            try
            {
                // Only DLL load failures are caught here. A failed query reaches the caller as
                // null from Run64 or Run32.
                return Environment.Is64BitProcess ? Run64(search) : Run32(search);
            }
            catch (Exception exception) when (exception is DllNotFoundException || exception is EntryPointNotFoundException || exception is BadImageFormatException)
            {
                return null;
            }
        }

        private static List<FileItem> Run64(string search)
        {
            // The SDK keeps the search text, flags and results between calls. The search and flags
            // must therefore be set before Everything_QueryW, and results can only be read after
            // it.
            Sdk64.Everything_SetSearchW(search);
            Sdk64.Everything_SetRequestFlags(RequestFullPath | RequestSize | RequestDateModified);
            // Passing true makes the call wait until Everything has answered. False means the
            // query could not be run.
            if (!Sdk64.Everything_QueryW(true))
                return null;
            var files = new List<FileItem>();
            // 32768 characters hold the longest extended-length Windows path plus its terminator.
            // Clear keeps this capacity for every result, and the capacity is passed as the buffer
            // size.
            var path = new StringBuilder(32768);
            for (uint i = 0, count = Sdk64.Everything_GetNumResults(); i < count; i++)
            {
                path.Clear();
                Sdk64.Everything_GetResultFullPathNameW(i, path, (uint)path.Capacity);
                // Size and time are asked for by index, like the path, from the result set of the
                // last query.
                Sdk64.Everything_GetResultSize(i, out var size);
                Sdk64.Everything_GetResultDateModified(i, out var modified);
                files.Add(new FileItem { Path = path.ToString(), Size = size, ModifiedUtc = DateTime.FromFileTimeUtc(modified) });
            }
            return files;
        }

        /// <summary>
        /// Same steps as Run64, against the 32-bit SDK.
        /// </summary>
        private static List<FileItem> Run32(string search)
        {
            Sdk32.Everything_SetSearchW(search);
            Sdk32.Everything_SetRequestFlags(RequestFullPath | RequestSize | RequestDateModified);
            if (!Sdk32.Everything_QueryW(true))
                return null;
            var files = new List<FileItem>();
            var path = new StringBuilder(32768);
            for (uint i = 0, count = Sdk32.Everything_GetNumResults(); i < count; i++)
            {
                path.Clear();
                Sdk32.Everything_GetResultFullPathNameW(i, path, (uint)path.Capacity);
                Sdk32.Everything_GetResultSize(i, out var size);
                Sdk32.Everything_GetResultDateModified(i, out var modified);
                files.Add(new FileItem { Path = path.ToString(), Size = size, ModifiedUtc = DateTime.FromFileTimeUtc(modified) });
            }
            return files;
        }

        /// <summary>
        /// Two identical import classes exist because a DllImport name must be a constant, so one
        /// class cannot serve both DLLs.
        /// </summary>
        private static class Sdk64
        {
            private const string Dll = "Everything64.dll";
            /// <summary>
            /// CharSet.Unicode marshals the string as UTF-16, which the W entry points expect.
            /// </summary>
            [DllImport(Dll, CharSet = CharSet.Unicode)] internal static extern uint Everything_SetSearchW(string search);
            [DllImport(Dll)] internal static extern void Everything_SetRequestFlags(uint flags);
            [DllImport(Dll)] internal static extern bool Everything_QueryW(bool wait);
            [DllImport(Dll)] internal static extern bool Everything_IsDBLoaded();
            [DllImport(Dll)] internal static extern uint Everything_GetNumResults();
            /// <summary>
            /// The SDK writes the path into the caller's buffer, up to the given size in
            /// characters.
            /// </summary>
            [DllImport(Dll, CharSet = CharSet.Unicode)] internal static extern uint Everything_GetResultFullPathNameW(uint index, StringBuilder path, uint size);
            [DllImport(Dll)] internal static extern bool Everything_GetResultSize(uint index, out long size);
            [DllImport(Dll)] internal static extern bool Everything_GetResultDateModified(uint index, out long fileTime);
        }

        /// <summary>
        /// Mirrors Sdk64, entry point for entry point, differing only in the DLL name.
        /// </summary>
        private static class Sdk32
        {
            private const string Dll = "Everything32.dll";
            [DllImport(Dll, CharSet = CharSet.Unicode)] internal static extern uint Everything_SetSearchW(string search);
            [DllImport(Dll)] internal static extern void Everything_SetRequestFlags(uint flags);
            [DllImport(Dll)] internal static extern bool Everything_QueryW(bool wait);
            [DllImport(Dll)] internal static extern bool Everything_IsDBLoaded();
            [DllImport(Dll)] internal static extern uint Everything_GetNumResults();
            [DllImport(Dll, CharSet = CharSet.Unicode)] internal static extern uint Everything_GetResultFullPathNameW(uint index, StringBuilder path, uint size);
            [DllImport(Dll)] internal static extern bool Everything_GetResultSize(uint index, out long size);
            [DllImport(Dll)] internal static extern bool Everything_GetResultDateModified(uint index, out long fileTime);
        }
    }
}
