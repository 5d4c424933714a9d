/*
 * Formats SQLite failures into exception messages. Every constructor except the plain
 * format-string one appends LastSql. Result is set only by the constructors that take a code, and
 * ExpectedResult only by the three-argument one.
 */
using System;

namespace Sqlite
{
    public sealed class SqliteException 
        : Exception
    {       
        /// <summary>
        /// The message goes through string.Format, so any literal braces in it must be doubled.
        /// </summary>
        internal SqliteException (string message, params object [] args)
            : base (string.Format (message, args))
        {   
        }
        
        internal SqliteException (SqliteConnection connection)
            : base (string.Format ("SQLite error: {0} {1}", connection.LastErrorMessage, LastSql))
        {
        }
        
        internal SqliteException (Result result)
            : base (string.Format ("SQLite error: {0} ({1}) {2}", result, (int) result, LastSql))
        {
            Result = result;
        }

        internal SqliteException (SqliteConnection connection, Result result)
            : base (string.Format ("SQLite error: {0} ({1}): {2} {3}", result, (int) result, connection.LastErrorMessage, LastSql))
        {
            Result = result;
        }
        
        internal SqliteException (IntPtr sqliteHandle, Result result)
            : base (string.Format ("SQLite error: {0} ({1}): {2} {3}", result, (int) result, Native.Connection.ErrorMessage (sqliteHandle), LastSql))
        {
            Result = result;
        }
        
        internal SqliteException (SqliteConnection connection, Result expectedResult, Result result)
            : base (string.Format ("SQLite error: {0} ({1}), expected {2} ({3}): {4} {5}", result, (int) result, expectedResult, (int) expectedResult, connection.LastErrorMessage, LastSql))
        {
            Result = result;
            ExpectedResult = expectedResult;
        }
        
        public Result? Result { get; private set; }
        public Result? ExpectedResult { get; private set; }
        
        /// <summary>
        /// This reflects the most recently compiled command in the process, which may not be the
        /// one that failed, because reusing a prepared statement never updates it.
        /// </summary>
        static string LastSql {
            get { return string.Format ("(Last SQL: [{0}])", SqliteCommand.LastExecutedCommandText); }
        }
    }
}
