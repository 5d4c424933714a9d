/*
 * Persists named settings in a SQLite table of name, CLR type name and value, with an optional
 * in-memory cache in front of reads. OnOpened prepares the table on writable databases, runs the
 * migration hook and only then marks the instance available and raises Reloaded. Reads resolve the
 * stored type name back to a Type and convert the value, while writes record the runtime type,
 * replace the row and raise PropertyChanged on the main thread.
 */
using Sqlite;

using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

using Hyena;

using Selbevio.Net;

namespace Selbevio.Local.Sqlite
{
    public partial class SqliteSettings : SqliteDatabase, INotifyPropertyChanged, ISettings
    {
        const string TAG = "SqliteSettings";

        /// <summary>
        /// Null when caching is turned off; every access checks for that and locks the dictionary
        /// itself.
        /// </summary>
        Dictionary<string, object> cache;
        bool is_available;

        public SqliteSettings (string databasePath, bool readOnly, bool useCache = true) : base (databasePath, readOnly)
        {
            if (useCache)
            {
                this.cache = new Dictionary<string, object> ();
            }
        }

        public event EventHandler Reloaded;
        public event PropertyChangedEventHandler PropertyChanged;

        public sealed override bool IsAvailable {
            get { return is_available; }
        }

        protected sealed override void OnOpened()
        {
            // Read-only databases skip table creation and migration, so reads there depend on the
            // table already existing.
            if (IsReadOnly) {
                is_available = true;
                OnReloaded();
                return;
            }

            Connection.RunInTransaction (delegate {
                Connection.CreateCommand (@"
                CREATE TABLE IF NOT EXISTS Settings (
                    Name TEXT NOT NULL UNIQUE,
                    ClrType TEXT NOT NULL,
                    Value TEXT NULL
                );").ExecuteNonQuery ();
            });

            // Runs after the table exists and before IsAvailable turns true and Reloaded fires, so
            // overrides can rewrite rows before listeners react.
            OnMigrateSettings ();

            is_available = true;
            OnReloaded ();
        }

        protected virtual void OnMigrateSettings ()
        {
        }

        private void OnReloaded()
        {
            ThreadAssist.ProxyToMain(() =>
            {
                var handler = Reloaded;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            });
        }

        void OnPropertyChanged (string property)
        {
            ThreadAssist.ProxyToMain (() => {
                var handler = PropertyChanged;
                if (handler != null) {
                    handler (this, new PropertyChangedEventArgs (property));
                }
            });
        }

        /// <summary>
        /// Returns false when the instance was built without a cache.
        /// </summary>
        public bool InvalidateCache()
        {
            if (this.cache != null)
            {
                lock (this.cache)
                {
                    this.cache.Clear();
                    return true;
                }
            }
            return false;
        }

        void RemoveCached (string name)
        {
            if (cache == null)
            {
                return;
            }
            lock (cache) {
                cache.Remove (name);
            }
        }

        private void AssertName (string name)
        {
            if (String.IsNullOrWhiteSpace (name)) {
                throw new ArgumentException ("cannot be null or empty/whitespace", "name");
            }
        }

        public object this [string name] {
            get { return Get<object> (name); }
            set { Set<object> (name, value); }
        }

        /// <summary>
        /// A cache hit needs the cached object's runtime type to equal T exactly: an int cached and
        /// then requested as object or long misses and is read from the database again.
        /// </summary>
        public bool TryGetValue<T> (string name, out T value)
        {
            AssertName (name);

            object cached;
            if (cache != null)
            {
                lock (this.cache)
                {
                    if (cache.TryGetValue(name, out cached) && cached != null && cached.GetType() == typeof(T))
                    {
                        value = (T)cached;
                        return true;
                    }
                }
            }

            System.Type type = null;
            object temp_value = null;

            var cmd = Connection.CreateCommand ("SELECT ClrType, Value FROM Settings WHERE Name = :name LIMIT 1", new SqliteParameters ("name", name));

            using (var reader = cmd.ExecuteReader ()) {
                if (reader.Read ()) {
                    // Falls back to T when the stored type name cannot be resolved; no matching
                    // row leaves type null and the method returns false.
                    type = System.Type.GetType(reader.GetValue<string> (0)) ?? typeof(T);
                    temp_value = reader.GetValue (1, type);
                }
            }

            if (type == null || temp_value == null) {
                value = default(T);
                return false;
            }

            // For value types the cast is an unboxing, so T must match the type of the converted
            // value; a DBNull value gives default(T) yet still returns true and is cached.
            value = Convert.IsDBNull (temp_value) ? default(T) : (T)temp_value;

            if (cache != null) {
                lock (cache) {
                    cache [name] = value;
                }
            }

            return true;
        }

        public T Get<T> (string name, T defaultValue = default(T))
        {
            T value;
            // defaultValue is used whenever TryGetValue reports false, such as no row or a null
            // value read.
            return TryGetValue (name, out value) ? value : defaultValue;
        }

        public void Set<T> (string name, T value)
        {
            AssertName (name);

            if (IsReadOnly) {
                Log.Warning (TAG,
                    "Attempt made to set '{0}' to '{1}' on read-only instance", name, value);
                return;
            }

            // A null value has no runtime type, so the declared T is recorded instead.
            var type = value != null ? value.GetType () : typeof(T);
            var clr_type = type.FullName;
            // Enums from outside mscorlib get their assembly-qualified name because Type.GetType
            // with a bare full name only searches the calling assembly and mscorlib; other types
            // keep FullName.
            if (type.IsEnum && !type.Assembly.FullName.Contains ("mscorlib")) {
                clr_type = type.AssemblyQualifiedName;
            }

            // INSERT OR REPLACE relies on the UNIQUE constraint on Name to overwrite an existing
            // row.
            var command = Connection.CreateCommand (@"
                INSERT OR REPLACE INTO Settings (Name, ClrType, Value)
                VALUES (:name, :clr_type, :value)
            ", new SqliteParameters {
                    { "name",  name },
                    { "clr_type", clr_type },
                    { "value", value }
            });

            try {

                Connection.RunInTransaction (delegate {
                    // The cache entry is dropped rather than updated, so the next read reloads and
                    // caches the stored value; listeners are told only when a row was written.
                    if (command.ExecuteNonQuery () >= 1) {
                        RemoveCached (name);
                        OnPropertyChanged (name);
                    }
                });

            } catch (Exception e) {
                // Failures are logged and not rethrown, so Set returns normally either way.
                Log.Error (TAG, e, "Set: exception in transaction");
            }
        }

        public bool Remove (string name)
        {
            AssertName (name);

            if (IsReadOnly) {
                Log.Warning (TAG,
                    "Attempt made to remove '{0}' on read-only instance", name);
                return false;
            }

            // The cached entry is dropped before the delete, even if the delete then fails.
            RemoveCached (name);

            bool success = false;
            try {

                Connection.RunInTransaction (delegate {
                    // True only when a row with this name existed and was deleted; an exception
                    // leaves it false, and no PropertyChanged is raised.
                    success = Connection.CreateCommand ("DELETE FROM Settings WHERE Name = :name", new SqliteParameters ("name", name)).ExecuteNonQuery () > 0;
                });

            } catch (Exception e) {
                Log.Error (TAG, e, "Remove: exception in transaction");
            }

            return success;
        }

        bool ISettings.IsReadOnly => this.IsReadOnly;
    }
}
