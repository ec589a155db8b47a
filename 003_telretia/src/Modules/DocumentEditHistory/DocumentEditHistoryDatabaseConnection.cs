/*
 * Wraps the system winsqlite3 library in a small connection and statement layer for the
 * edit-history store. A connection opens one native database handle, applies a 30-second busy
 * timeout and turns on foreign keys. It then prepares statements that bind positional parameters,
 * step through rows and read columns as text, integers or bytes. Every nonzero SQLite result is
 * turned into a DocumentEditHistoryDatabaseException carrying the connection's error text. Both
 * the connection and its statements hold native handles, which Dispose releases once and then
 * zeroes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace telretia.Modules.DocumentEditHistory
{
    internal sealed class DocumentEditHistoryDatabaseConnection : IDisposable
    {
        private const int SQLITE_OPEN_READONLY = 1;
        private const int SQLITE_OPEN_READWRITE = 2;
        private const int SQLITE_OPEN_CREATE = 4;
        private const int SQLITE_OPEN_URI = 64;
        private const int SQLITE_ROW = 100;
        private const int SQLITE_DONE = 101;
        /// <summary>
        /// SQLITE_TRANSIENT makes SQLite copy bound text and blobs before the bind call returns, so
        /// the managed string or array may move or be collected afterwards.
        /// </summary>
        private static readonly IntPtr SQLITE_TRANSIENT = new IntPtr(-1);

        private IntPtr _database;

        /// <summary>
        /// Opens read-only unless writable, in which case a missing file is created. The URI flag
        /// is always set, so names starting with "file:" are parsed as URIs.
        /// </summary>
        internal DocumentEditHistoryDatabaseConnection(string path, bool writable = false)
        {
            // sqlite3_open_v2 takes a C string, hence the explicit terminating zero after the
            // UTF-8 bytes.
            var result = Native.sqlite3_open_v2(Encoding.UTF8.GetBytes(GetNativePath(path) + "\0"), out _database,
                (writable ? SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE : SQLITE_OPEN_READONLY) | SQLITE_OPEN_URI, IntPtr.Zero);
            // The open result is checked inside the try because SQLite can hand back a handle even
            // when opening fails; the catch then closes that handle before rethrowing.
            try
            {
                Check(result);
                Check(Native.sqlite3_busy_timeout(_database, 30000));
                // SQLite enforces foreign keys per connection and leaves them off by default, so
                // every new connection has to switch them on.
                Execute("PRAGMA foreign_keys=ON");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Turns ordinary paths into extended-length form so long paths open, for example
        /// "C:\data\a.db" becomes "\\?\C:\data\a.db" and "\\srv\share\a.db" becomes
        /// "\\?\UNC\srv\share\a.db". Null, empty, ":memory:" and "file:" URIs pass through
        /// unchanged. Paths that already carry a prefix are stripped first so GetFullPath can
        /// normalize them, and the prefix is then added back.
        /// </summary>
        internal static string GetNativePath(string path)
        {
            if(string.IsNullOrEmpty(path) || path == ":memory:" || path.StartsWith("file:", StringComparison.Ordinal)) return path;
            if(path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) path = @"\\" + path.Substring(8);
            else if(path.StartsWith(@"\\?\", StringComparison.Ordinal)) path = path.Substring(4);
            var full = Path.GetFullPath(path);
            return full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full.Substring(2) : @"\\?\" + full;
        }

        internal Statement Prepare(string sql, params object[] values)
        {
            // A length of -1 tells SQLite to read the SQL up to the terminating zero. Any
            // remaining statements after the first one are ignored because the tail pointer is not
            // requested.
            Check(Native.sqlite3_prepare_v2(_database, Encoding.UTF8.GetBytes(sql + "\0"), -1, out var statement, IntPtr.Zero));
            var result = new Statement(this, statement);
            // If binding fails, the statement is finalized here, since the caller never receives
            // it.
            try { result.Bind(values); return result; }
            catch { result.Dispose(); throw; }
        }

        internal void Execute(string sql, params object[] values)
        {
            // Steps until SQLITE_DONE and discards every row, so it is meant for statements run
            // only for their effect.
            using(var statement = Prepare(sql, values)) while(statement.Read()) { }
        }

        /// <summary>
        /// Any nonzero code throws, including SQLITE_ROW and SQLITE_DONE, so Read must handle those
        /// two before calling Check.
        /// </summary>
        private void Check(int result)
        {
            if(result != 0) throw new DocumentEditHistoryDatabaseException("Document history database error: " + Marshal.PtrToStringUni(Native.sqlite3_errmsg16(_database)), result);
        }

        public void Dispose()
        {
            if(_database == IntPtr.Zero) return;
            Native.sqlite3_close_v2(_database);
            _database = IntPtr.Zero;
        }

        internal sealed class Statement : IDisposable
        {
            private readonly DocumentEditHistoryDatabaseConnection _connection;
            private IntPtr _statement;

            internal Statement(DocumentEditHistoryDatabaseConnection connection, IntPtr statement)
            {
                _connection = connection;
                _statement = statement;
            }

            /// <summary>
            /// Resetting and clearing first lets a statement that has already been stepped be bound
            /// again with fresh values. Parameters are bound 1-based in array order. A string is
            /// passed as UTF-16 with its length in bytes, so "ab" binds 4 bytes. Any other type
            /// goes through Convert.ToInt64, where true becomes 1, and a value that cannot convert
            /// throws before anything is bound.
            /// </summary>
            internal void Bind(params object[] values)
            {
                _connection.Check(Native.sqlite3_reset(_statement));
                _connection.Check(Native.sqlite3_clear_bindings(_statement));
                for(var index = 0; index < values.Length; index++)
                {
                    var value = values[index];
                    int result;
                    if(value == null) result = Native.sqlite3_bind_null(_statement, index + 1);
                    else if(value is byte[] bytes) result = Native.sqlite3_bind_blob(_statement, index + 1, bytes, bytes.Length, SQLITE_TRANSIENT);
                    else if(value is string text) result = Native.sqlite3_bind_text16(_statement, index + 1, text, text.Length * 2, SQLITE_TRANSIENT);
                    else if(value is double real) result = Native.sqlite3_bind_double(_statement, index + 1, real);
                    else result = Native.sqlite3_bind_int64(_statement, index + 1, Convert.ToInt64(value));
                    _connection.Check(result);
                }
            }

            /// <summary>
            /// Returns true for each row and false once the statement is finished. Any other step
            /// result throws through Check.
            /// </summary>
            internal bool Read()
            {
                var result = Native.sqlite3_step(_statement);
                if(result == SQLITE_ROW) return true;
                if(result == SQLITE_DONE) return false;
                _connection.Check(result);
                return false;
            }

            /// <summary>
            /// A NULL column yields a null pointer, which comes back as a null string.
            /// </summary>
            internal string Text(int column) { return Marshal.PtrToStringUni(Native.sqlite3_column_text16(_statement, column)); }
            /// <summary>
            /// SQLite reports a NULL column as 0 here, so NULL and zero cannot be told apart
            /// through this method.
            /// </summary>
            internal long Integer(int column) { return Native.sqlite3_column_int64(_statement, column); }

            /// <summary>
            /// NULL or zero-length blobs yield an empty array rather than null. Bytes are copied
            /// out immediately because SQLite's pointer stays valid only until the next step or
            /// reset.
            /// </summary>
            internal byte[] Bytes(int column)
            {
                var length = Native.sqlite3_column_bytes(_statement, column);
                var result = new byte[length];
                if(length > 0) Marshal.Copy(Native.sqlite3_column_blob(_statement, column), result, 0, length);
                return result;
            }

            public void Dispose()
            {
                if(_statement == IntPtr.Zero) return;
                Native.sqlite3_finalize(_statement);
                _statement = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Each import is limited to the System32 search path, so winsqlite3.dll is loaded from the
        /// system directory and not from the add-in's folder.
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
            [DllImport(Library, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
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
    }

    /// <summary>
    /// Derives from IOException so callers that already handle I/O failures also catch database
    /// errors. ResultCode keeps the raw SQLite result code.
    /// </summary>
    internal sealed class DocumentEditHistoryDatabaseException : IOException
    {
        internal int ResultCode { get; }
        internal DocumentEditHistoryDatabaseException(string message, int resultCode) : base(message) { ResultCode = resultCode; }
    }
}
