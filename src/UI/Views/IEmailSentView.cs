namespace Selbevio.UI.Views
{
	// The screen shown once the sign-up invitation e-mail has been sent.
	public interface IEmailSentView : IView
	{
	}
}
