/*
 * Picks which subscription upsell to show a user, if any, and starts a mobile trial on request.
 * GetUpsellForUser checks the user's subscription state in a fixed order and returns one of the
 * nested private subclasses, or null when there is nothing to show. Each subclass fills the four
 * abstract text properties from the localized catalog or from a message the server supplied.
 * HandleStartMobileTrial asks the web service to start the trial and, on a usable response,
 * reloads the current user before reporting through its callback.
 */
using System;
using Hyena.Json;
using Selbevio.Data;
using Selbevio.Localization;
using Selbevio.Net;
using Selbevio.UI;

using Vernacular;

using Hyena;

namespace Selbevio.Net.Secret
{
	public abstract class SubscriptionUpsell
	{
		const string TAG = "SubscriptionUpsell";

		#region Factory

		/// <summary>
		/// The user is dereferenced at once, so it must not be null. The checks run in order: the
		/// actual subscription type, then trial eligibility for non-subscribers, then comp expiry
		/// for users whose nominal type is Unlimited or FamilyPlan, then the trial end date.
		/// </summary>
		public static SubscriptionUpsell GetUpsellForUser (User user)
		{	
			Log.Info (TAG, "SubscriptionType: {0}", user.SubscriptionType);
			Log.Info (TAG, "ActualSubscriptionType: {0}", user.ActualSubscriptionType);
			Log.Info (TAG, "IsSubscriber: {0}", user.IsSubscriber);
			Log.Info (TAG, "IsInTrial: {0} (ends {1})", user.IsInTrial, user.TrialEndDate);
			
			switch (user.ActualSubscriptionType) {
			case SubscriptionType.Unlimited:
			case SubscriptionType.FamilyPlan:
				// There are no active upsell messages for Unlimited subscribers and Family Plan subscribers
				return null;
			case SubscriptionType.Web:
				return new WebOnlyUpsell ();
			}
			
			// A non-subscriber who can start a mobile trial is offered one. One who cannot and is
			// not in a trial gets the server's trial-done message. A non-subscriber still in a
			// trial falls through to the date checks below.
			if (!user.IsSubscriber) {
				if (user.CanGetMobileTrial) {
					return new CanStartMobileTrialUpsell (user.StartTrialMessage);
				} else if (!user.IsInTrial) {
					return new NotInTrialUpsell (user.TrialDoneMessage);
				}
			}
			// if the user is subscribed to a complimentary account and it is about to expire
			// we need to remind them to renew, so check if they are and if they are then
			// we throw them a bone:
			if (user.SubscriptionType == SubscriptionType.Unlimited || user.SubscriptionType == SubscriptionType.FamilyPlan) {
				// The actual type is not Unlimited or FamilyPlan here, but the nominal type is. A
				// comp end date of today or tomorrow gives an expiry reminder, and any other set
				// date gives no upsell. An unset date falls through to the checks below.
				if (user.CompEndDate != default (DateTime)) {
					if (user.CompEndDate.Date == DateTime.Today) {
						return new CompWillExipireTodayUpsell ();
					} else if (user.CompEndDate.Date == DateTime.Today.AddDays (1)) {
						return new CompWillExipireTomorrowUpsell ();
					}
					return null;
				}
			}
			
			// otherwise just run through our checks
			if (user.IsSubscriber) {
				return null;
			} else if (user.TrialEndDate.Date == DateTime.Today) {
				// Only calendar dates are compared. A trial ending at 23:00 today matches this
				// branch at any hour of today, and one ending at 01:00 tomorrow matches the next
				// branch.
				return new TrialEndsTodayUpsell ();
			} else if (user.TrialEndDate.Date == DateTime.Today.AddDays (1)) {
				return new TrialEndsTomorrowUpsell ();
			} else if (user.TrialEndDate.Date < DateTime.Today) {
				return new NotInTrialUpsell (user.TrialDoneMessage);
			} else {
				// Only the date part is passed on, so an end at 18:00 on some day is kept as
				// midnight of that day.
				return new TrialEndsInTheFutureUpsell (user.TrialEndDate.Date);
			}

		}

		/// <summary>
		/// The callback gets true and the server message only when the request succeeds, the result
		/// is a JSON object, and it holds a "success" value that reads as a bool. The user is
		/// reloaded before the callback runs. Every other path, including a user who cannot get a
		/// mobile trial, calls back with false and null. A null callback is allowed.
		/// </summary>
		public static void HandleStartMobileTrial (User user, Action<bool, string> callback) {
			if (user.CanGetMobileTrial) {
				Session.WebService.StartMobileTrial (response => {
					if (response.Success) {
						JsonObject json = response.Result as JsonObject;
						if (json != null) {
							string message;
							bool success;
							if (json.TryGetValue ("success", out success)) {
								json.TryGetValue ("message", out message);
								Session.ReloadCurrentUser (aUser => {
									if (callback != null) {
										callback (true, message);	
									}
								});
								// Returning here stops the failure callback below from also
								// firing.
								return;
							}
						}
					}
					if (callback != null) {
						callback (false, null);	
					}
				}, user);
			} else if (callback != null) {
				callback (false, null);
			}
		}

