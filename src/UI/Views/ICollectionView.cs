using System;

using Selbevio.Data;

namespace Selbevio.UI.Views
{
	// The artists of a user's collection, and the collection radio.
	public interface ICollectionView : IListModelView<Artist>, IHeaderedView
	{
		/// <summary>
		/// Raised when the user starts the collection radio.
		/// </summary>
		event EventHandler CollectionRadioActivated;

		void SetCollectionRadioEnabled (bool enabled);
		void SetCollectionRadioLoading (bool loading);
	}
}
