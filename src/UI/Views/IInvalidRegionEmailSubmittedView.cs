namespace Selbevio.UI.Views
{
	// The screen shown once the e-mail to notify has been left on the invalid-region screen.
	public interface IInvalidRegionEmailSubmittedView : IView
	{
	}
}