		#endregion	
			
		#region Upsells for users who are not in trial

		class WebOnlyUpsell : SubscriptionUpsell {
			public WebOnlyUpsell ()
			{
			}

			public override string Title {
				get {
					return SelbevioCatalog.Upgrade;
				}
			}

			public override string Action {
				get {
					return SelbevioCatalog.UpgradeNow;
				}
			}

			public override string AccountTypeMessage {
				get {
					return SelbevioCatalog.AccountTypeSelbevioWeb;
				}
			}

			public override string Message {
				get {
					return SelbevioCatalog.SelbevioWebUpsellToUnlimited;
				}
			}
		}
		
		/// <summary>
		/// Supplies the Subscribe title and action, so subclasses only add the account-type line
		/// and the message. CanStartMobileTrialUpsell replaces all four.
		/// </summary>
		abstract class UnsubscribedUpsell : SubscriptionUpsell
		{
			protected UnsubscribedUpsell ()
			{
			}

			public override string Title {
				get {
					return SelbevioCatalog.Subscribe;
				}
			}

			public override string Action {
				get { 
					return SelbevioCatalog.SubscribeNow;
				}
			}
		}
		
		class TrialEndsTodayUpsell : UnsubscribedUpsell
		{
			public TrialEndsTodayUpsell ()
			{
			}

			public override string AccountTypeMessage {
				get {
					return SelbevioCatalog.TrialEndsToday;
				}
			}

			public override string Message {
				get {
					return SelbevioCatalog.TrialEndsTodayUpsell;
				}
			}
		}

		class TrialEndsTomorrowUpsell : UnsubscribedUpsell
		{
			public TrialEndsTomorrowUpsell ()
			{
			}

			public override string AccountTypeMessage {
				get {
					return SelbevioCatalog.TrialEndsTomorrow;
				}
			}

			public override string Message {
				get {
					return SelbevioCatalog.TrialEndsTomorrowUpsell;
				}
			}
		}

		class TrialEndsInTheFutureUpsell : UnsubscribedUpsell
		{
			DateTime trial_end_date;
			
			public TrialEndsInTheFutureUpsell (DateTime trialEndDate)
			{
				trial_end_date = trialEndDate;
			}

			public override string AccountTypeMessage {
				get {
					// TimeSpan.Days truncates. With the end stored as midnight and now 2 days 12
					// hours before it, the count shown is 2.
					return SelbevioCatalog.GetTrialDaysRemainingString ((trial_end_date - DateTime.Now).Days);
				}
			}

			public override string Message {
				get {
					return SelbevioCatalog.GetTrialEndsOnDateString (trial_end_date);
				}
			}
		}
		
		class CompWillExipireTodayUpsell : UnsubscribedUpsell
		{
			public CompWillExipireTodayUpsell ()
			{
			}
			
			public override string AccountTypeMessage {
				get {
					return SelbevioCatalog.CompEndsToday;
				}
			}

			public override string Message {
				get {
					return SelbevioCatalog.CompEndsTodayUpsell;
				}
			}
		}
			
		class CompWillExipireTomorrowUpsell : UnsubscribedUpsell
		{
			public CompWillExipireTomorrowUpsell ()
			{
			}
			
			public override string AccountTypeMessage {
				get {
					return SelbevioCatalog.CompEndsTomorrow;
				}
			}

			public override string Message {
				get {
					return SelbevioCatalog.CompEndsTomorrowUpsell;
				}
			}
		}
		
		class CanStartMobileTrialUpsell : UnsubscribedUpsell {
			string message;
			
			public CanStartMobileTrialUpsell (string aMessage)
			{
				message = aMessage;
			}
			
			public override string Title {
				get {
					return SelbevioCatalog.FreeTrial;
				}
			}

			public override string Action {
				get { 
					return SelbevioCatalog.StartFreeMobileTrial;
				}
			}
			
			public override string AccountTypeMessage {
				get {
					return SelbevioCatalog.NoMobileAccess;
				}
			}

			public override string Message {
				get {
					return message;
				}
			}
		}
		
		class NotInTrialUpsell : UnsubscribedUpsell {
			string message;

			public NotInTrialUpsell (string aMessage)
			{
				message = aMessage;
			}

			public override string AccountTypeMessage {
				get {
					return SelbevioCatalog.AccountOrTrialExpired;
				}
			}

			public override string Message {
				get {
					return message;
				}
			}
		}
		
		#endregion
		
		/// <summary>
		/// Each concrete upsell supplies these four strings, either directly or through
		/// UnsubscribedUpsell for Title and Action.
		/// </summary>
		public abstract string Title { get; }
		public abstract string Message { get; }
		public abstract string Action { get; }
		public abstract string AccountTypeMessage { get; }
	}
}
