/*
 * Wraps one native statement handle: Read steps it one row at a time, and the GetValue overloads
 * convert the current row's columns through ReadColumn. ReadColumn picks a CLR type from the
 * column's SQL type when none is requested. It then converts by TypeCode, then by a few special
 * types, then by enum underlying type, and finally by a registered FromSqliteText converter.
 * Dispose finalizes the statement once and sets the handle to zero. On a waitable reader it also
 * signals an event, so a thread blocked in WaitUntilDisposed resumes.
 */
using System;
using System.Threading;

namespace Sqlite
{
    public class SqliteDataReader
        : IDisposable
    {
        /// <summary>
        /// IntPtr.Zero means closed; the column and step accessors pass it to native code without
        /// checking it.
        /// </summary>
        IntPtr statement;
        
        /// <summary>
        /// Created only for waitable readers and null otherwise; Dispose sets it and
        /// WaitUntilDisposed consumes it.
        /// </summary>
        ManualResetEvent dispose_wait;
        
        internal SqliteDataReader (SqliteCommand command, IntPtr statement, bool waitable)
        {
            Command = command;
            this.statement = statement;
            
            if (waitable)
                dispose_wait = new ManualResetEvent (false);
        }
        
        public SqliteCommand Command { get; private set; }
        
        public void Dispose ()
        {
            // A second Dispose finds the handle zeroed and does nothing, so the statement is
            // finalized once.
            if (statement != IntPtr.Zero) {
                Native.Statement.Finalize (statement);
                statement = IntPtr.Zero;
                
                // The signal comes after the handle is zeroed, so a woken waiter already sees
                // IsClosed as true.
                if (dispose_wait != null)
                    dispose_wait.Set ();
            }
        }
        
        public void WaitUntilDisposed ()
        {
            // A closed reader that is not waitable returns at once; an open one throws, because
            // nothing would ever signal it.
            if (!IsClosed && dispose_wait == null)
                throw new InvalidOperationException ("reader is not waitable, use SqliteCommand.ExecuteWaitableReader");
            
            if (dispose_wait != null) {
                // Blocks until Dispose signals, then releases the event; later calls see a closed
                // reader with no event and return immediately.
                dispose_wait.WaitOne ();
                dispose_wait.Dispose ();
                dispose_wait = null;
            }
        }
        
        public bool IsClosed {
            get { return statement == IntPtr.Zero; }
        }
        
        public int Count {
            get { return Native.ResultSet.ColumnCount (statement); }
        }
        
        public string GetColumnName (int columnIndex)
        {
            return Native.ResultSet.ColumnName (statement, columnIndex);
        }
        
        public bool Read ()
        {
            // Only the row code gives true; any other code, including the one for the end of
            // results, gives false.
            return Native.Statement.Step (statement) == Result.Row;
        }
        
        public object GetValue (int columnIndex)
        {
            return ReadColumn (statement, columnIndex, null);
        }
        
        public object GetValue (int columnIndex, Type clrType)
        {
            return ReadColumn (statement, columnIndex, clrType);
        }
        
        public T GetValue<T> (int columnIndex)
        {
            // With a concrete T the column's SQL type is not consulted, and the native read chosen
            // for T decides the value.
            return (T) ReadColumn (statement, columnIndex, typeof(T));
        }

        internal static object ReadColumn (IntPtr statement, int index, Type clrType)
        {
            var sqlType = Native.ResultSet.ColumnType (statement, index);
            
            // This mapping applies only when no type, or object, was requested; for example, an
            // Integer column becomes long.
            if (clrType == null || clrType == typeof(object)) {
                switch (sqlType) {
                case ColumnType.Text: clrType = typeof(string); break;
                case ColumnType.Integer: clrType = typeof(long); break;
                case ColumnType.Float: clrType = typeof(double); break;
                case ColumnType.Blob: clrType = typeof(byte[]); break;
                case ColumnType.Null: clrType = null; break;
                }
            }
            
            if (clrType == null)
                return null;
            
            // Narrow integers are cast from a 32-bit read, so in an unchecked context a stored 300
            // read as byte gives 44.
            switch (Type.GetTypeCode (clrType)) {
                case TypeCode.String: return Native.ResultSet.ColumnText (statement, index);
                case TypeCode.SByte: return (sbyte) Native.ResultSet.ColumnInt (statement, index);
                case TypeCode.Byte: return (byte) Native.ResultSet.ColumnInt (statement, index);
                case TypeCode.Int16: return (short) Native.ResultSet.ColumnInt (statement, index);
                case TypeCode.UInt16: return (ushort) Native.ResultSet.ColumnInt (statement, index);
                case TypeCode.Int32: return (int) Native.ResultSet.ColumnInt (statement, index);
                case TypeCode.UInt32: return (uint) Native.ResultSet.ColumnInt (statement, index);
                case TypeCode.Int64: return (long) Native.ResultSet.ColumnInt64 (statement, index);
                // In an unchecked context a stored -1 becomes 18446744073709551615.
                case TypeCode.UInt64: return (ulong) Native.ResultSet.ColumnInt64 (statement, index);
                case TypeCode.Double: return Native.ResultSet.ColumnDouble (statement, index);
                case TypeCode.Single: return (float) Native.ResultSet.ColumnDouble (statement, index);
                case TypeCode.Boolean: return Native.ResultSet.ColumnInt (statement, index) != 0;
                // The integer is taken as DateTime ticks, so 0 gives DateTime.MinValue; TimeSpan
                // below uses the same tick encoding.
                case TypeCode.DateTime: return new DateTime (Native.ResultSet.ColumnInt64 (statement, index));
            }
            
            if (clrType == typeof(TimeSpan))
                return new TimeSpan (Native.ResultSet.ColumnInt64 (statement, index));
            if (clrType == typeof(Guid))
                return Guid.Parse (Native.ResultSet.ColumnText (statement, index));
            if (clrType == typeof(byte[]))
                return Native.ResultSet.ColumnBlob (statement, index);
            if (clrType == typeof(Uri)) {
                var ustr = Native.ResultSet.ColumnText (statement, index);
                // Null or empty text gives null rather than a Uri.
                return string.IsNullOrEmpty (ustr) ? null : new Uri (ustr);
            }
            if (clrType.IsEnum)
                return Enum.ToObject (clrType, ReadColumn (statement, index, Enum.GetUnderlyingType (clrType)));
            SqliteTypeMap columnType;
            // Only a map with a FromSqliteText delegate is used; it receives the requested type
            // and the column read as text.
            if (SqliteTypeConverter.TypeMaps.TryGetValue (clrType, out columnType) && columnType.FromSqliteText != null)
                return columnType.FromSqliteText (clrType, Native.ResultSet.ColumnText (statement, index));
            throw new SqliteException ("ReadColumn: unsupported type: " + clrType.FullName);
        }

    }
}
