/*
 * Implements the storage provider over the per-user isolated store of the calling assembly,
 * passing every path straight through without resolving it against RootPath. It always reports
 * itself available, so callers never get the null or no-op results of the file-system provider.
 * Its PropertyChanged event is never raised, and exceptions from the store reach the caller.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;

namespace Selbevio.Local
{
    public class IsolatedStorageProvider : INotifyPropertyChanged, IStorageProvider
    {
        IsolatedStorageFile iso_store;

        public IsolatedStorageProvider ()
        {
            iso_store = IsolatedStorageFile.GetUserStoreForAssembly ();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string RootPath {
            // A single directory separator, such as "/", which names the store root.
            get { return "" + Path.DirectorySeparatorChar; }
        }

        public long AvailableFreeSpace {
            get { return iso_store.AvailableFreeSpace; }
        }

        public bool Available {
            get { return true; }
        }

        public bool FileExists (string path)
        {
            return iso_store.FileExists (path);
        }

        public void DeleteFile (string path)
        {
            iso_store.DeleteFile (path);
        }

        public IEnumerable<string> GetFileNames ()
        {
            return iso_store.GetFileNames ();
        }

        public IEnumerable<string> GetFileNames (string pattern)
        {
            return iso_store.GetFileNames (pattern);
        }

        public bool DirectoryExists (string path)
        {
            return iso_store.DirectoryExists (path);
        }

        public void CreateDirectory (string path)
        {
            iso_store.CreateDirectory (path);
        }

        public FileStream GetFileStream (string path, FileMode mode, FileAccess access, FileShare sharing)
        {
            // The caller owns the returned stream and must dispose it.
            return new IsolatedStorageFileStream (path, mode, access, sharing, iso_store);
        }
    }
}
