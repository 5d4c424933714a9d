/*
 * Builds the console program's session over one data folder. The constructor makes sure the
 * application data folder exists and picks the data path: the given one, or the file storage
 * provider's root when it is null. It then creates that folder, opens the settings database inside
 * it, and only after that gives file storage its provider. The factory overrides supply the base
 * class's web service, object database, images and monitors. The device id is made once and kept
 * in the settings.
 */
using System;
using System.IO;
using System.Reflection;

using Hyena;

using Selbevio.Data;
using Selbevio.Local;
using Selbevio.Local.Sqlite;
using Selbevio.Net.Secret;

namespace Selbevio.App
{
    // The platform session of the console program: creates the real stores and services of src/ over a data folder.
    public class AppSession : SessionImplementationBase
    {
        const string TAG = "AppSession";

        // The app's OAuth client; the server replacement's catalogue holds the same pair.
        public const string ClientId = "selbevio-desktop";
        public const string ClientSecret = "desktop-secret-7f3a9c";

        /// <summary>
        /// Opened in the constructor and returned by Settings; DeviceId reads and writes it.
        /// </summary>
        readonly SqliteSettings settings;

        public AppSession (string dataPath)
        {
            // DesktopFileStorageProvider roots itself in the application data folder, which must exist
            Directory.CreateDirectory (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.DoNotVerify));
            // A null path falls back to the provider's root, so without --data the session's data
            // sits with the provider's files.
            DataPath = dataPath ?? DefaultDataPath (this);
            Directory.CreateDirectory (DataPath);

            // The settings file lives inside DataPath, so the folder must exist first; Open runs
            // before any property such as DeviceId can read it.
            settings = new SqliteSettings (Path.Combine (DataPath, "settings.sqlite"), false);
            settings.Open ();

            FileStorage.Initialize (new DesktopFileStorageProvider (this));
        }

        public string DataPath { get; private set; }

        // Where DesktopFileStorageProvider keeps the files of this application.
        public static string DefaultDataPath (SessionImplementationBase session)
        {
            // A throwaway provider is built only to read its root path; no storage is initialized
            // here.
            return new DesktopFileStorageProvider (session).RootPath;
        }

        // The machine's network is what the phone would report: available, and no metered connection.
        public void ReportNetworkAvailable ()
        {
            IsNetworkConnectionAvailable = true;
            IsWifiConnectionAvailable = true;
        }

        public override ISettings Settings {
            get { return settings; }
        }

        protected override SelbevioSecretService CreateWebService ()
        {
            return new SelbevioSecretService ();
        }

        protected override ObjectModels CreateObjectModels ()
        {
            // The database is opened before ObjectModels receives it, so the models get a ready
            // connection.
            var database = new SqliteObjectDatabase (false);
            database.Open ();
            return new ObjectModels (database);
        }

        protected override Images CreateImages ()
        {
            return new Images ();
        }

        protected override SubscriptionMonitor CreateSubscriptionMonitor ()
        {
            return new SubscriptionMonitor ();
        }

        protected override UpdateMonitor CreateUpdateMonitor ()
        {
            return new AppUpdateMonitor (AppId);
        }

        protected override OfflineSync CreateOfflineSync ()
        {
            return new OfflineSync ();
        }

        public override Collection CreateCollectionForUser (User user)
        {
            return new Collection (user);
        }

        public override string AppId {
            get { return "desktop"; }
        }

        public override string AppVersion {
            get { return Assembly.GetExecutingAssembly ().GetName ().Version.ToString (3); }
        }

        public override string SystemModel {
            get { return Environment.MachineName; }
        }

        public override string SystemVersion {
            get { return Environment.OSVersion.VersionString; }
        }

        public override SelbevioDeviceType DeviceType {
            get { return SelbevioDeviceType.Android; }
        }

        public override string DeviceId {
            get {
                // The first read makes a 32-digit hexadecimal GUID (format N, no hyphens) and
                // stores it, so later reads and later runs over the same settings file return that
                // id.
                var id = Settings.Get<string> ("DeviceId", null);
                if (id == null) {
                    id = Guid.NewGuid ().ToString ("N");
                    Settings.Set<string> ("DeviceId", id);
                }
                return id;
            }
        }

        protected override string OAuthClientId {
            get { return ClientId; }
        }

        protected override string OAuthClientSecret {
            get { return ClientSecret; }
        }

        public override void ExitApplication ()
        {
            Log.Info (TAG, "Exiting");
            // Ends ThreadAssist.RunMainLoop in Program.Main, which then stops the player.
            ThreadAssist.QuitMainLoop ();
        }
    }
}
