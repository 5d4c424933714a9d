using System;
using System.Net;
using Hyena;
using Hyena.Json;
using Hyena.Net;
using Selbevio.Localization;
using Selbevio.Player;
using Selbevio.UI;
using Vernacular;
using System.Collections.Generic;

namespace Selbevio.Net.Secret
{
    /// <summary>
    /// Event args when an update to the app is available
    /// </summary>
    public sealed class UpdateAvailableEventArgs : EventArgs
    {
        public UpdateAvailableEventArgs (string[] marketplaceIdentifiers, string latestVersion, string minimumRequiredVersion, bool isUpdateRequired)
        {
            MarketplaceIdentifiers = marketplaceIdentifiers;
            LatestVersion = latestVersion;
            MinimumRequiredVersion = minimumRequiredVersion;
            IsUpdateRequired = isUpdateRequired;
        }

        public string[] MarketplaceIdentifiers { get; private set; }
        public string LatestVersion { get; private set; }
        public string MinimumRequiredVersion { get; private set; }
        public bool IsUpdateRequired { get; private set; }
    }
    
	/// <summary>
	/// Provides funtionality to autmatically check if there is an update to the app and for the user to install it
	/// </summary>
	/// <remarks>
	/// Platforms are derived from this class and implement the <see cref="InstallLatestVersion"/> method that implements
	/// how to install the latest version.  This allows this support code to live in a common place.
	/// </remarks>
	public abstract class UpdateMonitor
	{
		const string TAG = "UpdateMonitor";
		private const string LAST_CHECK_FOR_UPDATES = "LastCheckForUpdates";
		private string app_id;

		private bool is_check_for_update_running; // true if a check for update is in progress
		/// <summary>
		/// Never reset, so an optional update is offered at most once per instance. Required
		/// updates ignore it.
		/// </summary>
		private bool have_prompted_user_about_update; // true if we have already popped up a message about this update

        /// <summary>
        /// Method implemented by the derived platform specific class that actually installs the latest
        /// version of the app.
        /// </summary>
        protected abstract void InstallLatestVersion(UpdateAvailableEventArgs args);

		/// <summary>
		/// Creates an instance of this class and sets the app ID
		/// </summary>
		/// <param name="appId">
		/// Application provider string(i.e. android) a <see cref="System.String"/>
		/// </param>
		public UpdateMonitor (string appId)
		{
			this.app_id = appId;
		}

		public JsonObject CachedVersionInfo {
			get;
			set;
		}

		/// <summary>
		/// Checks if there is an update and shows the update dialog if there is one.
		/// Safe to call from any thread.
		/// </summary>
		public void CheckForUpdate ()
		{
			// Always posted to the main thread, and all exceptions are logged here, so callers on
			// any thread see none.
			ThreadAssist.ProxyToMainAlways (() => {
				try {
					CheckForUpdateCore ();
				} catch (Exception e) {
					Log.Error (TAG, e, "CheckForUpdate: Unexpected exception.");
				}
			});
		}
		
