/*
 * Exercises SqliteSettings against a database file in a fresh temporary folder. One test covers
 * typed values, removal and defaults, then opens a second instance on the same file to show that
 * values persist. The other covers secure values and scans the raw database files byte by byte to
 * check that the plain secrets are absent. It also checks that the key file beside them has the
 * expected size and permissions. ReadShared and Contains are the helpers for that scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Selbevio.Local;
using Selbevio.Local.Sqlite;
using Xunit;

namespace Selbevio.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// A Guid in the folder name gives each test its own folder, since xUnit builds a new
        /// instance of the class for every test.
        /// </summary>
        readonly string dir = Path.Combine (Path.GetTempPath (), "selbevio-settings-" + Guid.NewGuid ());

        public SettingsTests ()
        {
            Directory.CreateDirectory (dir);
        }

        public void Dispose ()
        {
            // Deletes recursively, so the database, its side files and the key file all go with
            // the folder.
            Directory.Delete (dir, true);
        }

        SqliteSettings OpenSqlite ()
        {
            var settings = new SqliteSettings (Path.Combine (dir, "settings.sqlite"), false);
            // Open is called before any read or write in these tests.
            settings.Open ();
            return settings;
        }

        [Fact]
        public void SqliteSettingsKeepTypedValuesAcrossReopening ()
        {
            var settings = OpenSqlite ();
            settings.Set<int> ("SettingsVersion", 1);
            settings.Set<long> ("LastSyncTimestamp", 1L << 40);
            settings.Set<bool> ("UseDevServer", true);
            settings.Set<string> ("LocalDevServerBaseUri", "localhost:8000");
            settings.Set<AutoSyncSetting> ("EnableAutoSyncing", AutoSyncSetting.Always);
            // The indexer takes untyped values, here a byte array and a string.
            settings ["CurrentUser"] = new byte [] { 1, 2, 3 };
            settings ["Email"] = "gone@example.com";

            Assert.True (settings.Remove ("Email"));
            // A second removal of the same name reports false, because the value is already gone.
            Assert.False (settings.Remove ("Email"));
            Assert.Null (settings.Get<string> ("Email"));
            // A missing name returns the supplied default rather than failing.
            Assert.Equal (AutoSyncSetting.WifiOnly, settings.Get ("Missing", AutoSyncSetting.WifiOnly));

            // A second instance on the same file while the first is still open, so every value it
            // reads must have come from the file.
            var reopened = OpenSqlite ();
            Assert.Equal (1, reopened.Get<int> ("SettingsVersion"));
            Assert.Equal (1L << 40, reopened.Get<long> ("LastSyncTimestamp"));
            Assert.True (reopened.Get<bool> ("UseDevServer"));
            Assert.Equal ("localhost:8000", reopened.Get<string> ("LocalDevServerBaseUri"));
            Assert.Equal (AutoSyncSetting.Always, reopened.Get ("EnableAutoSyncing", AutoSyncSetting.WifiOnly));
            object user;
            // The byte array comes back as an object and is cast to compare contents.
            Assert.True (reopened.TryGetValue<object> ("CurrentUser", out user));
            Assert.Equal (new byte [] { 1, 2, 3 }, (byte [])user);
            Assert.False (reopened.TryGetValue<object> ("Email", out user));
        }

        [Fact]
        public void SqliteSecureValuesRoundTripEncryptedAtRest ()
        {
            var settings = OpenSqlite ();
            var user_key = new byte [] { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100, 110, 120, 130, 140, 150, 160 };
            settings.SecureSet ("Password", "correct horse battery staple");
            settings.SecureSet ("UserKey", user_key);
            settings.SecureSet ("OAuthAuthorizationString", "temporary");
            // Setting null clears the value, so the read below falls back to its default.
            settings.SecureSet ("OAuthAuthorizationString", (string)null);

            Assert.Equal ("correct horse battery staple", settings.SecureGetString ("Password"));
            Assert.Equal ("fallback", settings.SecureGetString ("OAuthAuthorizationString", "fallback"));
            Assert.Null (settings.SecureGetBytes ("Missing"));

            var reopened = OpenSqlite ();
            Assert.Equal ("correct horse battery staple", reopened.SecureGetString ("Password"));
            Assert.Equal (user_key, reopened.SecureGetBytes ("UserKey"));

            // neither the database nor its write-ahead log holds the plain values
            var stored = Directory.GetFiles (dir, "settings.sqlite*")
                .Where (path => !path.EndsWith (".key"))
                .SelectMany (path => ReadShared (path)).ToArray ();
            // The setting name is stored readable, which proves the scan really reads the stored
            // data.
            Assert.Contains ("UserKey", Encoding.UTF8.GetString (stored));
            Assert.DoesNotContain ("battery staple", Encoding.UTF8.GetString (stored));
            Assert.False (Contains (stored, user_key));

            var key_file = Path.Combine (dir, "settings.sqlite.key");
            // The test expects a 16-byte key file.
            Assert.Equal (16, new FileInfo (key_file).Length);
            if (!OperatingSystem.IsWindows ()) {
                Assert.Equal (UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode (key_file));
            }
        }

        static byte [] ReadShared (string path)
        {
            // FileShare.ReadWrite lets this open succeed while both settings instances still hold
            // the same file open for writing.
            using (var stream = new FileStream (path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                var bytes = new MemoryStream ();
                stream.CopyTo (bytes);
                return bytes.ToArray ();
            }
        }

        static bool Contains (byte [] haystack, byte [] needle)
        {
            // The loop stops where the needle would run past the end: a 5-byte haystack and a
            // 3-byte needle try offsets 0, 1 and 2. An empty needle matches at offset 0.
            for (int i = 0; i + needle.Length <= haystack.Length; i++) {
                if (haystack.AsSpan (i, needle.Length).SequenceEqual (needle)) {
                    return true;
                }
            }
            return false;
        }
    }
}
