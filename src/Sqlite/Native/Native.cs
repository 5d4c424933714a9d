/*
 * Thin P/Invoke wrappers over the SQLite C interface, grouped by task. Connection opens and closes
 * database handles, Statement prepares, steps, resets and finalizes compiled SQL, Bind fills its
 * parameters and ResultSet reads the current row. Function and ReturnResult register scalar SQL
 * functions and answer from inside their callbacks. Handles travel as raw IntPtr values that the
 * caller owns and must finalize or close. Open, Prepare and Create throw SqliteException on
 * failure; every other call returns SQLite's result code for the caller to check.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

// P/Invoke layer over the system's SQLite library (Debian's libsqlite3-0: libsqlite3.so.0).
namespace Sqlite.Native
{
    /// <summary>
    /// Cdecl matches SQLite's C calling convention, and the parameters mirror a scalar function's
    /// context, argument count and argument array.
    /// </summary>
    [UnmanagedFunctionPointer (CallingConvention.Cdecl)]
    public delegate void FunctionCallback (IntPtr context, int nargs, IntPtr args);

    internal static class Library
    {
        internal const string Name = "libsqlite3.so.0";

        // SQLITE_TRANSIENT: SQLite makes its own copy of the bound bytes.
        internal static readonly IntPtr Transient = new IntPtr (-1);

        /// <summary>
        /// The appended zero byte lets calls that pass no length find the end of the text. For
        /// example, "a" becomes the bytes 0x61 0x00, and a null string becomes a single zero byte,
        /// that is an empty string.
        /// </summary>
        internal static byte [] ToUtf8 (string value)
        {
            return Encoding.UTF8.GetBytes (value + "\0");
        }

        /// <summary>
        /// With no length, the text is read up to the first zero byte; with a length, exactly that
        /// many bytes are read. A zero pointer, which is how SQLite reports NULL, gives null.
        /// </summary>
        internal static string FromUtf8 (IntPtr ptr, int length = -1)
        {
            if (ptr == IntPtr.Zero)
                return null;
            return length < 0 ? Marshal.PtrToStringUTF8 (ptr) : Marshal.PtrToStringUTF8 (ptr, length);
        }
    }

    public static class Core
    {
        [DllImport (Library.Name)]
        static extern int sqlite3_libversion_number ();

        /// <summary>
        /// SQLite encodes its version as major × 1000000 + minor × 1000 + patch.
        /// </summary>
        public static int VersionNumber {
            get { return sqlite3_libversion_number (); }
        }
    }

    public static class Connection
    {
        [DllImport (Library.Name)]
        static extern Result sqlite3_open_v2 (byte [] filename, out IntPtr db, int flags, IntPtr vfs);

        [DllImport (Library.Name)]
        static extern Result sqlite3_close_v2 (IntPtr db);

        [DllImport (Library.Name)]
        static extern IntPtr sqlite3_errmsg (IntPtr db);

        [DllImport (Library.Name)]
        static extern Result sqlite3_busy_timeout (IntPtr db, int ms);

        [DllImport (Library.Name)]
        static extern int sqlite3_changes (IntPtr db);

        public static IntPtr Open (string path, OpenFlags flags)
        {
            IntPtr db;
            // On failure SQLite may still return a handle that holds the error text, so the
            // message is read from it before it is closed; with no handle, the result code's name
            // is used instead.
            var rr = sqlite3_open_v2 (Library.ToUtf8 (path), out db, (int) flags, IntPtr.Zero);
            if (rr != Result.Ok) {
                var message = db == IntPtr.Zero ? rr.ToString () : ErrorMessage (db);
                if (db != IntPtr.Zero)
                    sqlite3_close_v2 (db);
                throw new SqliteException ("SQLite error: could not open '{0}': {1} ({2})", path, message, (int) rr);
            }
            return db;
        }

        public static void Close (IntPtr handle)
        {
            // The v2 close returns at once even while statements are unfinalized; SQLite frees the
            // connection once the last of them is finalized. The result code is dropped.
            sqlite3_close_v2 (handle);
        }

        public static string ErrorMessage (IntPtr handle)
        {
            // SQLite owns the message buffer and may reuse it on the next call, so it is copied
            // into a managed string at once.
            return Library.FromUtf8 (sqlite3_errmsg (handle));
        }

        public static Result SetBusyTimeout (IntPtr handle, TimeSpan timeout)
        {
            // The cast drops fractions of a millisecond, so 1.9 ms becomes 1. A value of zero or
            // less turns off the busy handler.
            return sqlite3_busy_timeout (handle, (int) timeout.TotalMilliseconds);
        }

        public static int Changes (IntPtr handle)
        {
            // Counts the rows changed by the most recent INSERT, UPDATE or DELETE on this
            // connection.
            return sqlite3_changes (handle);
        }
    }

    public static class Statement
    {
        [DllImport (Library.Name)]
        static extern Result sqlite3_prepare_v2 (IntPtr db, byte [] sql, int nbytes, out IntPtr statement, IntPtr tail);

        [DllImport (Library.Name)]
        static extern Result sqlite3_step (IntPtr statement);

        [DllImport (Library.Name)]
        static extern Result sqlite3_reset (IntPtr statement);

        [DllImport (Library.Name)]
        static extern Result sqlite3_finalize (IntPtr statement);

        public static IntPtr Prepare (IntPtr handle, string sql)
        {
            IntPtr statement;
            // A length of -1 makes SQLite read up to the zero byte that ToUtf8 added. With no tail
            // pointer, only the first statement in the text is compiled and the rest is ignored.
            var rr = sqlite3_prepare_v2 (handle, Library.ToUtf8 (sql), -1, out statement, IntPtr.Zero);
            if (rr != Result.Ok)
                throw new SqliteException (handle, rr);
            return statement;
        }

        public static Result Step (IntPtr statement)
        {
            // Returns SQLite's row, done or error code; the caller decides whether to read a row
            // or stop.
            return sqlite3_step (statement);
        }

        public static Result Reset (IntPtr statement)
        {
            // Rewinds the statement so it can run again; bound values stay until ClearBindings.
            return sqlite3_reset (statement);
        }

        public static Result Finalize (IntPtr statement)
        {
            // Frees the statement; the handle must not be used afterwards.
            return sqlite3_finalize (statement);
        }
    }

    public static class Bind
    {
        [DllImport (Library.Name)]
        static extern Result sqlite3_clear_bindings (IntPtr statement);

        [DllImport (Library.Name)]
        static extern int sqlite3_bind_parameter_index (IntPtr statement, byte [] name);

        [DllImport (Library.Name)]
        static extern Result sqlite3_bind_null (IntPtr statement, int index);

        [DllImport (Library.Name)]
        static extern Result sqlite3_bind_int (IntPtr statement, int index, int value);

        [DllImport (Library.Name)]
        static extern Result sqlite3_bind_int64 (IntPtr statement, int index, long value);

        [DllImport (Library.Name)]
        static extern Result sqlite3_bind_double (IntPtr statement, int index, double value);

        [DllImport (Library.Name)]
        static extern Result sqlite3_bind_text (IntPtr statement, int index, byte [] value, int nbytes, IntPtr destructor);

        [DllImport (Library.Name)]
        static extern Result sqlite3_bind_blob (IntPtr statement, int index, byte [] value, int nbytes, IntPtr destructor);

        public static Result ClearBindings (IntPtr statement)
        {
            return sqlite3_clear_bindings (statement);
        }

        public static int ParameterIndex (IntPtr statement, string name)
        {
            // The name must include its prefix character (":", "@" or "$"). The result is 1-based,
            // and 0 means no parameter has that name.
            return sqlite3_bind_parameter_index (statement, Library.ToUtf8 (name));
        }

        public static Result Null (IntPtr statement, int index)
        {
            return sqlite3_bind_null (statement, index);
        }

        public static Result Int (IntPtr statement, int index, int value)
        {
            return sqlite3_bind_int (statement, index, value);
        }

        public static Result Int64 (IntPtr statement, int index, long value)
        {
            return sqlite3_bind_int64 (statement, index, value);
        }

        public static Result Double (IntPtr statement, int index, double value)
        {
            return sqlite3_bind_double (statement, index, value);
        }

        public static Result Text (IntPtr statement, int index, string value)
        {
            // No terminator is added here; the length is counted in bytes, not characters, so "é"
            // passes 2. A null string throws from GetBytes, so bind NULL with Null instead.
            var bytes = Encoding.UTF8.GetBytes (value);
            return sqlite3_bind_text (statement, index, bytes, bytes.Length, Library.Transient);
        }

        public static Result Blob (IntPtr statement, int index, byte [] value)
        {
            // A null array throws on value.Length; NULL values go through Null instead.
            return sqlite3_bind_blob (statement, index, value, value.Length, Library.Transient);
        }
    }

    public static class ResultSet
    {
        [DllImport (Library.Name)]
        static extern int sqlite3_column_count (IntPtr statement);

        [DllImport (Library.Name)]
        static extern IntPtr sqlite3_column_name (IntPtr statement, int index);

        [DllImport (Library.Name)]
        static extern int sqlite3_column_type (IntPtr statement, int index);

        [DllImport (Library.Name)]
        static extern IntPtr sqlite3_column_text (IntPtr statement, int index);

        [DllImport (Library.Name)]
        static extern IntPtr sqlite3_column_blob (IntPtr statement, int index);

        [DllImport (Library.Name)]
        static extern int sqlite3_column_bytes (IntPtr statement, int index);

        [DllImport (Library.Name)]
        static extern int sqlite3_column_int (IntPtr statement, int index);

        [DllImport (Library.Name)]
        static extern long sqlite3_column_int64 (IntPtr statement, int index);

        [DllImport (Library.Name)]
        static extern double sqlite3_column_double (IntPtr statement, int index);

        public static int ColumnCount (IntPtr statement)
        {
            // Zero for statements that return no columns.
            return sqlite3_column_count (statement);
        }

        public static string ColumnName (IntPtr statement, int index)
        {
            return Library.FromUtf8 (sqlite3_column_name (statement, index));
        }

        internal static ColumnType ColumnType (IntPtr statement, int index)
        {
            // Casts SQLite's type code for the column of the current row; it is only meaningful
            // after Step has returned a row.
            return (ColumnType) sqlite3_column_type (statement, index);
        }

        public static string ColumnText (IntPtr statement, int index)
        {
            // The text pointer is fetched before the byte count so the count matches the converted
            // text. A NULL column gives a zero pointer and so returns null.
            var text = sqlite3_column_text (statement, index);
            return Library.FromUtf8 (text, text == IntPtr.Zero ? -1 : sqlite3_column_bytes (statement, index));
        }

        public static int ColumnInt (IntPtr statement, int index)
        {
            return sqlite3_column_int (statement, index);
        }

        public static long ColumnInt64 (IntPtr statement, int index)
        {
            return sqlite3_column_int64 (statement, index);
        }

        public static double ColumnDouble (IntPtr statement, int index)
        {
            return sqlite3_column_double (statement, index);
        }

        public static byte [] ColumnBlob (IntPtr statement, int index)
        {
            // The bytes are copied at once because SQLite's pointer is only valid until the next
            // step or reset. A NULL or empty blob returns an empty array, not null.
            var blob = sqlite3_column_blob (statement, index);
            var bytes = new byte [sqlite3_column_bytes (statement, index)];
            if (blob != IntPtr.Zero && bytes.Length > 0)
                Marshal.Copy (blob, bytes, 0, bytes.Length);
            return bytes;
        }
    }

    public static class Function
    {
        /// <summary>
        /// SQLite's code for UTF-8 text, so text arguments reach the callbacks as UTF-8.
        /// </summary>
        const int SQLITE_UTF8 = 1;

        [DllImport (Library.Name)]
        static extern Result sqlite3_create_function_v2 (IntPtr db, byte [] name, int nargs, int encoding, IntPtr userData,
            FunctionCallback func, IntPtr step, IntPtr final, IntPtr destroy);

        [DllImport (Library.Name)]
        static extern IntPtr sqlite3_user_data (IntPtr context);

        [DllImport (Library.Name)]
        static extern IntPtr sqlite3_value_text (IntPtr value);

        [DllImport (Library.Name)]
        static extern int sqlite3_value_bytes (IntPtr value);

        [DllImport (Library.Name)]
        static extern int sqlite3_value_type (IntPtr value);

        [DllImport (Library.Name)]
        static extern long sqlite3_value_int64 (IntPtr value);

        [DllImport (Library.Name)]
        static extern double sqlite3_value_double (IntPtr value);

        // SQLite keeps raw pointers to the callbacks and the user data: both must outlive the connection.
        static readonly List<object> kept_alive = new List<object> ();

        /// <summary>
        /// The delegate is added to kept_alive so the collector cannot reclaim it while SQLite
        /// still holds its pointer. The user data gets a GCHandle whose IntPtr SQLite passes back.
        /// Neither is ever released, so both live for the rest of the process.
        /// </summary>
        public static void Create (IntPtr handle, string name, int nargs, object userData, FunctionCallback callback)
        {
            var user_data = IntPtr.Zero;
            lock (kept_alive) {
                kept_alive.Add (callback);
                if (userData != null)
                    user_data = GCHandle.ToIntPtr (GCHandle.Alloc (userData));
            }
            // With no step, final or destroy callbacks the function is scalar. An nargs of -1
            // accepts any number of arguments.
            var rr = sqlite3_create_function_v2 (handle, Library.ToUtf8 (name), nargs, SQLITE_UTF8, user_data,
                callback, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (rr != Result.Ok)
                throw new SqliteException (handle, rr);
        }

        public static object GetUserData (IntPtr context)
        {
            var user_data = sqlite3_user_data (context);
            // Turns the GCHandle pointer made in Create back into its object; null when the
            // function was created without user data.
            return user_data == IntPtr.Zero ? null : GCHandle.FromIntPtr (user_data).Target;
        }

        public static T GetArgumentValue<T> (IntPtr args, int index)
        {
            // args is a C array of value pointers, so entry index sits at index × pointer size
            // (index 2 on a 64-bit process is at offset 16). The index is not checked against the
            // argument count.
            var value = Marshal.ReadIntPtr (args, index * IntPtr.Size);
            if ((ColumnType) sqlite3_value_type (value) == ColumnType.Null)
                return default (T);
            object result;
            switch (Type.GetTypeCode (typeof (T))) {
                case TypeCode.String:
                    var text = sqlite3_value_text (value);
                    result = Library.FromUtf8 (text, sqlite3_value_bytes (value));
                    break;
                case TypeCode.Double:
                case TypeCode.Single:
                    result = Convert.ChangeType (sqlite3_value_double (value), typeof (T));
                    break;
                default:
                    // Every non-floating type is read as a 64-bit integer and then converted. For
                    // int, a value above int.MaxValue makes ChangeType throw OverflowException;
                    // for a type that is not IConvertible, it throws InvalidCastException.
                    result = Convert.ChangeType (sqlite3_value_int64 (value), typeof (T));
                    break;
            }
            return (T) result;
        }
    }

    public static class ReturnResult
    {
        [DllImport (Library.Name)]
        static extern void sqlite3_result_int (IntPtr context, int value);

        [DllImport (Library.Name)]
        static extern void sqlite3_result_null (IntPtr context);

        /// <summary>
        /// Must be called inside the function callback with the context SQLite passed to it; the
        /// value becomes the SQL result.
        /// </summary>
        public static void Set (IntPtr context, int value)
        {
            sqlite3_result_int (context, value);
        }

        public static void SetNull (IntPtr context)
        {
            sqlite3_result_null (context);
        }
    }
}
