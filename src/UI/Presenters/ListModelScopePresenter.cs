/*
 * Adds a scope selector to a headered list presenter. A subclass calls InitScope with its starting
 * scope, which registers the Scopes list with the header and subscribes to changes. Each scope
 * change reloads the list from the start, and Dispose unsubscribes and resets the header's scope
 * button.
 */
using System.Collections.Generic;
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public abstract class ListModelScopePresenter<TModel, TView> : ListModelPresenter<TModel, TView>
        where TModel : ObjectModel
        where TView : IListModelView<TModel>, IHeaderedView
    {
        protected abstract IList<ScopeAction> Scopes { get; }
        
        public ListModelScopePresenter (TView view, bool enableCaching = false) : base (view, enableCaching)
        {
            
        }

        public override void Dispose ()
        {
            view.HeaderView.ScopeChanged -= view_ScopeChanged;
            view.HeaderView.ResetScopeButton();
            
            base.Dispose ();
        }

        protected void InitScope(ScopeAction scope)
        {
            view.HeaderView.RegisterScopeButton(Scopes, scope);
            view.HeaderView.ScopeChanged += view_ScopeChanged;
        }

        protected virtual void view_ScopeChanged (ScopeAction scope)
        {
            Load ();
        }
    }
}
