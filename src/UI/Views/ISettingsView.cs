/*
 * A settings screen with a header. Its presenter fills in the account details, the connection
 * status and the stream-quality and auto-sync choices, and wraps the subscribe, mobile-trial and
 * gift-card actions in Started and Finished calls. The view's events report the user's buttons and
 * choices, and RefreshNeeded asks for fresh data.
 */
using System;

using Selbevio.Local;
using Selbevio.Player;

namespace Selbevio.UI.Views
{
	public interface ISettingsView : IHeaderedView, IView
	{
		event EventHandler RefreshNeeded;
		event EventHandler SubscribeButtonActivated;
		event EventHandler GiftCardButtonActivated;
		event EventHandler TermsOfServiceActivated;
		event EventHandler PrivacyPolicyActivated;
		event Action<object, HighQualityStreamSetting> HighQualityStreamSettingChosen;
		event Action<object, AutoSyncSetting> AutoSyncSettingChosen;

		void SetEmail (string email);
		void SetUserName (string name);
		void SetUserIcon (Uri uri);
		void SetAccountType (string accountType, string details);

		void SetSubscribeButtonVisible (bool visible);
		void SetSubscribeButtonTitle (string title);
		void SetSubscribeButtonEnabled (bool enabled);
		void SetGiftCardButtonEnabled (bool enabled);
		void OnSubscribeStarted ();
		void OnSubscribeFinished (bool success);
		void OnStartMobileTrialStarted ();
		void OnStartMobileTrialFinished (bool success, string message);
		void OnGiftCardApplyStarted ();
		void OnGiftCardApplyFinished (bool success);

		/// <summary>
		/// The connection state comes as separate flags, with status and action as the texts to
		/// show.
		/// </summary>
		void SetConnectionStatus (bool isOffline, string status, bool canToggle, bool isOnline, string action);
		void SetHighQualityStreamSetting (HighQualityStreamSetting setting);
		void SetAutoSyncStatus (AutoSyncSetting setting);
	}
}
