/*
 * An e-mail field that reports edits and is told whether a local check accepted the address.
 */
using System;

namespace Selbevio.UI.Views
{
	public interface IEmailView
	{
		event EventHandler EmailTextFieldChanged;

		string Email { get; set; }

		void OnLocalEmailValidationFinished (bool valid);
	}
}
