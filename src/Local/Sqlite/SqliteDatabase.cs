/*
 * Opens an SQLite connection, either at a given path or at a file name resolved through a
 * FileStorage once that storage becomes available. Before any instance exists, the static
 * constructor registers TEXT column mappings for ObjectType, ObjectKey and ObjectKey arrays with
 * SqliteTypeConverter. A writable connection must switch to WAL journal mode; if it cannot, it is
 * disposed and an exception is thrown. Subclasses get OnOpened after a successful open and reach
 * the connection through Connection.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;

using Android.Content;

using Hyena;

using Selbevio.Data;

using Sqlite;

using SqliteException = Sqlite.SqliteException;

namespace Selbevio.Local.Sqlite
{
	public abstract class SqliteDatabase
	{
		private const string TAG = "SqliteDatabase";

		SqliteConnection connection;

		public abstract bool IsAvailable { get; }
		protected abstract void OnOpened ();

		public SqliteDatabase (string databasePath, bool readOnly)
		{
			if (databasePath == null) throw new ArgumentNullException ("databasePath");

			IsReadOnly = readOnly;
			DatabasePath = databasePath;
		}

		public SqliteDatabase (FileStorage fileStore, string databaseFileName, bool readOnly)
		{
			IsReadOnly = readOnly;
			FileStorage = fileStore;
			// Only the file name part is kept here; CoreOpen turns it into a full path through
			// FileStorage.GetPath.
			DatabasePath = Path.GetFileName (databaseFileName);
		}

		static SqliteDatabase ()
		{
			SqliteTypeConverter.RegisterSqliteColumnType (typeof (ObjectType), new SqliteTypeMap {
				ColumnType = "TEXT",
				ToSqliteText = value => (string)(ObjectType)value,
				FromSqliteText = (type, value) => (ObjectType)value,
			});

			SqliteTypeConverter.RegisterSqliteColumnType (typeof (ObjectKey), new SqliteTypeMap {
				ColumnType = "TEXT",
				ToSqliteText = value => (string)(ObjectKey)value,
				FromSqliteText = (type, value) => StringToObjectKey (value),
			});

			// Arrays are stored as comma-joined keys. Null or empty text reads back as null rather
			// than an empty array, and "a,b" yields two keys.
			SqliteTypeConverter.RegisterSqliteColumnType (typeof (ObjectKey[]), new SqliteTypeMap {
				ColumnType = "TEXT",
				ToSqliteText = value => string.Join (",", (ObjectKey[])value),
				FromSqliteText = (type, value) =>
					!string.IsNullOrEmpty (value) ? value.Split (',').Select (key => StringToObjectKey (key)).ToArray () : null,
			});
		}

		private static ObjectKey StringToObjectKey (string value)
		{
			// Null, empty or whitespace-only text maps to ObjectKey.Empty instead of constructing
			// a key.
			if (string.IsNullOrWhiteSpace (value)) {
				return ObjectKey.Empty;
			}
			
			return new ObjectKey (value);
		}

		public bool IsReadOnly { get; private set; }
		
		protected SqliteConnection Connection {
			get {
				if (connection == null) {
					throw new InvalidOperationException ("Connection not established. Call Open() first.");
				}

				return connection; 
			}
		}

		protected string DatabasePath { get; private set; }
		protected FileStorage FileStorage { get; private set; }
		
		/// <summary>
		/// When storage is not yet available, this returns without a connection. The handler opens
		/// on the first StateChanged that finds the storage available and then unsubscribes itself.
		/// </summary>
		public void Open ()
		{
			if (FileStorage == null || FileStorage.IsAvailable) {
				CoreOpen ();
			} else if (FileStorage != null) {
				EventHandler handler = null;
				handler = (o, e) => {
					if (!FileStorage.IsAvailable) {
						return;
					}
					
					// Keeps a later storage event from opening a second connection.
					if (connection == null) {
						CoreOpen ();
					}
					
					FileStorage.StateChanged -= handler;
				};

				FileStorage.StateChanged += handler;
			}
		}

		private void CoreOpen ()
		{
			if (FileStorage != null) {
				if (!FileStorage.IsAvailable) {
					throw new IOException ("FileStore is not available yet");
				}

				// Overwrites DatabasePath with the resolved full path, so the relative name is
				// resolved only at this point.
				DatabasePath = FileStorage.GetPath (DatabasePath);
			}
			
			var open_flags = IsReadOnly
				? OpenFlags.ReadOnly
				: OpenFlags.ReadWrite | OpenFlags.Create;
			
			connection = new SqliteConnection (DatabasePath, open_flags);
			// A locked database is retried for up to four seconds before a busy error is raised.
			connection.BusyTimeout = TimeSpan.FromSeconds (4);

			// SQLite encodes its version as major*1000000 + minor*1000 + patch, so 3007000 is
			// 3.7.0, the first release with WAL.
			if (global::Sqlite.Native.Core.VersionNumber < 3007000) {
				Log.Wtf (TAG, "Not enabling WAL journal mode because SQLite is too old ({0}). Throwing an exception because Selbevio requires WAL.",
				         global::Sqlite.Native.Core.VersionNumber);
				connection.Dispose ();
				throw new InvalidOperationException ("Bailing because SQLite WAL is required (3.7+)");
			} else if ((open_flags & OpenFlags.ReadOnly) != 0) {
				Log.Info (TAG, "Not enabling WAL journal mode because of read-only connection");
			} else {
				try {
					connection.JournalMode = JournalMode.Wal;
					Log.Info (TAG, "WAL journal mode enabled");
				} catch (SqliteException e) {
					Log.Error (TAG, e, "Unable to enable WAL journaling on a non-readonly database");
					// The connection is disposed, the exception propagates and OnOpened is not
					// called.
					connection.Dispose ();
					throw;
				}
			}
			
			OnOpened ();
		}
	}
}
