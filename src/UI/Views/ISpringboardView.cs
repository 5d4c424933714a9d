/*
 * Contract for a springboard view whose destinations are identified by Type, with active and
 * enabled set separately.
 */
using System;

namespace Selbevio.UI.Views
{
	public interface ISpringboardView : IHeaderedView, IView
	{
		event Action<object, Type> DestinationActivated;

		void SetDestinationEnabled(Type destination, bool active,  bool enabled);
	}
}
