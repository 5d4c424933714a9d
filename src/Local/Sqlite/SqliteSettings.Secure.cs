using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Hyena;

namespace Selbevio.Local.Sqlite
{
    // Secure values are stored through Set/Get under their own name, as the byte[] of
    // CryptoHelper.Encrypt (key, value) (a string as its UTF-8 bytes). The key is 16 random
    // bytes kept in the file "<database path>.key" beside the database, created on first
    // use, readable and writable by the user only (mode 0600). Setting null removes the value.
    public partial class SqliteSettings
    {
        /// <summary>
        /// Guards the lazy load so that threads reading a secure value at the same time share one
        /// key instead of each loading or creating it.
        /// </summary>
        readonly object secure_key_lock = new object ();
        byte [] secure_key;

        byte [] SecureKey {
            get {
                lock (secure_key_lock) {
                    if (secure_key == null) {
                        secure_key = LoadSecureKey (DatabasePath + ".key");
                    }
                    return secure_key;
                }
            }
        }

        static byte [] LoadSecureKey (string path)
        {
            // An existing key file is used as it is; its length is not checked here.
            if (File.Exists (path)) {
                return File.ReadAllBytes (path);
            }

            // CreateNew throws if the file appeared after the check above, so an existing key is
            // never overwritten.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            // UnixCreateMode is not supported on Windows, where setting it throws.
            if (!OperatingSystem.IsWindows ()) {
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            var key = CryptoHelper.MakeKey ();
            using (var stream = new FileStream (path, options)) {
                stream.Write (key, 0, key.Length);
            }
            Log.Info (TAG, "Created the key of the secure settings: {0}", path);
            return key;
        }

        public string SecureGetString (string name, string defaultValue = null)
        {
            var bytes = SecureGetBytes (name);
            return bytes == null ? defaultValue : Encoding.UTF8.GetString (bytes);
        }

        public byte [] SecureGetBytes (string name)
        {
            byte [] encrypted;
            // A missing row and a stored null both read as no value.
            if (!TryGetValue (name, out encrypted) || encrypted == null) {
                return null;
            }

            try {
                return CryptoHelper.Decrypt (SecureKey, encrypted);
            } catch (CryptographicException e) {
                // e.g. the key file was replaced: the value is lost
                Log.Error (TAG, e, "Unable to decrypt secure setting '{0}'", name);
                return null;
            }
        }

        public void SecureSet (string name, string value)
        {
            SecureSet (name, value == null ? null : Encoding.UTF8.GetBytes (value));
        }

        public void SecureSet (string name, byte [] value)
        {
            if (value == null) {
                Remove (name);
            } else {
                Set<byte []> (name, CryptoHelper.Encrypt (SecureKey, value));
            }
        }
    }
}
