/*
 * Wraps one SQL text and its named parameters, and runs them through native SQLite calls. Every
 * execute path starts with PrepareAndBind: Prepare either compiles the text or, for a prepared
 * command, clears and resets the cached statement, and Bind then looks up each dictionary key in
 * the statement and binds its value by CLR type. ExecuteNonQuery and ExecuteScalar step once and
 * then finalize, while the reader methods hand the statement to SqliteDataReader. A prepared
 * command keeps its statement until Dispose, and an unprepared one finalizes it after each scalar
 * or non-query call.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace Sqlite
{
    public sealed class SqliteCommand
        : IDisposable
    {
        SqliteConnection connection;
        /// <summary>
        /// Cached native statement, filled only when IsPrepared; it is zero before the first
        /// Prepare and again after Dispose.
        /// </summary>
        IntPtr prepared_statement;
        
        public SqliteCommand (SqliteConnection connection, bool isPrepared, string commandText, IDictionary<string, object> parameters = null)
        {
            this.connection = connection;
            CommandText = commandText;
            IsPrepared = isPrepared;
            Parameters = parameters;
        }
        
        /// <summary>
        /// Static and shared by every command; Prepare updates it only when it compiles text, not
        /// when it reuses a cached statement.
        /// </summary>
        public static string LastExecutedCommandText { get; private set; }
        
        public string CommandText {
            get; set;
        }
        
        public IDictionary<string, object> Parameters {
            get; set;
        }
        public bool IsPrepared { get; private set; }

        
        public override string ToString ()
        {
            StringBuilder b = new StringBuilder ();
            b.AppendFormat ("CommandText=[{0}]", CommandText);
            if (Parameters != null) {
                b.Append (", Parameters=[");
                bool comma = false;
                foreach (var p in Parameters) {
                    b.AppendFormat ("{0}:'{1}', ", p.Key, p.Value);
                    comma = true;
                }
                // Removes the trailing ", " after the last pair, so {a=1} gives
                // "CommandText=[...], Parameters=[a:'1']".
                if (comma)
                    b.Length -= 2;
                b.Append (']');
            }
            return b.ToString ();
        }

        public void Dispose ()
        {
            // Only a prepared command holds a statement here; unprepared commands finalize theirs
            // inside each execute call.
            if (IsPrepared && prepared_statement != IntPtr.Zero) {
                Native.Statement.Finalize (prepared_statement);
                prepared_statement = IntPtr.Zero;
            }
        }

        
        public int ExecuteNonQuery ()
        {
            var st = PrepareAndBind ();
            var rr = Native.Statement.Step (st);
            // Finalizing before the assertion releases the statement even when the step failed and
            // Assert throws; for a prepared command this is a no-op.
            Finalize (st);
            
            // A single step must end in Done, so a statement that yields a row fails here; Changes
            // then reports the rows modified by the connection's latest statement.
            connection.Assert (Result.Done, rr);
            
            return Native.Connection.Changes (connection.handle);
        }
        
        public T ExecuteScalar<T> ()
        {
            var ret = ExecuteScalar (typeof (T));
            // A null result becomes default(T), for example 0 for int.
            return (T) (ret == null ? default(T) : ret);
        }
        
        public object ExecuteScalar (Type resultType = null)
        {
            var st = PrepareAndBind ();
            var rr = Native.Statement.Step (st);
            
            try {
                // Only column 0 of the first row is read; the extended code is reduced to its base
                // value before comparing it with Row.
                if (ExtendedResult.ToBaseResult (rr) == Result.Row)
                    return SqliteDataReader.ReadColumn (st, 0, resultType);
                
                // Done with no row returns null; any other code is asserted against Row so the
                // error names Row as the expected result.
                if (rr != Result.Done)
                    connection.Assert (Result.Row, rr);
                return null;
            }
            finally {
                // Runs even when ReadColumn throws, so an unprepared statement is never left open.
                Finalize (st);
            }
        }

        public SqliteDataReader ExecuteReader ()
        {
            return new SqliteDataReader (this, PrepareAndBind (), false);
        }

        public SqliteDataReader ExecuteWaitableReader ()
        {
            return new SqliteDataReader (this, PrepareAndBind (), true);
        }

        void Finalize (IntPtr statement)
        {
            // The cached statement of a prepared command is kept for reuse, and only statements
            // compiled per call are finalized.
            if (!IsPrepared && statement != prepared_statement)
                Native.Statement.Finalize (statement);
        }
        
        IntPtr Prepare ()
        {
            // On reuse, ClearBindings resets every parameter to NULL and Reset rewinds the
            // statement so it can be stepped again.
            if (IsPrepared && prepared_statement != IntPtr.Zero) {
                Native.Bind.ClearBindings (prepared_statement);
                connection.AssertOk (Native.Statement.Reset (prepared_statement));
                connection.OnCommandPrepared (this);
                return prepared_statement;
            }
            
            // Recorded before compiling, so an exception raised by a failed Prepare reports this
            // text.
            LastExecutedCommandText = CommandText;
            var statement = Native.Statement.Prepare (connection.handle, CommandText);
            if (IsPrepared)
                prepared_statement = statement;
            connection.OnCommandPrepared (this);
            return statement;
        }
        
        IntPtr PrepareAndBind ()
        {
            var st = Prepare ();
            if (Parameters == null)
                return st;
            
            Bind (st);
            
            return st;
        }
        
        void Bind (IntPtr statement)
        {
            foreach (var p in Parameters) {
                // SQLite parameter indexes are 1-based and 0 means not found; key "TrackId" is
                // tried as ":TrackId", then "@TrackId", then "$TrackId".
                int index = 0;
                foreach (var c in new char [] {':', '@', '$'}) {
                    index = Native.Bind.ParameterIndex (statement, c + p.Key);
                    if (index > 0)
                        break;
                }
                // A key with no match in the statement throws, while statement parameters missing
                // from the dictionary stay unbound.
                if (index <= 0)
                    throw new SqliteException ("Could not locate named parameter '{0}' in statement: '{1}'", p.Key, CommandText);
                
                Bind (statement, index, p.Value);
            }
        }
    
        void Bind (IntPtr statement, int index, object value)
        {
            Result rr = Result.Ok;
            var type = value == null ? null : value.GetType ();
            
            // The checks run in order. A uint or ulong is cast to a signed value, so uint.MaxValue
            // binds as -1. DateTime and TimeSpan bind their Ticks, and bool binds as 0 or 1. An
            // enum is converted to its underlying type and bound again recursively, so an enum
            // value 3 binds as the integer 3.
            if (value == null)
                rr = Native.Bind.Null (statement, index);
            else if (value is string)
                rr = Native.Bind.Text (statement, index, (string) value);
            else if (value is sbyte)
                rr = Native.Bind.Int (statement, index, (sbyte) value);
            else if (value is byte)
                rr = Native.Bind.Int (statement, index, (byte) value);
            else if (value is short)
                rr = Native.Bind.Int (statement, index, (short) value);
            else if (value is ushort)
                rr = Native.Bind.Int (statement, index, (ushort) value);
            else if (value is int)
                rr = Native.Bind.Int (statement, index, (int) value);
            else if (value is uint)
                rr = Native.Bind.Int (statement, index, (int) (uint) value);
            else if (value is long)
                rr = Native.Bind.Int64 (statement, index, (long) value);
            else if (value is ulong)
                rr = Native.Bind.Int64 (statement, index, (long) (ulong) value);
            else if (value is double)
                rr = Native.Bind.Double (statement, index, (double) value);
            else if (value is float)
                rr = Native.Bind.Double (statement, index, (float) value);
            else if (value is bool)
                rr = Native.Bind.Int (statement, index, (bool) value == false ? 0 : 1);
            else if (value is Guid)
                rr = Native.Bind.Text (statement, index, ((Guid) value).ToString ());
            else if (value is DateTime)
                rr = Native.Bind.Int64 (statement, index, ((DateTime) value).Ticks);
            else if (value is TimeSpan)
                rr = Native.Bind.Int64 (statement, index, ((TimeSpan) value).Ticks);
            else if (value is byte[])
                rr = Native.Bind.Blob (statement, index, (byte[]) value);
            else if (value is Uri)
                rr = Native.Bind.Text (statement, index, ((Uri) value).OriginalString);
            else if (type.IsEnum)
                Bind (statement, index, Convert.ChangeType (value, Enum.GetUnderlyingType (type)));
            else {
                // This is the last resort: a type registered with a ToSqliteText converter is
                // bound as text, and an unregistered type throws, as does a built-in entry that
                // only sets ColumnType.
                SqliteTypeMap columnType;
                if (SqliteTypeConverter.TypeMaps.TryGetValue (type, out columnType) && columnType.ToSqliteText != null)
                    rr = Native.Bind.Text (statement, index, columnType.ToSqliteText (value));
                else
                    throw new SqliteException ("Bind: unsupported type: {0} (value is '{1}')", type.FullName, value);
            }
            
            // For the enum branch rr is still Ok here, because the recursive call has already
            // asserted its own result.
            connection.AssertOk (rr);
        }
    }
}