		private void CheckForUpdateCore ()
		{
			// if we're already checking for updates then nothing to do
			if (is_check_for_update_running) {
				return;
			}
			
			if (string.IsNullOrEmpty (app_id) == true) {
				// need an app id to proceed
				is_check_for_update_running = false;
				Log.Info (TAG, "CheckForUpdate: skipping while uninitialized(app_id is null or empty)");
				return;
			}
			
			long lastCheckForUpdatesTicks;
			// A missing setting becomes 0 ticks, which is DateTime.MinValue in UTC, so the first
			// check always passes the one-hour test.
			if (!Session.Settings.TryGetValue (LAST_CHECK_FOR_UPDATES, out lastCheckForUpdatesTicks))
				lastCheckForUpdatesTicks = 0;

			// scope this check to once per hour(but this will be checked if the app resumes from the background which greatly
			// increases the likelihood that the user will be prompted to update as they are using the app).
			var lastCheck = new DateTime (lastCheckForUpdatesTicks, DateTimeKind.Utc);
			Log.Info (TAG, "CheckForUpdate: last check was {0}", lastCheck);
			// Example: the last check was 40 minutes ago, so nothing is done. The stamp is only
			// written after an HTTP 200, so failed checks are retried on the next call.
			if (DateTime.UtcNow - lastCheck < TimeSpan.FromHours (1)) {
				Log.Info (TAG, "CheckForUpdate: skipping(last was less than 1 hour ago)");
				return;
			}

			is_check_for_update_running = true;
			Log.Info (TAG, "CheckForUpdate: checking now");
			
			// create the URI to the static JSON file:
			string jsonUri = string.Format ("https://www.musicservice.example/media/static/mobile/app-versions/{0}.json", app_id);
			Session.WebService.PerformHttp (ServiceHost.Follow (new Uri (jsonUri)), response => {
				try {
					if (response.ResponseStatusCode != HttpStatusCode.OK) {
						Log.Warning (TAG, "Invalid HTTP response: {0}", response.ResponseExceptionStatus);
						return;
					}
					
					// cache the version information response object:
					CachedVersionInfo = response.JsonObject;
					
					// note that we did a check:
					Session.Settings[LAST_CHECK_FOR_UPDATES] = DateTime.UtcNow.Ticks;
					
					// now process the update information:
					HandleVersionInformation (response.JsonObject);
				} catch (Exception e) {
					Log.Error (TAG, e, "Exception when trying to get latest version information({0})", jsonUri);
				} finally {
					is_check_for_update_running = false;
				}
			}, null);
		}

		/// <summary>
		/// Checks the cached version info if we have ever downloaded one.
		/// </summary>
		public void CheckCachedVersionInfoForUpdate ()
		{
			if (CachedVersionInfo != null) {
				HandleVersionInformation  (CachedVersionInfo);
			}
		}

		void HandleVersionInformation (JsonObject versionInfo)
		{
			// process the version details and if there is a new version available show the dialog:
			object marketplaceIdentifiers;
			// Missing keys leave nulls. Array items that are not strings are dropped, and a
			// missing or non-array value gives an empty list.
			versionInfo.TryGetValue ("MarketplaceIdentifiers", out marketplaceIdentifiers);
			
			string[] marketplaceIdentifiersStrings;
			string latestVersion;
			versionInfo.TryGetValue ("LatestVersion", out latestVersion);
			string minimumRequiredVersion;
			versionInfo.TryGetValue ("MinimumRequiredVersion", out minimumRequiredVersion);
			
			var marketplaceIdentifiersJsonArray = marketplaceIdentifiers as JsonArray;
			
			if (marketplaceIdentifiersJsonArray != null) {
				var creatingArray = new List<string> ();
				for (int i = 0; i < marketplaceIdentifiersJsonArray.Count; i++) {
					try {
						var item = marketplaceIdentifiersJsonArray[i] as string;
						if (item != null) {
							creatingArray.Add (item);
						}
					} catch (Exception ex) { 
						Log.Error (TAG, ex, "Malformed array for MarketplaceIdentifiers"); 
					}
				}
                marketplaceIdentifiersStrings = creatingArray.ToArray ();
			} else {
                marketplaceIdentifiersStrings = new string[] {};
			}
			
			// simple test to see if there is an update available
			Version updateVersion, minimumRequiredVersionVersion, runningVersion;
			// A failed parse leaves the value null. With a null latest version the comparison
			// below is false, so no update is offered.
			Version.TryParse (Session.AppVersion, out runningVersion);
			Version.TryParse (latestVersion, out updateVersion);
			Version.TryParse (minimumRequiredVersion, out minimumRequiredVersionVersion);
			
			string marketplaceIdentifiersString = string.Join (", ", marketplaceIdentifiersStrings);
			Log.Info (TAG, 
				"HandleVersionInformation: MarketplaceIdentifiers=[{0}], RunningVersion={1}, LatestVersion={2}, MinimumRequiredVersion={3}", 
				marketplaceIdentifiersString, runningVersion, updateVersion, minimumRequiredVersionVersion);
			
			if (runningVersion < updateVersion) {
				// Example: running 2.3.0 with latest 2.4.0. A minimum of 2.3.5 makes the update
				// required; a minimum of 2.2 leaves it optional.
				bool isUpdateRequired = minimumRequiredVersionVersion != null && runningVersion < minimumRequiredVersionVersion;

				// if the update is required we need to remove the last check for updates
				if (isUpdateRequired) {
					// Removing the stamp skips the one-hour window, so the next CheckForUpdate
					// fetches again and repeats the required prompt.
					Session.Settings.Remove (LAST_CHECK_FOR_UPDATES);
				}
				
				// an optional update is only offered once
				if (have_prompted_user_about_update) {
					if (isUpdateRequired == false) {
						return;
					}
				}
				
				var args = new UpdateAvailableEventArgs (marketplaceIdentifiersStrings,
				                                         latestVersion,
				                                         minimumRequiredVersion,
				                                         isUpdateRequired);
				Log.Info (TAG, 
					"HandleVersionInformation: raising UpdateAvailable(update required = {0}, RunningVersion = {1}, LatestVersion = {2}, MinimumRequiredVersion = {3})", 
					isUpdateRequired, runningVersion, updateVersion, minimumRequiredVersionVersion);
				
				// trigger the update feedback
				ThreadAssist.ProxyToMainAlways (() => ShowUpdateDialog (args));
				have_prompted_user_about_update = true;
			}
		}
		
