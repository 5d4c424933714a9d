using System;
using System.Threading;
using Hyena;
using Selbevio.Data;
using Selbevio.Player;

namespace Selbevio.Net.Secret
{
	public class SessionStatusArgs : EventArgs
	{
		public SessionStatusArgs ()
		{
		}

		public SessionStatus OldStatus { get; set; }
		public SessionStatus NewStatus { get; set; }
	}

	public class SubscriptionChangedEventArgs : EventArgs
	{
		public SubscriptionChangedEventArgs (
			global::Selbevio.Data.SubscriptionType oldSubType,
			global::Selbevio.Data.SubscriptionType newSubType,
			global::Selbevio.Data.User user)
		{
			OldSubscription = oldSubType;
			NewSubscription = newSubType;
			User = user;
		}
		
		public global::Selbevio.Data.SubscriptionType OldSubscription {
			get;
			private set;
		}
		
		public global::Selbevio.Data.SubscriptionType NewSubscription {
			get;
			private set;
		}
		
		public global::Selbevio.Data.User User {
			get;
			private set;
		}
	}

	public class SubscriptionNagEventArgs : EventArgs
	{
		public SubscriptionNagEventArgs (global::Selbevio.Data.SubscriptionType subType, global::Selbevio.Data.User user)
		{
			SubscriptionType = subType;
			User = user;
		}
		
		public global::Selbevio.Data.SubscriptionType SubscriptionType {
			get;
			private set;
		}
		
		public global::Selbevio.Data.User User {
			get;
			private set;
		}
	}

	/// <summary>
	/// Watches connectivity and the current user's subscription. It reloads the user when the
	/// service is reachable, raises change and nag events, and signs the user out once the offline
	/// allowance runs out.
	/// </summary>
	public class SubscriptionMonitor
	{
		const string TAG = "SubscriptionMonitor";
		/// <summary>
		/// Six hours between nags; the nag timer uses this both as its first due time and as its
		/// period.
		/// </summary>
		static TimeSpan NAG_INTERVAL = new TimeSpan(6, 0, 0);
		/// <summary>
		/// The four-argument constructor takes days first, so this is 24 days, not 24 hours.
		/// </summary>
		static TimeSpan FORCE_ONLINE_INTERVAL = new TimeSpan(24, 0, 0, 0);
		DateTime lastTrialNagTime;
		Timer nagTimer;
		Timer trialExpiryTimer;
		Timer offline_expiry_timer;
		bool loading;

		public SubscriptionMonitor ()
		{
			// Subscribe to connection status
			Session.ConnectionStatusChanged += OnConnectionStatusChanged;
			// MinValue makes the first CheckAndNag see the last nag as more than six hours ago, so
			// it nags at once.
			lastTrialNagTime = DateTime.MinValue;
			loading = false;
		}
		event EventHandler<SubscriptionChangedEventArgs> subscription_changed_event;
		public event EventHandler<SubscriptionChangedEventArgs> SubscriptionChangedEvent {
			add {
				subscription_changed_event += value;
				
				// when Android bridge resumes from suspend and connects, this might be the first
				// time we reloaded the user, so update:
				
				if (Session.IsSelbevioServiceAccessible) {
					Log.Info (TAG, "Added a SubscriptionChangedEvent listener, manually reloading user to re-check");
					ReloadAndCheckSubscription ();
				}
			}
			remove {
				subscription_changed_event -= value;
			}
		}
		
		event EventHandler<SubscriptionNagEventArgs> subscription_nag_event;
		public event EventHandler<SubscriptionNagEventArgs> SubscriptionNagEvent {
			add {
				subscription_nag_event += value;
				// While a reload is pending, its callback will call CheckAndNag with the fresh
				// user, so the check is skipped here.
				if (!loading) {
					CheckAndNag (Session.CurrentUser);
				}
			}
			remove {
				subscription_nag_event -= value;
			}
		}

