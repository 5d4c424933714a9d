using System.Collections.Specialized;

using Hyena;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public abstract partial class ListModelPresenter<TModel, TView>
    {
        // The list the view shows, watched for items added or removed
        ListModel<TModel> shown_list;
        // True while list_Loaded hands the loaded list to SetList
        bool delivering_loaded_list;

        // Hands the list to the view (null: nothing could be loaded) and shows its state. A list that is still
        // loading is kept, with the source it belongs to (headerSource), until it has loaded, when it is set again
        // (list_Loaded) so that subclasses and the view see it complete; a newer list replaces one still waited
        // for. While the list is shown, items added or removed update the view as the view's CollectionChanged does.
        protected virtual void SetList (ListModel<TModel> list, Source headerSource = null)
        {
            if (Disposed) {
                return;
            }

            // A different list replaces the one waited for, and its Loaded is unhooked so it can
            // no longer be delivered. This is skipped during delivery, when this.list is the list
            // being delivered and list_Loaded clears it itself.
            if (!delivering_loaded_list && this.list != null && !ReferenceEquals (this.list, list)) {
                this.list.Loaded -= pending_list_Loaded;
                this.list = null;
                this.listSource = null;
            }

            // Watching changes comes before the view gets the list, so no add or remove is missed.
            Show (list);
            view.SetList (list);
            view.State = GetState (list);

            // Waits only when nothing else is waited for. During delivery the list has loaded, so
            // it is not hooked again.
            if (!delivering_loaded_list && list != null && !list.IsLoaded && this.list == null) {
                this.list = list;
                this.listSource = headerSource;
                list.Loaded += pending_list_Loaded;
            }
        }

        void pending_list_Loaded (object sender, ModelLoadedEventArgs args)
        {
            var loaded = (ListModel<TModel>)sender;
            // The handler is one-shot; it is removed before the checks so a stale list cannot fire
            // it twice.
            loaded.Loaded -= pending_list_Loaded;

            // Disposed, or replaced by a newer list before this one had loaded
            if (Disposed || !ReferenceEquals (loaded, list)) {
                return;
            }

            // The flag stops SetList from clearing or re-hooking this.list while list_Loaded is
            // still using it; finally resets it even if delivery throws.
            delivering_loaded_list = true;
            try {
                list_Loaded (sender, args);
            } finally {
                delivering_loaded_list = false;
            }
        }

        void Show (ListModel<TModel> list)
        {
            if (ReferenceEquals (shown_list, list)) {
                return;
            }

            if (shown_list != null) {
                shown_list.CollectionChanged -= shown_list_CollectionChanged;
            }

            shown_list = list;

            if (shown_list != null) {
                shown_list.CollectionChanged += shown_list_CollectionChanged;
            }
        }

        void shown_list_CollectionChanged (object sender, NotifyCollectionChangedEventArgs args)
        {
            // A replaced item is a slot that has loaded: the items shown stay the same
            if (args.Action == NotifyCollectionChangedAction.Replace || args.Action == NotifyCollectionChangedAction.Move) {
                return;
            }

            var changed = (ListModel<TModel>)sender;
            // CollectionChanged may be raised off the main thread. By the time the call runs the
            // list may have been replaced or the presenter disposed, and then the stale list
            // unhooks itself.
            ThreadAssist.ProxyToMain (() => {
                if (Disposed || !ReferenceEquals (changed, shown_list)) {
                    changed.CollectionChanged -= shown_list_CollectionChanged;
                    return;
                }

                view_CollectionChanged (view, changed);
            });
        }
    }
}
