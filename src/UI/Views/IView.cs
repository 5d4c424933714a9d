namespace Selbevio.UI.Views
{
	// A screen (or part of one) that a presenter drives; Presenter<TView> takes any IView.
	public interface IView
	{
	}
}
