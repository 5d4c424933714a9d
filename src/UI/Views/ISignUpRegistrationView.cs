/*
 * Contract for the registration step of sign-up. It holds a confirmation code and profile fields,
 * and raises FieldEdited and SignUpUserProfileActivated for the caller to handle. It can enable
 * the save button, report an invalid code, and show or hide the registration options.
 */
using System;
using System.Collections.Generic;

using Selbevio.MobileCarrier.Subscription;

namespace Selbevio.UI.Views
{
	public interface ISignUpRegistrationView : IHeaderedView, IView
	{
		event EventHandler FieldEdited;
		event EventHandler SignUpUserProfileActivated;

		string ConfirmationCode { get; set; }
		string FirstName { get; set; }
		string LastName { get; set; }
		string Password { get; set; }
		string Confirm { get; set; }
		string Location { get; set; }
		string UserName { get; set; }
		string Gender { get; set; }
		DateTime Birthdate { get; set; }

		void UpdateSaveButtonState(bool enabled);
		void OnInvalidRegistrationCode();
		/// <summary>
		/// Unlike the sign-in view's parameterless version, this one takes a string-to-string
		/// dictionary of extras.
		/// </summary>
		void DoInitialNavigation(IDictionary<string, string> extras);
		void OnAuthenticationStarted();
		void OnAuthenticationFinished(bool success);
		void OnSessionReady();

		void SetSyrafenRegisterOptionsVisible(bool visible);
		/// <summary>
		/// Read-only, so only the view decides which option is selected.
		/// </summary>
		SyrafenSignupOptions SelectedSyrafenSignupOption { get; }
	}
}
