using System;
using System.Diagnostics;
using System.IO;

using Hyena;
using Hyena.Json;

using Selbevio.MobileCarrier;
using Selbevio.MobileCarrier.Subscription;
using Selbevio.Net;
using Selbevio.Net.Secret;
using Selbevio.UI;

namespace Selbevio.App
{
    // The platform pieces behind the doors of src/ (ImplementationContainer<T>), as this machine has them.

    // A desktop program has no store app: installing opens the first marketplace identifier that is an address.
    public class AppUpdateMonitor : UpdateMonitor
    {
        const string TAG = "AppUpdateMonitor";

        public AppUpdateMonitor (string appId) : base (appId)
        {
        }

        protected override void InstallLatestVersion (UpdateAvailableEventArgs args)
        {
            foreach (var identifier in args.MarketplaceIdentifiers) {
                Uri uri;
                if (Uri.TryCreate (identifier, UriKind.Absolute, out uri)) {
                    NavigationManager.NavigateToExternalUri (uri);
                    return;
                }
            }
            Log.Warning (TAG, "No address to install version {0} from", args.LatestVersion);
        }
    }

    // Mains power: never on battery.
    public class AppPower : PowerImplementationBase
    {
    }

    // No SIM card: no mobile carrier.
    public class NoMobileCarrier : MobileCarrierHelperBase
    {
        public override string CarrierName { get { return null; } }
        public override string CarrierNetworkName { get { return null; } }
        public override string CarrierMccMnc { get { return null; } }
        public override string DeviceImsi { get { return null; } }
    }

    // Carrier billing goes to the service, which answers for this device as it does for any unpaid user.
    public class AppSubscriptionHelper : ISubscriptionHelper
    {
        public void SetSyrafenCarrierSubscription (SelbevioResultCallback<JsonObject> callback, SubscriptionOperation operation)
        {
            Session.WebService.SetCarrierSubscription (callback, operation, new JsonObject ());
        }

        public void ShowSyrafenGiftCardDialog ()
        {
            DialogManager.Show (Vernacular.Catalog.GetString ("No mobile carrier"),
                Vernacular.Catalog.GetString ("Gift cards of a mobile carrier need its SIM card."));
        }
    }

    // The process: its log is kept as JSON lines in the data folder, which the submit-log screen sends.
    public class AppProcess : ApplicationProcess
    {
        public AppProcess (string dataPath)
        {
            LogPath = Path.Combine (dataPath, "selbevio.log");
            Initialize ();
        }

        public string LogPath { get; private set; }

        protected override Stream OpenLogStream ()
        {
            return new FileStream (LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        }

        public override string ProcessName {
            get { return "Selbevio"; }
        }

        public override long CurrentMemoryUsage {
            get { return Process.GetCurrentProcess ().WorkingSet64; }
        }

        public override long MemoryUsageLimit {
            get { return GC.GetGCMemoryInfo ().TotalAvailableMemoryBytes; }
        }

        public override long DeviceTotalMemory {
            get { return GC.GetGCMemoryInfo ().TotalAvailableMemoryBytes; }
        }
    }

    public class AppLogSubmitter : LogSubmitterImplementationBase
    {
        readonly string log_path;

        public AppLogSubmitter (string logPath)
        {
            log_path = logPath;
        }

        public override string ReadLog ()
        {
            using (var stream = new FileStream (log_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader (stream)) {
                return reader.ReadToEnd ();
            }
        }
    }
}
