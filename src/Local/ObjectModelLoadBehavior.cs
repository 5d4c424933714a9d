namespace Selbevio.Local {
/// <summary>
/// Where ObjectModels.Get takes the models from.
/// </summary>
public enum ObjectModelLoadBehavior {
    // The offline copies first, then all of them again from the server
    OfflineThenOnline,
    // The offline copies; only the models not stored offline from the server
    OfflineOnlyOnlineIfNeeded,
    // Everything from the server, the offline copies are not read
    OnlineOnly,
    // Only the offline copies (MetadataStore.Get)
    OfflineOnly
}
}
