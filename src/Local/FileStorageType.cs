namespace Selbevio.Local
{
  /// <summary>
  /// Which storage provider a FileStorage lives on: External (large, e.g. an SD card: audio,
  /// images) or Internal (private to the app: databases). Both are the same when
  /// FileStorage.Initialize is given only one provider.
  /// </summary>
  public enum FileStorageType
  {
    /// <summary>
    /// External is the first member, so it is the default value of a FileStorageType.
    /// </summary>
    External,
    Internal
  }
}
