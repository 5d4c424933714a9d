/*
 * Drives the sign-up form from field entry to a signed-in session. Each edit re-checks that the
 * fields are complete. Submitting runs the password checks and, if needed, the terms-of-service
 * prompt, then sends the sign-up request from a thread-pool worker. A successful response signs
 * the user in with the returned email and the form's password. The result of that sign-in arrives
 * through Session.SessionStatusChanged, which either navigates onward (registering a carrier
 * subscription first for Syrafen) or reports a login failure. Handlers attached in the constructor
 * are detached in Dispose, and the worker, completion and main-thread callbacks check Disposed
 * before touching the view.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Hyena;
using Hyena.Json;

using Selbevio.Data;
using Selbevio.Localization;
using Selbevio.MobileCarrier;
using Selbevio.MobileCarrier.Subscription;
using Selbevio.Net;
using Selbevio.Net.Secret;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
	public class SignUpRegistrationPresenter : Presenter<ISignUpRegistrationView>
	{
		private const string TAG = "SignUpRegistrationPresenter";
		
		public SignUpRegistrationPresenter(ISignUpRegistrationView view) : base(view)
		{
			view.FieldEdited += OnFieldEdited;
			view.SignUpUserProfileActivated += OnSignUpUserProfileActivated;

			Session.SessionStatusChanged += OnSessionStatusChanged;

			// Syrafen carriers see extra register options; the option chosen later decides which
			// subscription operation runs once the session is ready.
			if(MobileCarrierHelper.MobileCarrierType == MobileCarrierType.Syrafen)
			{
				view.SetSyrafenRegisterOptionsVisible(true);
			}

			// A form with no confirmation code can never pass AllFieldsFilled, so the problem is
			// reported at once; pressing OK hands control back to the view through
			// OnInvalidRegistrationCode.
			if(string.IsNullOrEmpty(view.ConfirmationCode))
			{
				var buttons = new Dictionary<DialogButtonType, DialogButtonAttributes>
				{
					{DialogButtonType.Positive, new DialogButtonAttributes
					{
						Title = Vernacular.Catalog.GetString("OK"),
						Activated = (sender, e) => view.OnInvalidRegistrationCode()
					}}
				};
				Log.Error(TAG, "Invalid confirmation code: {0}", view.ConfirmationCode);
				DialogManager.Show(Vernacular.Catalog.GetString("Invalid confirmation code"), null, buttons, false);
			}
		}

		public override void Dispose()
		{
			view.FieldEdited -= OnFieldEdited;
			view.SignUpUserProfileActivated -= OnSignUpUserProfileActivated;

			Session.SessionStatusChanged -= OnSessionStatusChanged;

			base.Dispose();
		}

		/// <summary>
		/// Birthdate is not checked here. Gender must be exactly "m" or "f", so "M" or an empty
		/// value leaves the form incomplete.
		/// </summary>
		private bool AllFieldsFilled()
		{
			return
				!string.IsNullOrEmpty(view.ConfirmationCode) &&
				!string.IsNullOrEmpty(view.FirstName) &&
				!string.IsNullOrEmpty(view.LastName) &&
				!string.IsNullOrEmpty(view.Password) &&
				!string.IsNullOrEmpty(view.Confirm) &&
				!string.IsNullOrEmpty(view.Location) &&
				!string.IsNullOrEmpty(view.UserName) &&
				(view.Gender == "m" || view.Gender == "f");
		}
		
		void OnFieldEdited(object sender, EventArgs e)
		{
			// Runs on every edit, so the save button's enabled state always follows the current
			// field contents.
			view.UpdateSaveButtonState(AllFieldsFilled());
		}

		void OnSignUpUserProfileActivated(object sender, EventArgs e)
		{
			// The checks run in order and only the first failure is shown; for example, password
			// "abc" with confirm "abd" reports the too-short message, not the mismatch.
			bool good = AllFieldsFilled();
			
			if(!good)
			{
				DialogManager.Show(SelbevioCatalog.ErrorString, SelbevioCatalog.SignUpRegistrationFormEmptyMessage);
			}
			else if(view.Password.Length < 6)
			{
				DialogManager.Show(SelbevioCatalog.ErrorString, SelbevioCatalog.SignUpPasswordTooShortMessage);
				good = false;
			}
			else if(view.Password != view.Confirm)
			{
				DialogManager.Show(SelbevioCatalog.ErrorString, SelbevioCatalog.SignUpPasswordsDoNotMatchMessage);
				good = false;
			}
			
			if(good)
			{
				// Both dialog buttons record the choice in Session.AcceptedEula before continuing,
				// so Cancel also reaches OnSignUpEulaReviewed and ends in the not-accepted error.
				if(Session.AcceptedEula)
				{
					OnSignUpEulaReviewed(this, null);
				}
				else
				{
					var responseDict = new Dictionary<DialogButtonType, DialogButtonAttributes>
					{
						{DialogButtonType.Positive, new DialogButtonAttributes
						{
							Title = SelbevioCatalog.Accept,
							Activated = (senderPositive, e2) =>
							{
								Session.AcceptedEula = true; 
								OnSignUpEulaReviewed(this, null);
							}
						}},
						{DialogButtonType.Negative, new DialogButtonAttributes
						{
							Title = SelbevioCatalog.Cancel,
							Activated = (senderNegative, e2) =>
							{
								Session.AcceptedEula = false;
								OnSignUpEulaReviewed(this, null);
							}
						}}
					};
					DialogManager.ShowWebAlert(SelbevioCatalog.TermsOfServiceTitle, SelbevioCatalog.TermsOfServiceUrl, responseDict);
				}
			}
		}

		void OnSignUpEulaReviewed(object sender, EventArgs e)
		{
			if(Session.AcceptedEula)
			{
				view.OnAuthenticationStarted();
				
				if(MobileCarrierHelper.MobileCarrierType == MobileCarrierType.Syrafen)
				{
					// Subscription nag events are suppressed for Syrafen while sign-up and the
					// following sign-in are in progress.
					Session.SubscriptionMonitor.SuppressNagEvents = true;
				}

				// The parts are not zero-padded: 7 March 2001 becomes "2001-3-7".
				string date = view.Birthdate.Year + "-" + view.Birthdate.Month + "-" + view.Birthdate.Day;
				// The view's values are copied into locals on the calling thread, so the worker
				// never reads the view.
				string confirmationCode = view.ConfirmationCode;
				string firstName = view.FirstName;
				string lastName = view.LastName;
				string gender = view.Gender;
				string password = view.Password;
				string confirm = view.Confirm;
				string userName = view.UserName;
				string location = view.Location;
				ThreadPool.QueueUserWorkItem(delegate
				{
					if(Disposed) return;
					Session.IsManuallyOffline = false;
					// SignupUser is not called directly; it is passed as the action to
					// TemporaryApplicationAuthenticate.
					Session.WebService.TemporaryApplicationAuthenticate(() =>
						Session.WebService.SignupUser(confirmationCode, firstName, lastName, date, gender,
						password, confirm, Session.AcceptedEula, userName, location,
						SubscriptionProvider.Selbevio, OnSignupComplete));		
				});
			}
			else
			{
				DialogManager.Show(SelbevioCatalog.ErrorString, SelbevioCatalog.TermsOfServiceNotAcceptedMessage);
			}
		}
		
		void OnSignupComplete(SelbevioResult<JsonObject> response)
		{
			if(Disposed) return;
			
			bool success = false;
			if(response.Success && response.Result != null)
			{
				// success stays false unless the response carries a "success" value of true.
				response.Result.TryGetValue("success", out success);
			}

			string email;
			// A success flag without an "email" value takes the failure path. The outcome of
			// Authenticate is handled in OnSessionStatusChanged, not here.
			if(success && response.Result.TryGetValue("email", out email))
			{
				Session.Authenticate(email, view.Password);
			}
			else
			{
				string reason = SelbevioCatalog.GenericError;
				JsonObject response_dict;
				// Each value under "errors" is read as an array of strings, and each string
				// becomes its own bullet line; {"password":["too short"],"username":["taken"]}
				// gives "\n* too short\n* taken".
				if(response.Result != null && response.Result.TryGetValue("errors", out response_dict))
				{
					string errors = string.Empty;
					foreach(JsonArray error_list in response_dict.Values)
					{
						foreach(string error in error_list)
						{
							errors += "\n* " + error;
						}
					}
					reason = Vernacular.Catalog.Format(SelbevioCatalog.SignUpRegistrationFailedMessage, errors);
				}
				// The view and the dialog are updated on the main thread, and only if the
				// presenter was not disposed in the meantime.
				ThreadAssist.ProxyToMain(() =>
				{
					if(Disposed) return;
					view.OnAuthenticationFinished(false);
					DialogManager.Show(SelbevioCatalog.ErrorString, reason);
				});
			}
		}

		void OnSessionStatusChanged(object sender, EventArgs e)
		{
			Action action = null;
			if(Session.CurrentSessionStatus == SessionStatus.Ready)
			{
				action = () =>
				{
					view.OnAuthenticationFinished(true);

					// A gift-card choice runs StoreInfo and always sends the gift-card flag,
					// whatever the result. Any other choice runs OptIn and lets the server's
					// answer decide the extras.
					if(Session.SupportsSyrafenBilling && MobileCarrierHelper.MobileCarrierType == MobileCarrierType.Syrafen)
					{
						//register carrier subscription
						if(view.SelectedSyrafenSignupOption == SyrafenSignupOptions.GiftCard)
						{
							SubscriptionHelper.SetSyrafenCarrierSubscription(result =>
								NavigateToSpringboard(new Dictionary<string,string>{{"show_gift_card_dialog", "true"}}),
								SubscriptionOperation.StoreInfo);
						}
						else
						{
							SubscriptionHelper.SetSyrafenCarrierSubscription(result =>
							{
								var dict = new Dictionary<string,string>();
								var jsonResult = result.Result;
								bool success = false;
								string message = null;
								// A null result gives the generic error, and success=false gives
								// the server's message, which may be null. Success leaves dict
								// null, so no dialog is requested.
								if(jsonResult == null)
								{
									dict.Add("show_error_dialog", SelbevioCatalog.GenericError);
								}
								else
								{
									jsonResult.TryGetValue("success", out success);
									jsonResult.TryGetValue("message", out message);
									if(!success)
									{
										dict.Add("show_error_dialog", message);
									}
									else
									{
										dict = null;
									}
								}
								NavigateToSpringboard(dict);
							}, SubscriptionOperation.OptIn);
						}
					}
					else
					{
						NavigateToSpringboard(null);
					}
				};
			}
			else if(Session.PreviousSessionStatus == SessionStatus.Connecting &&
				Session.CurrentSessionStatus == SessionStatus.NotReady)
			{
				action = () =>
				{
					view.OnAuthenticationFinished(false);
					DialogManager.Show(SelbevioCatalog.ErrorString, SelbevioCatalog.LoginFailedMessage);
				};
			}

			if(action != null)
			{
				ThreadAssist.ProxyToMain(() =>
				{
					if(!Disposed)
					{
						action();
					}
				});
			}
		}

		/// <summary>
		/// The initial navigation, with any dialog extras, happens before the view is told the
		/// session is ready.
		/// </summary>
		private void NavigateToSpringboard(IDictionary<string, string> extras)
		{
			view.DoInitialNavigation(extras);
			view.OnSessionReady();
		}
	}
}
