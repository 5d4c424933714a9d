/*
 * Adds paged list loading on top of ListPresenter. Subclasses supply one Load override that
 * fetches a page from a given index, and this class decides when to call it. The first load hands
 * the returned list straight to SetList. Drag loads refetch from index 0 and replace the list,
 * while scroll loads fetch from just past the given index and append. Whenever the view reports a
 * collection change, its state is derived from the list's load flags.
 */
using Hyena;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Localization;
using Selbevio.Net;
using Selbevio.UI;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public abstract partial class ListModelPresenter<TModel, TView> : ListPresenter<TModel, TView>
        where TModel : ObjectModel
        where TView : IListModelView<TModel>
    {
        /// <summary>
        /// Only the first load passes this as useCache; drag and scroll loads always pass false.
        /// </summary>
        public bool EnableCaching { get; set; }
        ListModel<TModel> list;
        Source listSource;

        protected abstract ListModel<TModel> Load(SelbevioResultCallback<ListModel<TModel>> callback, int index = 0,
                                                  bool useCache = false);

        public ListModelPresenter (TView view, bool enableCaching = false) : base (view)
        {
            EnableCaching = enableCaching;
            view.CollectionChanged += view_CollectionChanged;
        }

        public override void Dispose()
        {
            view.CollectionChanged -= view_CollectionChanged;

            if (list != null)
                list.Loaded -= list_Loaded;

            list = null;

            base.Dispose();
        }

        protected virtual void view_CollectionChanged(object sender, ListModel<TModel> list)
        {
            view.State = GetState(list);
        }
        
        #region Load

        protected override void Load()
        {
            // The callback does nothing; the list returned by the call is what gets shown.
            var list = Load((response) => { }, 0, EnableCaching);
            SetList(list, null);
        }

        protected override void view_LoadActivated(object sender, ListLoadType type, int index)
        {
            switch (type) {
                case ListLoadType.DragLoad:
                    if (SupportsDragLoad) {
                        view.ShowDragLoadingIndicator = true;
                        Load((response) => {

                                if (!Disposed) {
                                    // A failed refresh or a null result keeps the current list,
                                    // but the indicator is hidden either way.
                                    if (response.Success && response.Result != null)
                                        SetList(response.Result, null);

                                    view.ShowDragLoadingIndicator = false;
                                }
                            }, 0, false);
                    }
                    break;
                case ListLoadType.ScrollLoad:
                    if (SupportsScrollLoad) {
                        view.ShowScrollLoadingIndicator = true;
                        // Fetches from index + 1, so if the view reports index 39 the next page
                        // starts at 40, and the results are appended rather than replacing the
                        // list.
                        Load((response) => {
                                if (!Disposed) {
                                    if (response.Success && response.Result != null)
                                        view.AddRangeToList(response.Result);

                                    view.ShowScrollLoadingIndicator = false;
                                }
                            }, index + 1, false);
                    }
                    break;
                default:
                    base.view_LoadActivated(sender, type, index);
                    break;
            }
        }

        void list_Loaded(object sender, ModelLoadedEventArgs args)
        {
            SetList(list, listSource);

            list.Loaded -= list_Loaded;
            list = null;
            listSource = null;
        }

        /// <summary>
        /// Null counts as an error. A loaded list is Error if it has errors, Empty with zero items
        /// and Loaded otherwise; a list not yet loaded is Loading.
        /// </summary>
        ListViewState GetState(ListModel<TModel> list)
        {
            if (list == null)
                return ListViewState.Error;

            if (list.IsLoaded) {
                if (list.HasErrors)
                    return ListViewState.Error;
                else if (list.Count == 0)
                    return ListViewState.Empty;
                else
                    return ListViewState.Loaded;
            }

            return ListViewState.Loading;
        }

        #endregion
    }
}
