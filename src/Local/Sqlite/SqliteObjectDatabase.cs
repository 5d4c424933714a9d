/*
 * Keeps object models in a local SQLite file and answers queries about which of them can be played
 * offline. Opening checks the schema, runs any pending migrations, and then adds per-connection
 * SQL functions, views and triggers. Those views call back into the offline audio store to decide
 * whether a track can be streamed. A trigger calls back into this class to raise a playlist-change
 * event on the main thread. Inserts write each model as one ObjectModels row plus parent/child
 * links in ObjectKeys, and selects rebuild models from the same rows by matching column names to
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using Hyena;
using Selbevio.Data;
using Selbevio.Data.Models;
using Sqlite;
using Sqlite.Native;

namespace Selbevio.Local.Sqlite
{
    public sealed class SqliteObjectDatabase : SqliteDatabase, IObjectDatabase, IObjectModelQueries
    {
        private const string TAG = "SqliteObjectDatabase";
        
#region Data model query methods
        
        /// <summary>
        /// Every select in this class starts with this text, so each result row has the
        /// ObjectModels columns followed by TrackKeys. TrackKeys is the comma-joined list of child
        /// keys linked to the model through ObjectKeys.
        /// </summary>
        private const string SELECT_OBJECT_MODELS_PREAMBLE =
            "SELECT model.*, " +
            "(SELECT GROUP_CONCAT(ObjectKey) FROM ObjectKeys key WHERE key.ParentObjectKey = model.ObjectKey) AS TrackKeys " +
            "FROM ObjectModels model";
        
#endregion
        
        /// <summary>
        /// Column names are cached from the first row ever read. This is valid because every query
        /// shares the select list in SELECT_OBJECT_MODELS_PREAMBLE; extra tables only ever join in
        /// the FROM and WHERE parts.
        /// </summary>
        private List<string> object_model_column_names;
        /// <summary>
        /// Set only at the end of OnOpened, so IsAvailable stays false until the schema and
        /// temporary objects exist.
        /// </summary>
        private bool is_opened;
        
#region Constructor

        /// <summary>
        /// The storage handler is hooked before Open, so storage changes that happen while opening
        /// still raise StateChanged.
        /// </summary>
        public SqliteObjectDatabase(bool readOnly) : base(FileStorage.GetRootStorage(FileStorageType.Internal), "objects.sqlite", readOnly)
        {
            FileStorage.StateChanged += OnFileStoreStateChanged;
            Open();
        }

#endregion

#region Properties
        
        /// <summary>
        /// Requires both the storage to be available and a completed OnOpened; losing either makes
        /// GetListModelQuery return empty lists.
        /// </summary>
        public override bool IsAvailable {
            get { return FileStorage.IsAvailable && is_opened; }
        }

        public bool IsOfflineAvailable {
            get { return true; }
        }

        public IObjectModelQueries Queries {
            get { return this; }
        }

#endregion
        
#region Events

        public event EventHandler StateChanged;

        public event EventHandler OfflineStateChanged;

        private void OnFileStoreStateChanged(object sender, EventArgs e)
        {
            OnStateChanged();
        }
        
        private void OnStateChanged()
        {
            // Handlers run on the main thread, whichever thread changed the storage or finished
            // opening.
            ThreadAssist.ProxyToMainIfNotNull(StateChanged, handler => {
                handler.Invoke(this, EventArgs.Empty);
            });
        }

#endregion

#region Database configuration & setup

        /// <summary>
        /// The order matters here: the schema is verified first, migrations run before the
        /// temporary views that select from the migrated tables, and is_opened is set and announced
        /// last.
        /// </summary>
        protected override void OnOpened()
        {
            if(!SchemaMigrations.VerifySchema()) {
                var message = String.Format("SqliteObjectDatabase: schema has changed without " +
                    "a migration defined! Current Version: {0}, Current Checksum: {1}",
                    SchemaMigrations.CurrentSchemaVersion, SchemaMigrations.CurrentSchemaDefinitionsChecksum);
                    
                // The mismatch exception is both posted to the main thread and thrown to the
                // caller of OnOpened.
                ThreadAssist.ProxyToMain(() => { throw new Exception(message); });
                throw new Exception(message);
            }
            
            ConfigurePermanentSchema();
            ConfigureTemporarySchema();
            
            is_opened = true;
            OnStateChanged();
        }
        
        /// <summary>
        /// Statements run outside any transaction; temporary objects belong to this connection and
        /// vanish when it closes, so they are rebuilt on every open.
        /// </summary>
        private void ExecuteTemporary(string sql)
        {
            Connection.CreateCommand(sql).ExecuteNonQuery();
        }
        
        private void CreateView(string viewName, string selectStatement)
        {
            ExecuteTemporary("CREATE TEMPORARY VIEW " + viewName + " AS " + selectStatement);
        }
        
        /// <summary>
        /// Creates three triggers per type, one per operation. For type "p" and DELETE the trigger
        /// is RaiseObjectModelsChanged_DELETE_p and reads old.Type; INSERT and UPDATE read
        /// new.Type, since only a deleted row has no new values.
        /// </summary>
        private void CreateObjectModelsUpdatedTrigger(string type)
        {
            foreach(var op in new [] {"DELETE", "INSERT", "UPDATE"}) {
                var side = op[0] == 'D' ? "old" : "new";
                ExecuteTemporary(String.Format(@"
                    CREATE TEMPORARY TRIGGER RaiseObjectModelsChanged_{0}_{1}
                    {0} ON ObjectModels
                    WHEN {2}.Type == '{1}'
                    BEGIN
                        SELECT RAISE_OBJECT_MODELS_CHANGED({2}.Type, {2}.ObjectKey, '{0}');
                    END", op, type, side));
            }
        }
        
        /// <summary>
        /// Backs the SQL function AUDIOSTORE_CAN_STREAM_TRACK. It returns 1 or 0 per key, and
        /// returns 0 for every key while the offline audio store is not ready, so all Synced* views
        /// are empty until it is.
        /// </summary>
        private static void Sqlite_AudioStore_CanStreamTrack(IntPtr handle, int nargs, IntPtr argsptr)
        {
            var objectKey = Function.GetArgumentValue<string>(argsptr, 0);
            var stream = 0;
            if(Session.OfflineSync.Audio.IsReady) {
                stream = Session.OfflineSync.Audio.CanStreamTrack((ObjectKey)objectKey) ? 1 : 0;
            }
            ReturnResult.Set(handle, stream);
        }
        
        /// <summary>
        /// Backs RAISE_OBJECT_MODELS_CHANGED. The database instance comes from the user data given
        /// at registration, and only the first argument (the type) is read. The SQL result is
        /// always null, and only type "p" raises SyncedPlaylistsChanged.
        /// </summary>
        private static void Sqlite_RaiseObjectModelsChanged(IntPtr handle, int nargs, IntPtr argsptr)
        {
            var userdata = Function.GetUserData(handle);
            var type = Function.GetArgumentValue<string>(argsptr, 0);
            ReturnResult.SetNull(handle);
            
            var database = userdata as SqliteObjectDatabase;
            if(database == null) {
                Log.Wtf(TAG, "Sqlite_RaiseObjectModelsChanged: userdata is invalid");
                return;
            }
            
            if(type == "p") {
                database.OnSyncedPlaylistsChanged();
            }
        }
        
        /// <summary>
        /// A read-only connection skips both table creation and migration and relies on the file's
        /// existing schema.
        /// </summary>
        private void ConfigurePermanentSchema()
        {
            if(IsReadOnly) {
                return;
            }
            
            var db_config_command = Connection.CreateCommand(
                "CREATE TABLE IF NOT EXISTS _DbConfig (" +
                "Name TEXT PRIMARY KEY NOT NULL," +
                "Value TEXT NOT NULL)"
            );
            
            Connection.RunInTransaction(() => {
                db_config_command.ExecuteNonQuery();
            });
            
            // Picks the largest SchemaVersion value by its numeric value, so a version like "10"
            // ranks above "9".
            var user_schema_version = Connection.CreateCommand(
                "SELECT Value FROM _DbConfig " +
                "WHERE Name = 'SchemaVersion' " +
                "ORDER BY CAST(Value AS INTEGER) " +
                "DESC LIMIT 1"
            ).ExecuteScalar<int>();
            
            if(user_schema_version < SchemaMigrations.CurrentSchemaVersion) {
                Log.Info(TAG, "Migrating table definitions from v{0} to v{1} ({2})",
                    user_schema_version, SchemaMigrations.CurrentSchemaVersion,
                    SchemaMigrations.CurrentSchemaDefinitionsChecksum);
                // Migrations and the new version record share one transaction, so a failed
                // migration leaves the stored version unchanged and it is retried on the next
                // open.
                Connection.RunInTransaction(() => {
                    SchemaMigrations.RunMigrations(Connection, user_schema_version);
                    
                    Connection.CreateCommand("INSERT OR REPLACE INTO _DbConfig VALUES ('SchemaVersion', :version)",
                        new object [] { "version", SchemaMigrations.CurrentSchemaVersion }).ExecuteNonQuery();
                });
            } else {
                Log.Info(TAG, "Table definitions up to date at v{0} ({1})",
                    SchemaMigrations.CurrentSchemaVersion, SchemaMigrations.CurrentSchemaDefinitionsChecksum);
            }
        }
        
        private void ConfigureTemporarySchema()
        {
            // Native Sqlite functions
            Function.Create(Connection.handle, "AUDIOSTORE_CAN_STREAM_TRACK", 1, null, 
                Sqlite_AudioStore_CanStreamTrack);
            // This instance is passed as user data so the static callback can find the database
            // that raised the change.
            Function.Create(Connection.handle, "RAISE_OBJECT_MODELS_CHANGED", 3, this, 
                Sqlite_RaiseObjectModelsChanged);
                
            // Views & Triggers
            CreateView("SyncedTracks", @"
                SELECT DISTINCT ObjectKey
                FROM ObjectKeys
                WHERE AUDIOSTORE_CAN_STREAM_TRACK(ObjectKey) > 0
            ");
            
            // Self-join over two levels of links. An artist appears when it is the parent of some
            // album that is itself the parent of at least one streamable track.
            CreateView("SyncedArtists", @"
                SELECT DISTINCT A.ParentObjectKey AS ObjectKey
                FROM ObjectKeys A
                INNER JOIN ObjectKeys B ON A.ObjectKey = B.ParentObjectKey
                WHERE AUDIOSTORE_CAN_STREAM_TRACK(B.ObjectKey) > 0
            ");
            
            // Gives parents of a given model type that have at least one streamable child link.
            // For "al" this lists albums with a playable track; for "p", playlists with one.
            Func<string, string> sync_all_type = type => String.Format(@"
                SELECT DISTINCT ParentObjectKey AS ObjectKey
                FROM ObjectKeys, ObjectModels
                WHERE
                    ObjectModels.ObjectKey = ObjectKeys.ParentObjectKey AND
                    ObjectModels.Type = '{0}' AND
                    AUDIOSTORE_CAN_STREAM_TRACK(ObjectKeys.ObjectKey) > 0
            ", type);
            
            CreateView("SyncedAlbums", sync_all_type("al"));
            CreateView("SyncedPlaylists", sync_all_type("p"));
            
            // Only playlists get change triggers; other model types change silently.
            CreateObjectModelsUpdatedTrigger("p");
        }
        
#endregion

#region Model insertion / selection

        private IEnumerable<SqliteCommand> GetBoundInsertCommands(IEnumerable<ObjectModel> models)
        {
            // Flattens the commands of each model in order, so all of one model's statements come
            // before the next model's.
            return models.SelectMany(model => GetBoundInsertCommands(model), (model, command) => command);
        }

        /// <summary>
        /// A lazy iterator: commands are built only as the caller enumerates, which here happens
        /// inside Insert's transaction. The model row is written first, then its album-to-artist
        /// link, then its track links.
        /// </summary>
        private IEnumerable<SqliteCommand> GetBoundInsertCommands(ObjectModel model)
        {
            var type = model.GetType();
            var sql_parameters = new SqliteParameters();
            var sql_builder = new StringBuilder();
            var sql_values_builder = new StringBuilder();
            
            sql_builder.AppendFormat("INSERT OR REPLACE INTO ObjectModels (", type.Name);
            // Each property other than TrackKeys becomes both a column name and a named parameter.
            // With properties Type and ObjectKey the text becomes "INSERT OR REPLACE INTO
            // ObjectModels (Type, ObjectKey) VALUES (:Type, :ObjectKey)" once the trailing ", " is
            // trimmed below.
            foreach(var prop in ObjectModelReflection.GetDotNetNamedPropertiesForType(type)) {
                string column_name = prop.Value.Property.Name;
                // TrackKeys is not a stored column; it is kept as ObjectKeys rows instead.
                if(column_name == "TrackKeys") {
                    continue;
                }
                
                var column_value = prop.Value.Property.GetValue(model, null);
                
                sql_parameters.Add(column_name, column_value);
                
                sql_builder.Append(column_name);
                sql_builder.Append(", ");
                sql_values_builder.Append(":");
                sql_values_builder.Append(column_name);
                sql_values_builder.Append(", ");
            }
            
            sql_builder.Length -= 2;
            sql_builder.Append(") VALUES (");
            sql_builder.Append(sql_values_builder);
            sql_builder.Length -= 2;
            sql_builder.Append(")");
            
            var command = Connection.CreateCommand(sql_builder.ToString());
            command.Parameters = sql_parameters;
            
            yield return command;
            
            Func<ObjectKey, SqliteCommand> parent_delete_command = p =>
                Connection.CreateCommand("DELETE FROM ObjectKeys WHERE ParentObjectKey = :parent", "parent", p);
            Func<ObjectKey, ObjectKey, SqliteCommand> parent_insert_command = (p, k) =>
                Connection.CreateCommand("INSERT INTO ObjectKeys (ObjectKey, ParentObjectKey) VALUES (:key, :parent)",
                    "key", k, "parent", p);
            
            Source source = model as Source;
            Album album = model as Album;
            Playlist playlist = model as Playlist;
            
            // Only this album's link: the artist's other albums keep theirs.
            if(album != null) {
                // only this album's link: the artist's other albums keep theirs
                yield return Connection.CreateCommand("DELETE FROM ObjectKeys WHERE ParentObjectKey = :parent AND ObjectKey = :key",
                    "parent", album.ArtistKey, "key", album.ObjectKey);
                yield return parent_insert_command(album.ArtistKey, album.ObjectKey);
            }
            
            // Track links are replaced only when TrackKeys is non-null. A null list keeps the
            // stored links, while an empty list removes all of them.
            if(album != null || playlist != null) {
                if(source.TrackKeys != null) {
                    yield return parent_delete_command(source.ObjectKey);
                    foreach(var key in source.TrackKeys) {
                        yield return parent_insert_command(source.ObjectKey, key);
                    }
                }
            }
        }
        
        /// <summary>
        /// The whole batch runs in one transaction, so a failure on any model leaves none of the
        /// batch written. The callback receives null after commit or the exception otherwise,
        /// instead of the exception being thrown.
        /// </summary>
        public void Insert(IEnumerable<ObjectModel> models, Action<Exception> callback)
        {
            if(models == null) {
                throw new ArgumentNullException("models");
            } else if(callback == null) {
                throw new ArgumentNullException("callback");
            }
            
            try {
                Connection.RunInTransaction(() => {
                    foreach(var command in GetBoundInsertCommands(models)) {
                        command.ExecuteNonQuery();
                    }
                });
                callback(null);
            } catch(Exception e) {
                callback(e);
            }
        }
        
        public void Insert(ObjectModel model, Action<Exception> callback)
        {
            if(model == null) {
                throw new ArgumentNullException("model");
            } else if(callback == null) {
                throw new ArgumentNullException("callback");
            }
            
            try {
                Connection.RunInTransaction(() => {
                    foreach(var command in GetBoundInsertCommands(model)) {
                        command.ExecuteNonQuery();
                    }
                });
                callback(null);
            } catch(Exception e) {
                callback(e);
            }
        }
        
        /// <summary>
        /// COUNT is read as a bool, so any matching row gives true.
        /// </summary>
        public bool Exists(ObjectKey key)
        {
            var command = Connection.CreateCommand("SELECT COUNT(ObjectKey) From ObjectModels " +
                "WHERE ObjectKey = :key", "key", key);
            return command.ExecuteScalar<bool>();
        }
        
        /// <summary>
        /// Keys are gathered into a full list before the callback, which gets either the list or
        /// the exception, never both.
        /// </summary>
        public void SelectAllKeys(Action<IEnumerable<ObjectKey>, Exception> callback) 
        {
            if(callback == null) {
                throw new ArgumentNullException("callback");
            }

            var command = Connection.CreateCommand("SELECT ObjectKey from ObjectModels");
            try {
                using(var reader = command.ExecuteReader()) {
                    var results = new List<ObjectKey>();
                    while(reader.Read()) {
                        results.Add(reader.GetValue<ObjectKey>(0));
                    }
                    callback(results, null);
                }
            } catch(Exception e) {
                callback(null, e);
            }
        }
        
        public void SelectAll(Action<ObjectModel, Exception> callback)
        {
            if(callback == null) {
                throw new ArgumentNullException("callback");
            }

            // A null where clause selects every row.
            Select((string)null, null, callback, null);
        }
        
        public void Select(ObjectKey key, Action<ObjectModel, Exception> callback)
        {
            if(callback == null) {
                throw new ArgumentNullException("callback");
            }

            Select("model.ObjectKey = :key LIMIT 1", null, callback, null, new SqliteParameters("key", key));
        }
        
        /// <summary>
        /// Binds each key as its own parameter. Keys A and B give "model.ObjectKey in
        /// (:key0,:key1)", with the trailing comma trimmed only when at least one key was added.
        /// </summary>
        public void Select(IEnumerable<ObjectKey> keys, Action<ObjectModel, Exception> callback)
        {
            if(callback == null) {
                throw new ArgumentNullException("callback");
            }

            var where_builder = new StringBuilder();
            var key_parameters = new SqliteParameters();
            var key_index = 0;
            
            where_builder.Append("model.ObjectKey in (");
            foreach(var key in keys) {
                var parameter_name = "key" + key_index++;
                where_builder.Append(':');
                where_builder.Append(parameter_name);
                where_builder.Append(',');
                key_parameters.Add(parameter_name, key);
            }
            if(key_index > 0) {
                where_builder.Length -= 1;
            }
            where_builder.Append(')');
            
            Select(where_builder.ToString(), null, callback, null, key_parameters);
        }
        
        /// <summary>
        /// Appends the optional text after FROM and then the WHERE clause to the shared preamble.
        /// </summary>
        private void Select(string whereClause, string afterFrom, Action<ObjectModel, Exception> callback, Action doneCallback, SqliteParameters queryParameters = null)
        {
            var sql = SELECT_OBJECT_MODELS_PREAMBLE;
            
            if(afterFrom != null) {
                sql += " " + afterFrom + " ";
            }
            
            if(whereClause != null) {
                sql += " WHERE " + whereClause;
            }
            
            Select(sql, callback, doneCallback, queryParameters);
        }
        
        /// <summary>
        /// Calls the callback once per model. When no row matches it calls it once with (null,
        /// null), and on error once with (null, exception), in which case doneCallback is not run.
        /// </summary>
        private void Select(string sql, Action<ObjectModel, Exception> callback, Action doneCallback, SqliteParameters queryParameters = null)
        {
            var callbackWrapper = new Action<ObjectModel, Exception>((model, exception) => {
                callback(model, exception);
            });

            var command = Connection.CreateCommand(sql, queryParameters);
            try {
                using(var reader = command.ExecuteReader()) {
                    bool sentModels = false;
                    while(reader.Read()) {
                        if(object_model_column_names == null) {
                            object_model_column_names = new List<string>();
                            for(int i = 0; i < reader.Count; i++) {
                                object_model_column_names.Add(reader.GetColumnName(i));
                            }
                        }
                        
                        // Columns 0 and 1 are read as type and key, so ObjectModels must keep
                        // those as its first two columns.
                        var type = reader.GetValue<ObjectType>(0);
                        var key = reader.GetValue<ObjectKey>(1);
                        var model = ModelFactory.GetInstance<ObjectModel>(type, key, null);
                        
                        var types = ObjectModelReflection.GetDotNetNamedPropertiesForType(model.GetType());
                        
                        // Columns without a property of the same name on the concrete model are
                        // skipped, so a column that only some model types have does not fail for
                        // the others.
                        for(int i = 2; i < reader.Count; i++) {
                            var prop_name = object_model_column_names[i];
                            ObjectModelReflectionProperty prop;
                            
                            if(types.TryGetValue(prop_name, out prop)) {
                                var value = reader.GetValue(i, prop.Property.PropertyType);
                                prop.Property.SetValue(model, value, null);
                            }
                        }
                        
                        model.IsLoaded = true;
                        sentModels = true;
                        
                        callbackWrapper(model, null);
                    }
                    
                    if(!sentModels) {
                        callbackWrapper(null, null);
                    }
                    
                    if(doneCallback != null) {
                        doneCallback();
                    }
                }
            } catch(Exception e) {
                callbackWrapper(null, e);
            }
        }
        
        /// <summary>
        /// Removes the model row and every link where it is either the child or the parent, in one
        /// transaction.
        /// </summary>
        public void Delete(ObjectKey key)
        {
            Connection.RunInTransaction(() => {
                Connection.CreateCommand("DELETE FROM ObjectModels WHERE ObjectKey = :key", "key", key)
                    .ExecuteNonQuery();
                Connection.CreateCommand("DELETE FROM ObjectKeys WHERE ObjectKey = :key", "key", key)
                    .ExecuteNonQuery();
                Connection.CreateCommand("DELETE FROM ObjectKeys WHERE ParentObjectKey = :key", "key", key)
                    .ExecuteNonQuery();
            });
        }
        
        public void DeleteAll()
        {
            Connection.RunInTransaction(() => {
                Connection.CreateCommand("DELETE FROM ObjectModels").ExecuteNonQuery();
                Connection.CreateCommand("DELETE FROM ObjectKeys").ExecuteNonQuery();
            });
        }
        
#endregion

#region IObjectModelQueries Members

        public event EventHandler SyncedPlaylistsChanged;
        
        private void OnSyncedPlaylistsChanged()
        {
            ThreadAssist.ProxyToMainIfNotNull(SyncedPlaylistsChanged, handler => {
                handler.Invoke(this, EventArgs.Empty);
            });
        }

        public bool AreSupported {
            get { return true; }
        }

        public int SyncedArtistsCount {
            get {
                // Counts rows of the temporary view, so this is recomputed through the audio store
                // on each read.
                var command = Connection.CreateCommand("SELECT COUNT(*) FROM SyncedArtists");
                return command.ExecuteScalar<int>();
            }
        }
        
        public bool HaveSyncedArtist(ObjectKey artistKey)
        {
            var command = Connection.CreateCommand("SELECT COUNT(*) FROM SyncedArtists WHERE ObjectKey = :key", "key", artistKey);
            return command.ExecuteScalar<int>() > 0;
        }

        public IEnumerable<ObjectKey> GetOfflinePlayableKeys()
        {
            // UNION removes duplicates, so a key reachable through several views appears once.
            return QueryObjectKeys(@"
                SELECT * FROM SyncedTracks
                UNION SELECT * FROM SyncedArtists
                UNION SELECT * FROM SyncedPlaylists
                UNION SELECT * FROM SyncedAlbums
            ");
        }

        public IEnumerable<ObjectKey> GetOfflinePlayableTrackKeys()
        {
            return QueryObjectKeys("SELECT * FROM SyncedTracks");
        }

        /// <summary>
        /// Returns every child link of the key, so it yields albums only when the key is an
        /// artist's.
        /// </summary>
        public IEnumerable<ObjectKey> GetAlbumKeysForArtistKey(ObjectKey artistKey)
        {
            return QueryObjectKeys(@"
                SELECT ObjectKey
                FROM ObjectKeys
                WHERE ParentObjectKey = :key
            ", "key", artistKey);
        }

        /// <summary>
        /// Compares AlbumKey for type "al" and ArtistKey for any other type, returning the first
        /// matching model's key. A null or empty result becomes an empty nullable.
        /// </summary>
        private ObjectKey? GetCollectionKeyForKey(string type, ObjectKey key)
        {
            var command = Connection.CreateCommand(@"
                SELECT ObjectKey
                FROM ObjectModels
                WHERE
                    Type = :type AND
                    (CASE Type WHEN 'al' THEN AlbumKey ELSE ArtistKey END) = :key
                LIMIT 1
            ", "type", type, "key", key);
            var result = command.ExecuteScalar<string>();
            return String.IsNullOrEmpty(result) ? new ObjectKey?() : new ObjectKey(result);
        }

        public ObjectKey? GetCollectionAlbumKeyForKey(ObjectKey key)
        {
            return GetCollectionKeyForKey("al", key);
        }

        public ObjectKey? GetCollectionArtistKeyForKey(ObjectKey key)
        {
            return GetCollectionKeyForKey("rl", key);
        }
        
        public ListModel<Playlist> GetSyncedPlaylists()
        {
            return GetListModelForKeyView<Playlist>("SyncedPlaylists", "p");
        }
        
        public ListModel<Artist> GetSyncedArtists()
        {
            return GetListModelForKeyView<Artist>("SyncedArtists", "rl");
        }
        
        public ListModel<Album> GetSyncedAlbumsForArtist(ObjectKey artistKey)
        {
            return GetListModelForKeyView<Album>("SyncedAlbums", "al",
                null, "model.ArtistKey = :artistKey", new SqliteParameters(
                    "artistKey", artistKey));
        }
        
        private ListModel<Track> GetSyncedTracks(ObjectKey parentKey)
        {
            return GetListModelForKeyView<Track>("SyncedTracks", "t",
                "ObjectKeys",
                "ObjectKeys.ParentObjectKey = :parentKey AND ObjectKeys.ObjectKey = model.ObjectKey",
                new SqliteParameters("parentKey", parentKey));
        }
        
        public ListModel<Track> GetSyncedTracksForAlbum(ObjectKey albumKey)
        {
            return GetSyncedTracks(albumKey);
        }
        
        public ListModel<Track> GetSyncedTracksForPlaylist(ObjectKey playlistKey)
        {        
            return GetSyncedTracks(playlistKey);
        }
        
        /// <summary>
        /// Adds modelType to the given parameter set, so a caller's SqliteParameters object is
        /// changed by this call. For SyncedAlbums with an artist constraint the SQL ends "FROM
        /// ObjectModels model, SyncedAlbums WHERE model.Type = :modelType AND model.ObjectKey =
        /// SyncedAlbums.ObjectKey AND model.ArtistKey = :artistKey".
        /// </summary>
        private ListModel<T> GetListModelForKeyView<T>(string view, string type,
            string extraTables = null, string extraConstraints = null, SqliteParameters queryParameters = null) where T : ObjectModel
        {
            if(queryParameters == null) {
                queryParameters = new SqliteParameters();
            }
            queryParameters.Add("modelType", type);
            
            return GetListModelQuery<T>(SELECT_OBJECT_MODELS_PREAMBLE + ", " + view + 
                (!String.IsNullOrEmpty(extraTables) ? ", " + extraTables : String.Empty) +
                " WHERE model.Type = :modelType AND model.ObjectKey = " + view +
                ".ObjectKey" + (!String.IsNullOrEmpty(extraConstraints) ? " AND " + extraConstraints : String.Empty),
                queryParameters);
        }
        
        private ListModel<T> GetListModelQuery<T>(string sql, SqliteParameters queryParameters = null) where T : ObjectModel
        {
            // An unavailable database yields an empty list already marked as successfully loaded.
            if(!IsAvailable) {
                return new ListModel<T>().DoneLoading(true);
            }
            
            var model = new ListModel<T>();
            // Rows are buffered and added with one AddRange in the done callback, so the list
            // model changes once per load. On error DoneLoading(false) is called and the buffered
            // rows are never added.
            var listModelHack = new List<T>();
            Select(sql, (o, exception) => {
                if(exception != null) {
                    Log.Error(TAG, exception, "GetListModelForKeyView: Select threw an exception");
                    model.DoneLoading(false);
                } else if(o != null) {
                    listModelHack.Add((T)o);
                }
            }, () => {
                model.AddRange(listModelHack);
                model.DoneLoading(true);
            }, queryParameters);
            return model;
        }
        
        /// <summary>
        /// Reads all rows before returning, so the reader is closed by the time the caller
        /// enumerates.
        /// </summary>
        private IEnumerable<ObjectKey> QueryObjectKeys(string query, params object[] namedParameters)
        {
            var list = new List<ObjectKey>();
            
            var command = Connection.CreateCommand(query, namedParameters);
            using(var reader = command.ExecuteReader()) {
                while(reader.Read()) {
                    list.Add(reader.GetValue<ObjectKey>(0));
                }
            }
            
            return list;
        }
#endregion
    }
}
