namespace Selbevio.Local
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;

  /// <summary>
  /// A file system that FileStorage keeps its stores in (FileStorage.Initialize).
  /// Paths are either rooted under RootPath or relative to it. PropertyChanged
  /// is raised with "Available" when the file system comes and goes.
  /// </summary>
  public interface IStorageProvider : INotifyPropertyChanged
  {
    String RootPath { get; }
    Int64 AvailableFreeSpace { get; }
    Boolean Available { get; }

    /// <summary>
    /// Check Available first. Paths follow the rooted-or-relative rule above.
    /// </summary>
    Boolean FileExists (String path);
    void DeleteFile (String path);
    Boolean DirectoryExists (String path);
    void CreateDirectory (String path);

    /// <summary>The files matching pattern, a path whose file name part may hold wildcards.</summary>
    IEnumerable<String> GetFileNames (String pattern);

    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    FileStream GetFileStream (String path, FileMode mode, FileAccess access, FileShare sharing);
  }
}