		public bool SuppressNagEvents { get; set; }
		
		private void OnConnectionStatusChanged (object sender, EventArgs e)
		{
			Log.Info (TAG, "Session.IsSelbevioServiceAccessible = {0}", Session.IsSelbevioServiceAccessible);
			
			// Coming back online cancels the pending forced sign-out; the reload lets the server
			// decide the user's state instead.
			if (Session.IsSelbevioServiceAccessible) {
				// if there is connectivity then update the user and check for upgrade-ish things
				ReloadAndCheckSubscription ();
				// we don't need to force online now that we have access again
				if (offline_expiry_timer != null) {
					offline_expiry_timer.Dispose ();
					offline_expiry_timer = null;
				}
			} else {
				// check current manual offline state to see if we need to sign out
				CheckManuallyOffline ();
			}
		}

		/// <summary>
		/// Returns the remaining offline time is allowed until a user should not continue to be
		/// allowed in offline mode.
		/// </summary>
		TimeSpan GetOfflineTimespanUntilAllowance (User user, TimeSpan offlineAllowance)
		{
			// check this user's expiration state:
			var trialEnd = user.IsInTrial ? user.TrialEndDate : DateTime.MaxValue;
			// and get the "out of reach" expiry as 24 hours after last getting any updates from the server:
			var nextServerCheck = user.Timestamp + offlineAllowance;
			
			// get the which ever of the two options creates the shortest amount of time since we
			// might not have another chance to deauthenticate until the trial ends.
			if (trialEnd < nextServerCheck) {
				nextServerCheck = trialEnd;
			}
			
			// and see how long we've got before we reach that point:
			return nextServerCheck - DateTime.UtcNow;
		}

		private void CheckManuallyOffline ()
		{
			var user = Session.CurrentUser;
			if (user == null) {
				return;
			}
			
			// A null user returns above, so there is no one to sign out.
			var offlineTimeLeft = GetOfflineTimespanUntilAllowance (user, FORCE_ONLINE_INTERVAL);
			
			// check if we're allowed to continue being in this mode:
			if (offlineTimeLeft > TimeSpan.Zero) {
				// user can continue out of sync:
				Log.Info (TAG, "Manual offline state may continue. Recheck in {0} seconds.", (int)offlineTimeLeft.TotalSeconds);
				// if we don't have a timer these, set it up for the time we have until we need to sign out
				if (offline_expiry_timer == null) {
					// One-shot timer (period Infinite), run on the main thread. The cast to int
					// holds here: 24 days is 2,073,600,000 ms, just under int.MaxValue. A longer
					// allowance would overflow.
					offline_expiry_timer = new Timer (state => ThreadAssist.ProxyToMain (() => {
						// already fired, so we don't need to retrigger it:
						Log.Info (TAG, "Timer callback for CheckManuallyOffline invoked");
						// The timer disposes itself before rechecking, so the recheck can arm a
						// new one.
						offline_expiry_timer.Dispose ();
						offline_expiry_timer = null;
						// and recheck, which will loop back if needed or kick off a deauthentication
						CheckManuallyOffline ();
					}), null, (int)offlineTimeLeft.TotalMilliseconds, Timeout.Infinite);
				}
			} else {
				// user has been too long out of sync
				if (Session.IsManuallyOffline) Session.IsManuallyOffline = false;
				// see if we're back online
				if (Session.IsSelbevioServiceAccessible) {
					// if we are online, then reload and let the server decide what to do with
					// the user (whether they are expired or not):
					Log.Info (TAG, "Connection available. Reloading user.");
					ReloadAndCheckSubscription ();
				} else {
					// not going to be able to get an updated user from the server, so we need
					// to deauthenticate them:
					Log.Info (TAG, "Signing out due to no connection (cannot reload user).");
					Session.Deauthenticate (DeauthenticationReason.OfflineForTooLong, false);
				}
			}
		}

