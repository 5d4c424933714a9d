using System;
using System.Collections.Generic;

using Selbevio.Data;

namespace Selbevio.Local {
/// <summary>
/// The offline store of object models behind ObjectModels (SqliteObjectDatabase, BsonObjectDatabase).
/// The callbacks may run on any thread.
/// </summary>
public interface IObjectDatabase {
    /// <summary>Queries over what is synced for offline use.</summary>
    IObjectModelQueries Queries { get; }

    /// <summary>Whether the stored models and the queries can be used now.</summary>
    bool IsOfflineAvailable { get; }

    /// <summary>Raised when IsOfflineAvailable or the synced content changes.</summary>
    event EventHandler OfflineStateChanged;

    /// <summary>
    /// Answers synchronously, unlike Select.
    /// </summary>
    bool Exists (ObjectKey key);

    /// <summary>Reads one model; callback (null, null) when it is not stored.</summary>
    void Select (ObjectKey key, Action<ObjectModel, Exception> callback);

    /// <summary>
    /// The callback receives the stored keys together with an exception argument.
    /// </summary>
    void SelectAllKeys (Action<IEnumerable<ObjectKey>, Exception> callback);

    /// <summary>Stores or replaces a model; callback (null) on success.</summary>
    void Insert (ObjectModel model, Action<Exception> callback);

    /// <summary>
    /// Delete and DeleteAll take no callback, so callers cannot learn when they finish or whether
    /// they failed.
    /// </summary>
    void Delete (ObjectKey key);
    void DeleteAll ();
}
}
