/*
 * Base for list presenters fed by several list models at once, merging the models' load states
 * into one view state.
 */
#define LOGGING

using System.Collections.Generic;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.UI.Views;

using Hyena;

namespace Selbevio.UI.Presenters
{
    public abstract class AggregateListPresenter<TModel, TView> : ListPresenter<TModel, TView>
        where TModel : ObjectModel
        where TView : IListView<TModel>
    {
        public AggregateListPresenter(TView view) : base(view)
        {
        }

        /// <summary>
        /// Lists are checked in order, and the first one that is loading or has errors decides the
        /// result. Otherwise the summed counts decide between Loaded and Empty, e.g. lists of 0 and
        /// 3 give Loaded. A null collection counts as Empty.
        /// </summary>
        protected virtual ListViewState GetState(ICollection<ListModel<TModel>> lists)
        {
            if (lists == null) {
                return ListViewState.Empty;
            }

            int count = 0;

            foreach (ListModel<TModel> list in lists) {
                if (list.IsLoading) {
                    return ListViewState.Loading;
                } else if (list.HasErrors) {
                    return ListViewState.Error;
                }
                count += list.Count;
            }

            return count > 0 ? ListViewState.Loaded : ListViewState.Empty;
        }
    }
}