		private void ReloadAndCheckSubscription ()
		{
			var oldUser = Session.CurrentUser;
			if (oldUser == null) {
				// No subscription checking or nagging to do
				return;
			}
			// Captured before the reload so the callback can tell whether the subscription
			// changed.
			var oldActualSubscription = oldUser.ActualSubscriptionType;
			
			Log.Info (TAG, "Reloading current user");
			// Stays true until the reload callback runs; until then, nag listeners being added do
			// not trigger their own check.
			loading = true;
			Session.ReloadCurrentUser (user => {
				// Nagging is rechecked with the reloaded user before the change event is raised.
				CheckAndNag (user);
				loading = false;
				
				// SuppressNagEvents also silences subscription change events, not only nags.
				if (user.ActualSubscriptionType != oldActualSubscription && !SuppressNagEvents) {
					Log.Info (TAG, "User subscription has changed from " + oldActualSubscription + " => " + user.ActualSubscriptionType);
					if (subscription_changed_event != null) {
						Log.Info (TAG, "Notifying user of subscription change");
						subscription_changed_event (this, new SubscriptionChangedEventArgs (oldActualSubscription, user.ActualSubscriptionType, user));
					}
				}
			});
		}

		public void CheckAndNag (User user)
		{
			if (user == null) {
				return;
			}
			// Stop all timers and start them again as needed
			if (trialExpiryTimer != null) {
				trialExpiryTimer.Dispose ();
			}
			
			if (user.ActualSubscriptionType != SubscriptionType.Unlimited) {
				// More flavors of trials
				Log.Info (TAG, "User is not an Unlimited subscriber.");
				
				if (nagTimer == null) {
					Log.Info (TAG, "Creating new nag timer with interval: " + NAG_INTERVAL);
					// The timer callback keeps the user from the call that created it, so nag args
					// always carry that first user.
					nagTimer = new Timer (delegate {
						ThreadAssist.ProxyToMain (() => {
							Log.Info (TAG, "Nag timer firing!");
							if (subscription_nag_event != null && !SuppressNagEvents) {
								Log.Info (TAG, "Nagging user");
								subscription_nag_event (this, new SubscriptionNagEventArgs (user.ActualSubscriptionType, user));
								// Only updated when a nag was actually raised; suppressed or
								// unheard nags do not count.
								lastTrialNagTime = DateTime.Now;
							}
						});
					}, null, NAG_INTERVAL, NAG_INTERVAL);
				}
				
				// More than six hours since the last nag, or never nagged: fire now, then keep the
				// six-hour period.
				if (lastTrialNagTime + NAG_INTERVAL < DateTime.Now) {
					Log.Info (TAG, "Last nagged user at: " + lastTrialNagTime + ", triggering a nag now");
					nagTimer.Change (new TimeSpan (0), NAG_INTERVAL);
				}
				
				if (user.IsInTrial) {
					var expiryTimeSpan = user.TrialEndDate - DateTime.Now;
					
					Log.Info (TAG, "Setting up a trial expiry timer to trigger in: " + expiryTimeSpan);
					try {
						// new TimeSpan(-1) is one negative tick, which truncates to 0 ms, so the
						// timer fires once. A trial that has already ended gives a negative due
						// time, and one more than about 49.7 days away gives a too-large one.
						// Timer rejects both with ArgumentOutOfRangeException, and then no expiry
						// timer is set.
						trialExpiryTimer = new Timer (o => {
							Log.Info (TAG, "Trial expiry timer firing");
							ThreadAssist.ProxyToMain (() => ReloadAndCheckSubscription ());
						}, null, expiryTimeSpan, new TimeSpan (-1));
					} catch (ArgumentOutOfRangeException e) {
						// On some devices (HTC?) if you set the clock back and forth it can cause 
						// nagging to fail at some point.
						Log.Error (TAG, e, "Failed to set trial expiry timer, device clock may be invalid");
					}
				}
			}
		}
	}
}
