/*
 * Wraps file operations for a storage root supplied by a subclass. Each relative path is resolved
 * against RootPath, and while the provider is marked unavailable every operation becomes a no-op
 * or returns false or null. The availability flag starts true and is only lowered here when
 * creating a directory fails with an IOException. Each change to the flag is announced through
 * PropertyChanged on the main thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using Hyena;

namespace Selbevio.Local
{
    public abstract class FileStorageProvider : INotifyPropertyChanged, IStorageProvider
    {
        const string TAG = "FileStorageProvider";

        bool available;

        public abstract string RootPath { get; }
        public abstract long AvailableFreeSpace { get; }

        public FileStorageProvider ()
        {
            available = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Available {
            get {
                if (!available) {
                    Log.Warning (TAG, "Cannot perform action because the file system is unavailable!");
                    return false;
                }

                return true;
            }

            // Raises the notification only on a real change, so setting the same value again stays
            // silent.
            protected set {
                if (available != value) {
                    available = value;
                    NotifyPropertyChanged ("Available");
                }
            }
        }

        protected void NotifyPropertyChanged (string propertyName)
        {
            // Handlers always run on the main thread, whichever thread changed the flag.
            ThreadAssist.ProxyToMain (() => {
                var handler = PropertyChanged;
                if (handler != null) {
                    handler (this, new PropertyChangedEventArgs (propertyName));
                }
            });
        }

        string GetFullPath (string path)
        {
            // Paths already under the root, and every path when there is no root, pass through
            // unchanged; e.g. root "/data/x" and "img/a.png" become "/data/x/img/a.png".
            return (RootPath == null || path.StartsWith (RootPath))
                ? path
                : Path.Combine (RootPath, path);
        }

        public bool FileExists (string path)
        {
            return Available && File.Exists (GetFullPath (path));
        }

        public void DeleteFile (string path)
        {
            if (!Available) {
                return;
            }

            File.Delete (GetFullPath (path));
        }

        public IEnumerable<string> GetFileNames ()
        {
            // Returns null rather than an empty sequence when the provider is unavailable.
            return Available ? Directory.EnumerateFiles (RootPath) : null;
        }

        public IEnumerable<string> GetFileNames (string pattern)
        {
            if (!Available) {
                return null;
            }

            string full_pattern = GetFullPath (pattern);
            string dir = Path.GetDirectoryName (full_pattern);
            string leaf_pattern = Path.GetFileName (full_pattern);

            try {
                return String.IsNullOrEmpty (leaf_pattern)
                    ? Directory.GetFiles (dir)
                    : Directory.GetFiles (dir, leaf_pattern);
            } catch (IOException e) {
                Log.Error (TAG, "Tried to GetFiles({0}) threw: {1}", pattern, e);
            }

            // Reached only after an IOException, so callers get an empty array here but null when
            // the provider is unavailable.
            return new string[0];
        }

        public bool DirectoryExists (string path)
        {
            return Available && Directory.Exists (GetFullPath (path));
        }

        public void CreateDirectory (string path)
        {
            if (!Available) {
                return;
            }

            try {
                Directory.CreateDirectory (GetFullPath (path));
            } catch (IOException ioe) {
                // One failed create marks the whole provider unavailable, so every later call here
                // is refused until a subclass sets Available back.
                Available = false;
                Log.Error(TAG, ioe, "Filestore may be be full");
            }
        }

        public FileStream GetFileStream (string path, FileMode mode, FileAccess access, FileShare sharing)
        {
            // Exceptions from File.Open are not caught and reach the caller.
            return !Available ? null : File.Open (GetFullPath (path), mode, access, sharing);
        }
    }
}
