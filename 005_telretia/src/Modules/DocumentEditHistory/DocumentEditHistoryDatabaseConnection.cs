/*
 * Wraps the Windows system SQLite library through P/Invoke to open a database file, prepare
 * statements, bind parameters and read rows. A connection owns one native database handle. Each
 * Statement it prepares owns one native statement handle and calls back into the connection so
 * that any nonzero result code becomes a DocumentEditHistoryDatabaseException carrying SQLite's
 * own message. Callers prepare a statement with positional values, call Read until it returns
 * false, read columns while a row is current, and then dispose the statement.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace telretia.Modules.DocumentEditHistory
{
    /// <summary>
    /// Raised for every nonzero SQLite result code; because it derives from IOException, handlers
    /// for IOException also catch database failures.
    /// </summary>
    internal sealed class DocumentEditHistoryDatabaseException : IOException
    {
        internal int ResultCode { get; }

        internal DocumentEditHistoryDatabaseException(string message, int resultCode) : base(message)
        { ResultCode = resultCode; }
    }

    internal sealed class DocumentEditHistoryDatabaseConnection : IDisposable
    {
        /// <summary>
        /// Entry points are loaded only from the System32 copy of winsqlite3.dll, and all of them
        /// use its standard calling convention.
        /// </summary>
        private static class Native
        {
            private const string Library = "winsqlite3.dll";
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_open_v2(byte[] path, out IntPtr database, int flags, IntPtr vfs);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_close_v2(IntPtr database);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_busy_timeout(IntPtr database, int milliseconds);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern IntPtr sqlite3_errmsg16(IntPtr database);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_prepare_v2(IntPtr database, byte[] sql, int length, out IntPtr statement, IntPtr tail);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_step(IntPtr statement);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_finalize(IntPtr statement);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_reset(IntPtr statement);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_clear_bindings(IntPtr statement);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_bind_null(IntPtr statement, int index);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_bind_int64(IntPtr statement, int index, long value);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_bind_double(IntPtr statement, int index, double value);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_bind_text16(IntPtr statement, int index, string value, int length, IntPtr destructor);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_bind_blob(IntPtr statement, int index, byte[] value, int length, IntPtr destructor);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern IntPtr sqlite3_column_text16(IntPtr statement, int column);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern long sqlite3_column_int64(IntPtr statement, int column);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int sqlite3_column_bytes(IntPtr statement, int column);
            [DllImport(Library, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern IntPtr sqlite3_column_blob(IntPtr statement, int column);
        }

        /// <summary>
        /// Native connection handle; it is set to zero once disposed, so a second Dispose does
        /// nothing.
        /// </summary>
        private IntPtr _database;

        internal DocumentEditHistoryDatabaseConnection(string path, bool writable = false)
        {
            // With writable the file is opened read-write and created if missing; otherwise it is
            // opened read-only. 0x40 enables URI names, so paths starting with file: are accepted.
            // The path is passed as null-terminated UTF-8.
            int result = Native.sqlite3_open_v2(Encoding.UTF8.GetBytes(GetNativePath(path) + "\0"), out _database, (writable ? 0x00000006 : 0x00000001) | 0x00000040, IntPtr.Zero);
            // SQLite can return a handle even when opening fails, so any failure closes it through
            // Dispose before rethrowing. Lock waits retry for up to 30 seconds, and foreign keys
            // are switched on for each connection.
            try { Check(result); Check(Native.sqlite3_busy_timeout(_database, 30000)); Execute("PRAGMA foreign_keys=ON"); }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Turns a file path into an extended-length Windows path: C:\data\h.db becomes
        /// \\?\C:\data\h.db, and \\server\share\h.db becomes \\?\UNC\server\share\h.db.
        /// </summary>
        internal static string GetNativePath(string path)
        {
            // Null, empty, in-memory and URI names pass through untouched, because adding a prefix
            // would change their meaning.
            if (string.IsNullOrEmpty(path) || path == ":memory:" || path.StartsWith("file:", StringComparison.Ordinal))
            { return path; }
            // Extended-length prefixes exist only on Windows; elsewhere the full path is used.
            if (Path.DirectorySeparatorChar != '\\') return Path.GetFullPath(path);
            // An existing prefix is stripped first so that GetFullPath sees an ordinary path and
            // the prefix is never doubled.
            if (path.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase))
            { path = "\\\\" + path.Substring(8); }
            else if (path.StartsWith("\\\\?\\", StringComparison.Ordinal))
            { path = path.Substring(4); }
            string full = Path.GetFullPath(path);
            return full.StartsWith("\\\\", StringComparison.Ordinal) ? "\\\\?\\UNC\\" + full.Substring(2) : "\\\\?\\" + full;
        }

        /// <summary>
        /// Compiles only the first SQL statement in the text, since the tail is ignored. If binding
        /// fails, the statement is finalized before the exception propagates.
        /// </summary>
        internal Statement Prepare(string sql, params object[] values)
        {
            IntPtr statement; Check(Native.sqlite3_prepare_v2(_database, Encoding.UTF8.GetBytes(sql + "\0"), -1, out statement, IntPtr.Zero));
            var result = new Statement(this, statement);
            try { result.Bind(values); return result; }
            catch { result.Dispose(); throw; }
        }

        internal void Execute(string sql, params object[] values)
        { using (Statement statement = Prepare(sql, values)) while (statement.Read()) { } }

        /// <summary>
        /// Reads the connection's latest error message, so it must run straight after the failing
        /// call.
        /// </summary>
        private void Check(int result)
        { if (result != 0) throw new DocumentEditHistoryDatabaseException("Document history database error: " + Marshal.PtrToStringUni(Native.sqlite3_errmsg16(_database)), result); }

        /// <summary>
        /// sqlite3_close_v2 postpones the real close until every statement from this connection is
        /// finalized.
        /// </summary>
        public void Dispose()
        { if (_database != IntPtr.Zero) { Native.sqlite3_close_v2(_database); _database = IntPtr.Zero; } }

        internal sealed class Statement : IDisposable
        {
            private readonly DocumentEditHistoryDatabaseConnection _connection;
            private IntPtr _statement;
            internal Statement(DocumentEditHistoryDatabaseConnection connection, IntPtr statement)
            { _connection = connection; _statement = statement; }
            /// <summary>
            /// Reset and clear come first so that a statement that has already been stepped can be
            /// rerun with new values. Values map to 1-based parameter indexes. The -1 destructor
            /// makes SQLite copy text and blobs before the call returns. Text length is given in
            /// bytes, so "abc" binds 6 bytes of UTF-16. Every value that is not null, a byte array,
            /// a string or a double goes through Convert.ToInt64, so true binds as 1.
            /// </summary>
            internal void Bind(params object[] values)
            {
                _connection.Check(Native.sqlite3_reset(_statement));
                _connection.Check(Native.sqlite3_clear_bindings(_statement));
                for (int i = 0; i < values.Length; i++)
                { object value = values[i]; int result;
                  if (value == null) result = Native.sqlite3_bind_null(_statement, i + 1);
                  else if (value is byte[] blob) result = Native.sqlite3_bind_blob(_statement, i + 1, blob, blob.Length, new IntPtr(-1));
                  else if (value is string text) result = Native.sqlite3_bind_text16(_statement, i + 1, text, text.Length * 2, new IntPtr(-1));
                  else if (value is double real) result = Native.sqlite3_bind_double(_statement, i + 1, real);
                  else result = Native.sqlite3_bind_int64(_statement, i + 1, Convert.ToInt64(value));
                  _connection.Check(result); }
            }
            /// <summary>
            /// 100 means a row is ready and 101 means the statement is finished; any other code
            /// raises the exception.
            /// </summary>
            internal bool Read() { int result = Native.sqlite3_step(_statement); if (result == 100) return true; if (result == 101) return false; _connection.Check(result); return false; }
            /// <summary>
            /// A NULL column gives a null pointer, which is returned as null.
            /// </summary>
            internal string Text(int column) { return Marshal.PtrToStringUni(Native.sqlite3_column_text16(_statement, column)); }
            internal long Integer(int column) { return Native.sqlite3_column_int64(_statement, column); }
            /// <summary>
            /// Returns an empty array for NULL or zero-length values; otherwise copies the bytes,
            /// because SQLite's buffer is only valid until the next step, reset or finalize.
            /// </summary>
            internal byte[] Bytes(int column) { int length = Native.sqlite3_column_bytes(_statement, column); var result = new byte[length]; if (length > 0) Marshal.Copy(Native.sqlite3_column_blob(_statement, column), result, 0, length); return result; }
            public void Dispose() { if (_statement != IntPtr.Zero) { Native.sqlite3_finalize(_statement); _statement = IntPtr.Zero; } }
        }
    }
}
