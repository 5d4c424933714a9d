using System;
using System.Collections.Generic;

namespace Selbevio.UI.Views
{
	// The title bar of a screen, with its optional scope button (this week / last week, you / your network...).
	// RegisterScopeButton also sets CurrentScope to current; setting CurrentScope (by the user or in code) raises
	// ScopeChanged.
	public interface IHeaderView
	{
		event Action<ScopeAction> ScopeChanged;

		string Title { get; set; }
		ScopeAction CurrentScope { get; set; }

		/// <summary>
		/// Registering sets CurrentScope, which raises ScopeChanged, so subscribe first if the
		/// first scope has to load.
		/// </summary>
		void RegisterScopeButton (IList<ScopeAction> scopes, ScopeAction current);
		void ResetScopeButton ();
	}
}