		void ShowUpdateDialog (UpdateAvailableEventArgs args)
		{
			if (args.IsUpdateRequired) {
				// required updates win over everything. close the player and pop the dialog over the 
				// new session dialog
				SelbevioPlayerFrontend.Stop ();
				SelbevioPlayerFrontend.Close();
				ShowUpdateRequiredDialog (args);
			} else {
				ShowUpdateAvailableDialog (args);
			}
		}
		#region dialog appearance
		/// <summary>
		/// This method needs to be called on the main thread
		/// </summary>
		public virtual void ShowUpdateAvailableDialog (UpdateAvailableEventArgs args)
		{
            var title_string = Catalog.GetString ("Update Available");
            var message = Catalog.GetString ("A new version of [product_name] is available. Would you like to update now?");
			
            var buttons = new Dictionary<DialogButtonType, DialogButtonAttributes>();
            buttons.Add(DialogButtonType.First, new DialogButtonAttributes () {
				Title = Catalog.GetString ("Update"), 
				Activated = (o, e) => {
					InstallLatestVersion (args);
				}
			});
		    buttons.Add(DialogButtonType.Third, new DialogButtonAttributes () {
				Title = Catalog.GetString ("Not Now")
			});
			
			DialogManager.Show (title_string, message, buttons, true);
		}
		
		public virtual void ShowUpdateRequiredDialog (UpdateAvailableEventArgs args)
		{
			var title_string = Catalog.GetString ("Required Update Available");
			var message = Catalog.GetString ("A new version of [product_name] is available and must be installed in order for [product_name] to continue working.");
			
			var buttons = new Dictionary<DialogButtonType, DialogButtonAttributes>();
            buttons.Add(DialogButtonType.First, new DialogButtonAttributes () {
				Title = Catalog.GetString ("Update"),
				Activated = (o, e) => {
					InstallLatestVersion (args);
					// The app exits right after the install is started, so the old version does
					// not keep running.
					Session.ExitApplication ();
				}
			});
			
			// force the modal so the user must install the latest version
			DialogManager.Show (title_string, message, buttons, false);
		}
		#endregion
	}
}
