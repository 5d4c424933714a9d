/*
 * Base for list screens. It wires the view's item, load and go-online events and the session's
 * connection status to handlers, and removes them all again in Dispose. A connection change
 * refreshes the error text. For lists that support drag refresh, it also enables that refresh only
 * while the service is reachable. Subclasses supply item handling and Load; the default load
 * handler reloads only on a drag load.
 */
using System;

using Hyena;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Localization;
using Selbevio.Net;
using Selbevio.Net.Secret;
using Selbevio.UI;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public abstract class ListPresenter<TModel, TView> : Presenter<TView> where TView : IListView<TModel>
    {
        public ListPresenter (TView view) : base (view)
        {
            Session.ConnectionStatusChanged += Session_ConnectionStatusChanged;
            
            view.ItemActivated += view_ItemActivated;
            view.ItemActionActivated += view_ItemActionActivated;
            view.LoadActivated += view_LoadActivated;
            view.GoOnlineActivated += view_GoOnlineActivated;
            SetViewErrorText();
            
            // SupportsDragLoad is virtual and read here during construction, before any subclass
            // constructor body runs, so overrides must not depend on fields set there.
            RefreshDragLoadState();
        }

        public override void Dispose()
        {
            Session.ConnectionStatusChanged -= Session_ConnectionStatusChanged;
            view.ItemActivated -= view_ItemActivated;
            view.ItemActionActivated -= view_ItemActionActivated;
            view.LoadActivated -= view_LoadActivated;
            view.GoOnlineActivated -= view_GoOnlineActivated;
            
            base.Dispose();
        }

        protected abstract void view_ItemActivated(object sender, int index, TModel item);
        
        protected abstract void view_ItemActionActivated(object sender, int index, TModel item, object userData);
        
        protected virtual bool SupportsDragLoad { get { return false; } }
        
        protected virtual bool SupportsScrollLoad { get { return false; } }

        protected virtual void view_LoadActivated(object sender, ListLoadType type, int index)
        {
            if (type == ListLoadType.DragLoad) {
                Load();
            }
        }
        
        void RefreshDragLoadState()
        {
            // Lists without drag support get neither an enable nor a disable call.
            if (SupportsDragLoad) {
                if (Session.IsSelbevioServiceAccessible) {
                    view.EnableDragRefresh();
                } else {
                    view.DisableDragRefresh();
                }
            }
        }

        void Session_ConnectionStatusChanged(object sender, ConnectionStatusArgs e)
        {
            SetViewErrorText();
            RefreshDragLoadState();
        }
        
        void view_GoOnlineActivated (object sender, EventArgs e)
        {
            // Try to go online and refresh
            Session.IsManuallyOffline = false;
            Load();
        }

        protected abstract void Load();
        
        void SetViewErrorText()
        {
            // The view gets both reachability and whether going online is possible, so it can
            // choose how to present the error.
            view.SetErrorText(SelbevioCatalog.CouldntLoadContent, Session.IsSelbevioServiceAccessible, Session.IsManuallyOfflineAndCanGoOnline);
        }
    }
}
