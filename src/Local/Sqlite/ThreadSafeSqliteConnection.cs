/*
 * Runs every SQLite command for one database on a single dedicated worker thread, so callers on
 * any thread can share one connection. Open starts that thread, which opens the connection and
 * reports success or failure back through a StartupState before Open returns. Each public Async
 * method wraps a command and its callback in a QueuedSqliteCommandSet, enqueues it under the
 * monitor and signals the worker. The worker drains the queue in batches and runs each set in
 * order, optionally inside an immediate transaction, and delivers results through the callbacks on
 * the worker thread. The synchronous methods wrap the Async ones and block on an event until their
 * callback has run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Hyena;
using Sqlite;

namespace Selbevio.Local.Sqlite
{
    public class ThreadSafeSqliteConnection
    {
        const string TAG = "ThreadSafeSqliteConnection";

        /// <summary>
        /// Kept only so the worker thread can open the connection with them. The connection is
        /// assigned on that thread and is never reassigned afterwards.
        /// </summary>
        string database_path;
        OpenFlags open_flags;
        SqliteConnection connection;

        /// <summary>
        /// Guards command_queue and keeps two Open calls from racing each other.
        /// </summary>
        readonly object monitor = new object();
        /// <summary>
        /// An AutoResetEvent that is set after every enqueue. A signal raised while the worker is
        /// busy stays set, so the worker's next WaitOne returns at once and no queued set is left
        /// waiting.
        /// </summary>
        AutoResetEvent command_queue_signal = new AutoResetEvent(false);
        Queue<QueuedSqliteCommandSet> command_queue = new Queue<QueuedSqliteCommandSet>();

        public ThreadSafeSqliteConnection(string databasePath,
            OpenFlags openFlags = OpenFlags.ReadWrite | OpenFlags.Create)
        {
            database_path = databasePath;
            open_flags = openFlags;
        }

        /// <summary>
        /// Blocks until the worker thread has either opened the connection or failed. A failure is
        /// rethrown here, and that worker thread has then already ended. A second call after a
        /// successful open throws InvalidOperationException.
        /// </summary>
        public void Open()
        {
            lock (monitor) {
                if (connection != null) {
                    throw new InvalidOperationException ("Connection already opened");
                }

                var state = new StartupState ();

                var thread = new Thread (CommandQueueProcessingThread) {
                    Name = TAG
                };

                thread.Start (state);

                state.Wait.WaitOne ();

                if (state.Exception != null) {
                    throw state.Exception;
                }
            }
        }

        void CommandQueueProcessingThread (object state)
        {
            StartupState startup_state = (StartupState)state;

            try {
                // The connection is created on the worker thread, so all use of it through queued
                // commands stays on that one thread.
                connection = new SqliteConnection (database_path, open_flags);
                // Under SQLite's busy timeout semantics, a locked database is retried for up to
                // half a second before the statement fails as busy.
                connection.BusyTimeout = TimeSpan.FromSeconds(0.5);
            } catch (Exception e) {
                startup_state.Exception = e;
            }

            // Signalled whether or not the open succeeded, so Open never waits forever. Any
            // exception has already been stored before this line.
            startup_state.Wait.Set ();

            if (connection == null || startup_state.Exception != null) {
                return;
            }

            // The loop never exits, so the thread lives as long as the process. Each pass moves
            // everything queued so far into a local queue while holding the lock, then runs that
            // batch without the lock so callers can keep enqueuing.
            while (true) {
                Queue<QueuedSqliteCommandSet> commands = null;

                lock (monitor) {
                    while (command_queue.Count > 0) {
                        if (commands == null) {
                            commands = new Queue<QueuedSqliteCommandSet> ();
                        }
                        commands.Enqueue (command_queue.Dequeue ());
                    }
                }

                if (commands != null) {
                    while (commands.Count > 0) {
                        ExecuteCommand (commands.Dequeue ());
                    }
                }

                command_queue_signal.WaitOne ();
            }
        }

        /// <summary>
        /// Runs one command set. A NonQuery or Scalar failure is first passed to the callback and
        /// then rethrown, so the outer catch logs the SQL and rolls back an open transaction. A
        /// Reader failure is reported but not rethrown, so a transaction still commits afterwards.
        /// </summary>
        void ExecuteCommand (QueuedSqliteCommandSet commandSet)
        {
            SqliteCommand command = null;

            try {
                if (commandSet.RunInTransaction) {
                    connection.BeginTransaction (TransactionType.Immediate);
                }

                foreach (var item in commandSet.YieldAllCommands ()) {
                    // Tracked so the log can show which command failed. It stays null if
                    // BeginTransaction itself throws.
                    command = item;
                    switch (commandSet.ExecutionMode) {
                    case SqliteExecutionMode.NonQuery:
                        try {
                            commandSet.NonQueryCallback (item.ExecuteNonQuery (), null);
                        } catch (Exception e) {
                            commandSet.NonQueryCallback (0, e);
                            throw;
                        }
                        break;
                    case SqliteExecutionMode.Scalar:
                        try {
                            commandSet.ScalarCallback (item.ExecuteScalar (commandSet.ScalarResultType), null);
                        } catch (Exception e) {
                            commandSet.ScalarCallback (null, e);
                            throw;
                        }
                        break;
                    case SqliteExecutionMode.Reader:
                        try {
                            var reader = item.ExecuteWaitableReader ();
                            commandSet.ReaderCallback (reader, null);
                            try {
                                // The worker blocks here until the callback's side disposes the
                                // reader. A reader that is never disposed stalls every later
                                // queued command.
                                reader.WaitUntilDisposed ();
                            }
                            catch (ObjectDisposedException e) {
                                Log.Error(TAG, e, "unable to wait on reader");
                            }
                        } catch (Exception e) {
                            commandSet.ReaderCallback (null, e);
                        }
                        break;
                    }
                }

                // Commits whenever the connection reports an open transaction, not only when this
                // set began one.
                if (connection.IsInTransaction) {
                    connection.Commit ();
                }
            } catch (Exception e) {
                var sql = "transaction error, no current command executing";

                if (command != null) {
                    sql = command.CommandText;
                }

                Log.Error (TAG, e, "Exception when executing a queued SQLite command: {0}", sql);

                if (connection.IsInTransaction) {
                    Log.Warning (TAG, "Rolling back SQLite transaction");
                    connection.Rollback ();
                }
            }
        }

        /// <summary>
        /// Uses the connection directly on the calling thread. It is only usable after Open has
        /// succeeded, because connection is null until the worker assigns it.
        /// </summary>
        public SqliteCommand CreateCommand (string sql, IDictionary<string, object> parameters = null)
        {
            return connection.CreateCommand (sql, parameters);
        }

        public void AsyncExecuteReader (SqliteCommand command, Action<SqliteDataReader, Exception> callback, bool executeInTransaction = false)
        {
            lock (monitor) {
                command_queue.Enqueue (new QueuedSqliteCommandSet () {
                    SingleCommand = command,
                    ExecutionMode = SqliteExecutionMode.Reader,
                    RunInTransaction = executeInTransaction,
                    ReaderCallback = callback
                });
                command_queue_signal.Set ();
            }
        }

        /// <summary>
        /// Returns an event that is set once the callback has finished and the reader has been
        /// disposed. That dispose releases the worker from WaitUntilDisposed. If the callback
        /// throws, it is called again with a null reader and that exception. The caller owns the
        /// returned event.
        /// </summary>
        public ManualResetEvent ExecuteReader (SqliteCommand command, Action<SqliteDataReader, Exception> callback,
            bool executeInTransaction = false)
        {
            var wait = new ManualResetEvent(false);
            AsyncExecuteReader(command, (reader, e) => {
                try {
                    try {
                        if (e != null) {
                            callback(null, e);
                        } else if (reader != null) {
                            try {
                                callback(reader, null);
                            } finally {
                                try {
                                    reader.Dispose();
                                } catch(ObjectDisposedException dispose_error) {
                                    Log.Error(TAG, dispose_error, "unable to signal reader waiter (1)");
                                }
                            }
                        }
                    } catch (Exception callback_error) {
                        callback(null, callback_error);
                    }
                } finally {
                    try {
                        wait.Set();
                    }
                    catch (ObjectDisposedException signal_error) {
                        Log.Error(TAG, signal_error, "unable to signal reader waiter (2)");
                    }
                }
            }, executeInTransaction);
            return wait;
        }

        /// <summary>
        /// Blocks the calling thread until the worker has run the command. Because the wait depends
        /// on the worker, calling this from inside another callback, which runs on the worker
        /// thread, would wait forever. Returns -1 only if the callback never assigns a result. On
        /// failure the exception is rethrown here.
        /// </summary>
        public int ExecuteNonQuery (SqliteCommand command, bool executeInTransaction = false)
        {
            var rows_affected = -1;
            Exception exception = null;
			using var wait = new ManualResetEvent(false);

			AsyncExecuteNonQuery (command, (result, e) => {
				rows_affected = result;
                exception = e;
		        wait.Set();
			}, executeInTransaction);
		
            wait.WaitOne ();

            if (exception != null) {
                throw exception;
            }
			
			return rows_affected;
        }

        public void AsyncExecuteNonQuery (SqliteCommand command, Action<int, Exception> callback,
            bool executeInTransaction = false)
        {
            lock (monitor) {
                command_queue.Enqueue (new QueuedSqliteCommandSet () {
                    SingleCommand = command,
                    ExecutionMode = SqliteExecutionMode.NonQuery,
                    RunInTransaction = executeInTransaction,
                    NonQueryCallback = callback
                });
                command_queue_signal.Set ();
            }
        }

        /// <summary>
        /// A null scalar becomes default(T). For example, T of int with no result returns 0. Errors
        /// are rethrown on the caller's thread.
        /// </summary>
        public T ExecuteScalar<T> (SqliteCommand command, bool executeInTransaction = false)
        {
            var scalar = default(T);
            Exception exception = null;
			using var wait = new ManualResetEvent(false);

			AsyncExecuteScalar<T> (command, (result, e) => {
				exception = e;
                scalar = result;
		        wait.Set();
			}, executeInTransaction);
		
            wait.WaitOne ();

            if (exception != null) {
                throw exception;
            }
			
			return scalar;
        }

        public void AsyncExecuteScalar<T> (SqliteCommand command, Action<T, Exception> callback,
            bool executeInTransaction = false)
        {
            lock (monitor) {
                command_queue.Enqueue (new QueuedSqliteCommandSet () {
                    SingleCommand = command,
                    ExecutionMode = SqliteExecutionMode.Scalar,
                    RunInTransaction = executeInTransaction,
                    ScalarResultType = typeof(T),
                    ScalarCallback = (result, e) =>
                        callback (result == null ? default(T) : (T)result, e)
                });

                command_queue_signal.Set ();
            }
        }

        /// <summary>
        /// Exceptions still throw. A false return therefore means only that the scalar was null or
        /// DBNull, for example a query that matched no rows. In that case result is default(T).
        /// </summary>
        public bool TryExecuteScalar<T> (SqliteCommand command, out T result, bool executeInTransaction = false)
        {
            var out_result = default(T);
            var result_success = false;
            Exception exception = null;
            using var wait = new ManualResetEvent(false);

            AsyncTryExecuteScalar<T> (command, (success, scalar, e) =>
            {
                exception = e;
                result_success = success;
                out_result = scalar;
                wait.Set();
            }, executeInTransaction);

            wait.WaitOne ();

            if (exception != null) {
                throw exception;
            }

            result = out_result;

            return result_success;
        }

        public void AsyncTryExecuteScalar<T> (SqliteCommand command, Action<bool, T, Exception> callback,
            bool executeInTransaction = false)
        {
            lock (monitor) {
                command_queue.Enqueue (new QueuedSqliteCommandSet () {
                    SingleCommand = command,
                    ExecutionMode = SqliteExecutionMode.Scalar,
                    RunInTransaction = executeInTransaction,
                    ScalarResultType = typeof(T),
                    ScalarCallback = (result, e) =>
                    {
                        // DBNull is tested before the cast, so a SQL NULL reports false instead of
                        // being cast to T.
                        if (result == null || Convert.IsDBNull (result) || e != null)
                            callback (false, default(T), e);
                        else
                            callback (true, (T)result, null);
                    }
                });

                command_queue_signal.Set ();
            }
        }

        /// <summary>
        /// A struct, so each enqueue stores its own copy. Only the callback matching ExecutionMode
        /// is invoked.
        /// </summary>
        struct QueuedSqliteCommandSet
        {
            public bool RunInTransaction;
            public SqliteCommand SingleCommand;
            public IEnumerable<SqliteCommand> Commands;
            public SqliteExecutionMode ExecutionMode;
            public Type ScalarResultType;
            public Action<int, Exception> NonQueryCallback;
            public Action<object, Exception> ScalarCallback;
            public Action<SqliteDataReader, Exception> ReaderCallback;

            /// <summary>
            /// SingleCommand takes precedence. Commands is enumerated only when SingleCommand is
            /// null, which lets one set describe either a single command or a sequence run under
            /// one transaction.
            /// </summary>
            public IEnumerable<SqliteCommand> YieldAllCommands ()
            {
                if (SingleCommand != null) {
                    yield return SingleCommand;
                    yield break;
                }

                foreach (var item in Commands) {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// A hand-off between Open and the worker thread. Exception is written before Wait is set
        /// and read only after Open's WaitOne returns.
        /// </summary>
        class StartupState
        {
            public Exception Exception;
            public ManualResetEvent Wait = new ManualResetEvent (false);
        }

        enum SqliteExecutionMode
        {
            Scalar,
            Reader,
            NonQuery
        }
    }
}
