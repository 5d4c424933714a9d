/*
 * Places the desktop file store in the user's application data folder, under Selbevio and then the
 * session's AppId. Free space is read from the drive holding that folder, fixed when the provider
 * is constructed.
 */
using System;
using System.IO;

namespace Selbevio.Local
{
  using Net.Secret;

  public sealed class DesktopFileStorageProvider : FileStorageProvider
  {
    string root_path;
    DriveInfo drive_info;

    public DesktopFileStorageProvider(SessionImplementationBase session)
    {
      var app_data = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      this.root_path = Path.Combine(app_data, Path.Combine("Selbevio", session.AppId));
      this.drive_info = new DriveInfo(Path.GetPathRoot(this.root_path));
    }

    public override String RootPath
    {
      get { return this.root_path; }
    }

    public override Int64 AvailableFreeSpace
    {
      get { return this.drive_info.AvailableFreeSpace; }
    }
  }
}
