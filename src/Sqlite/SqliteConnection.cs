using System;
using System.Collections.Generic;

namespace Sqlite
{
    public sealed class  SqliteConnection
        : SqliteDisposable
    {       
        readonly object monitor = new object ();
        
        /// <summary>
        /// The getter returns this cached copy and never asks the native connection, so it reads
        /// Zero until the setter has run.
        /// </summary>
        TimeSpan busy_timeout = TimeSpan.Zero;
        
        public SqliteConnection(string databasePath, OpenFlags openFlags = (OpenFlags.ReadWrite | OpenFlags.Create))
        {
            handle = Native.Connection.Open (databasePath, openFlags);
        }
        
        public event Action<SqliteCommand> CommandPrepared;
        
        public bool IsInTransaction { get; private set; }
        
        public string LastErrorMessage {
            get {
                return Native.Connection.ErrorMessage (this.handle);
            }
        }
        
        public TimeSpan BusyTimeout {
            get {
                return busy_timeout;
            }
            set {
                // The native call comes first, so if it throws, the cached value keeps its old
                // setting.
                Native.Connection.SetBusyTimeout (this.handle, value);
                busy_timeout = value;
            }
        }
        
        internal void OnCommandPrepared (SqliteCommand command)
        {
            // Copying to a local means a handler removed between the null check and the call
            // cannot leave a null to invoke.
            var h = CommandPrepared;
            if (h != null)
                h (command);
        }
        
        protected override void DisposeHandle ()
        {
            Native.Connection.Close (this.handle);
        }

        public SqliteCommand CreateCommand (string sql, IDictionary<string, object> parameters = null)
        {
            return new SqliteCommand (this, false, sql, parameters);
        }
        
        /// <summary>
        /// namedParameters alternates names and values; when it is null or empty, the command gets
        /// no parameter set at all.
        /// </summary>
        public SqliteCommand CreateCommand (string sql, params object [] namedParameters)
        {
            SqliteParameters prms = null;
            if (namedParameters != null && namedParameters.Length > 0)
                prms = new SqliteParameters (namedParameters);
            return new SqliteCommand (this, false, sql, prms);
        }

        public SqliteCommand CreatePreparedCommand (string sql, IDictionary<string, object> parameters = null)
        {
            return new SqliteCommand (this, true, sql, parameters);
        }

        public SqliteCommand CreatePreparedCommand (string sql, params object [] namedParameters)
        {
            SqliteParameters prms = null;
            if (namedParameters != null && namedParameters.Length > 0)
                prms = new SqliteParameters (namedParameters);
            return new SqliteCommand (this, true, sql, prms);
        }
        
        internal void AssertOk (Result result)
        {
            Assert (Result.Ok, result);
        }
        
        /// <summary>
        /// The exception carries both the expected and the actual code, for example Ok and Busy.
        /// </summary>
        internal void Assert (Result expectedResult, Result result)
        {
            if (expectedResult != result)
                throw new SqliteException (this, expectedResult, result);
        }
        
        public void RunInTransaction (Action runningInTransactionCallback)
        {
            RunInTransaction (TransactionType.Deferred, runningInTransactionCallback);
        }
        
        public void RunInTransaction (TransactionType transactionType, Action runningInTransactionCallback)
        {
            if (runningInTransactionCallback == null)
                throw new ArgumentNullException ("runningInTransactionCallback");
            // a run inside another's transaction leaves the commit or rollback to the outer run; whether this run
            // begins one is decided under the lock that begins it, so that no run begins a transaction it leaves open
            bool outer = false;
            try {
                lock (monitor) {
                    outer = !IsInTransaction;
                    BeginTransaction(transactionType);
                }
                // The callback runs outside the lock, so other threads may begin, commit or roll
                // back on this connection while it runs.
                runningInTransactionCallback();
                if (outer)
                    Commit();
            } catch {
                // An inner run rethrows without rolling back, which leaves the transaction open
                // for the outer run to roll back when the exception reaches it.
                if (outer)
                    Rollback();
                throw;
            } 
        }
        
        public void BeginTransaction (TransactionType transactionType = TransactionType.Deferred)
        {
            lock (monitor) {
                if (!IsInTransaction) {
                    // The enum name is uppercased into the statement, so TransactionType.Deferred
                    // gives "BEGIN DEFERRED TRANSACTION".
                    CreateCommand ("BEGIN " + transactionType.ToString ().ToUpper() + " TRANSACTION").ExecuteNonQuery ();
                    IsInTransaction = true;
                }
            }
        }
        
        public void Commit ()
        {
            lock (monitor) {
                if (IsInTransaction) {
                    CreateCommand ("COMMIT").ExecuteNonQuery ();
                    // The flag is cleared only after COMMIT returns; if it throws, IsInTransaction
                    // stays true.
                    IsInTransaction = false;
                }
            }
        }
        
        public void Rollback ()
        {
            lock (monitor) {
                if (IsInTransaction) {
                    CreateCommand ("ROLLBACK").ExecuteNonQuery ();
                    IsInTransaction = false;
                }
            }
        }
        
        public JournalMode JournalMode {
            get {
                string journalMode;
                
                lock (monitor) {
                    journalMode = CreateCommand ("PRAGMA journal_mode").ExecuteScalar<string> ();
                }
                
                // The parse ignores case, so the lowercase name SQLite returns still matches an
                // enum member; a name with no matching member makes Enum.Parse throw
                // ArgumentException.
                return (JournalMode) Enum.Parse (typeof(JournalMode), journalMode, true);
            }
            set {
                lock (monitor) {
                    var requestMode = value.ToString();
                    var currentMode = CreateCommand ("PRAGMA journal_mode=" + requestMode).ExecuteScalar<string> ();
                        
                    if (!string.Equals (requestMode, currentMode, StringComparison.OrdinalIgnoreCase))
                        throw new SqliteException ("unable to set journal_mode to '{0}'; journal_mode is currently set to '{1}'", requestMode, currentMode);
                }
            }
        }
    }
}
