/*
 * Adds load tracking to ListModelBase: IsLoaded, IsLoading and HasErrors follow a
 * StartLoading/DoneLoading cycle, and the Loaded event fires on the main thread when a load ends.
 * A list is filled either from a JSON array through IntegrateData or from object keys. Key slots
 * stay unbound until ModelFactory reports the matching object, and the load finishes once no
 * unbound slot remains. Duration keeps a running total of the durations of items that are Source
 * objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Hyena;
using Hyena.Json;
using ThreadAssist = Hyena.ThreadAssist;

using Selbevio;

namespace Selbevio.Data.Models {

    public class ModelLoadedEventArgs : EventArgs
    {
        public ModelLoadedEventArgs(bool success) {
            Success = success;
        }

        public bool Success {
            get;
            private set;
        }
    } 

	public class ListModel<T> : ListModelBase<T>, IServerModel, INotifyPropertyChanged
		where T : ObjectModel
	{
		private const string TAG = "ListModel";

		bool is_loaded, is_loading, has_errors;
		TimeSpan duration;

        private event EventHandler<ModelLoadedEventArgs> loaded;
        /// <summary>
        /// A handler added after loading has finished is called once straight away, on the main
        /// thread, with the current error state, so a late subscriber still gets the event.
        /// </summary>
        public event EventHandler<ModelLoadedEventArgs> Loaded {
            add {
                loaded += value;
                if(IsLoaded) {
                    ThreadAssist.ProxyToMain(() => value(this, new ModelLoadedEventArgs(!HasErrors)));
                }
            }

            remove {
                loaded -= value;
            }   
        }

		public event PropertyChangedEventHandler PropertyChanged;


		/// <summary>
		/// Cleared by any flag setter that changes a value and by IntegrateData; while it is still
		/// set, IntegrateData does not call StartLoading again.
		/// </summary>
		bool initial_state = true;

		public ListModel()
		{
			StartLoading();	
		}

		/// <summary>
		/// The base copy has already re-subscribed for the copied unbound slots; Loaded handlers
		/// are not copied.
		/// </summary>
		public ListModel(ListModel<T> model) : base (model)
		{
			is_loaded = model.is_loaded;
			is_loading = model.is_loading;
			has_errors = model.has_errors;

			initial_state = model.initial_state;

			duration = model.duration;
		}

		public ListModel(IEnumerable<ObjectKey> keys) : base (keys) {
			StartLoading();
		}

        public ListModel(IEnumerable<T> items) : base(items) {
            StartLoading();
        }

		public ListModel<T> Clone()
		{
			return new ListModel<T>(this);
		}

		// A new list of the items that match, taken when this list has loaded (at once on the main thread if it has)
		public ListModel<T> Filter(Func<T, bool> predicate)
		{
			var filtered = new ListModel<T>();
			EventHandler<ModelLoadedEventArgs> on_loaded = null;
			on_loaded = (sender, e) => {
				// Unsubscribing first makes the handler run only once, and the filtered list takes
				// on the success of this list's load.
				Loaded -= on_loaded;
				filtered.AddRange(System.Linq.Enumerable.Where(this, predicate));
				filtered.DoneLoading(e.Success);
			};
			Loaded += on_loaded;
			return filtered;
		}

		/// <summary>
		/// Raised for each object ModelFactory creates while this list has unbound slots; an object
		/// that is not yet loaded is bound later, from its PropertyChanged.
		/// </summary>
		void OnModelCreated(ObjectModel item)
		{
			if (item.IsLoaded) {
				OnModelLoaded(item);
			} else {
				item.PropertyChanged += OnLoadingItemPropertyChanged;
			}
		}

		void ModelCreationFailed(ObjectKey key)
		{
			// Only a failure for one of this list's keys during a load ends that load, as failed;
			// Keys is copied to a List so it can be searched.
			if (IsLoading && new List<ObjectKey>(Keys).Contains(key)) {
				DoneLoading(false);
			}
		}

		void OnLoadingItemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var item = (ObjectModel)sender;
			if (item.IsLoaded) {
				item.PropertyChanged -= OnLoadingItemPropertyChanged;
				OnModelLoaded(item);
			}
		}

		void OnModelLoaded(ObjectModel item)
		{
			int index = 0;
			// Binds the item into every slot with its key, so duplicate keys are all filled. Each
			// assignment goes through the indexer, which lowers the unbound count and raises
			// Replace.
			foreach (var key in new List<ObjectKey>(Keys)) {
				if (key == item.ObjectKey) {
					this[index] = item as T;
				}
				index++;
			}

			if (item.HasErrors) {
				HasErrors = true;
			}
		}

		/// <summary>
		/// With three keys added, the count goes from 0 to 1, which subscribes, then to 2 and 3. As
		/// each object loads it drops back, and the step from 1 to 0 unsubscribes and finishes the
		/// load. A Count of 0, as after Clear, also ends it, since &amp;&amp; binds tighter than
		/// ||.
		/// </summary>
		protected override void OnUnboundSlotCountChanged(int oldCount, int newCount)
		{
			if (oldCount == 0 && newCount > 0) {
				ModelFactory.ObjectCreated += OnModelCreated;
				ModelFactory.ObjectCreationFailed += ModelCreationFailed;
			} else if (oldCount == 1 && newCount == 0 || Count == 0) {
				ModelFactory.ObjectCreated -= OnModelCreated;
				ModelFactory.ObjectCreationFailed -= ModelCreationFailed;

				// The field is read here because the HasErrors property reports false while
				// loading.
				DoneLoading(!has_errors);
			}
		}

		private void CopyData(JsonArray data, Action<T> iteratedItemCallback)
		{
			var items = new List<T>();

			foreach (JsonObject item in data) {
				T model_item = ModelFactory.Load<T>(item);
				// Items ModelFactory cannot build are skipped; the rest go in with one AddRange,
				// so a single Add notification covers the whole array.
				if(model_item == null) { continue; }

				if(iteratedItemCallback != null) {
					iteratedItemCallback(model_item);
				}

				items.Add(model_item);
                if (model_item.HasErrors) {
					HasErrors = true;
				}
			}

			AddRange(items);
		}

		public virtual void IntegrateData(JsonArray data, Action<T> iteratedItemCallback = null)
		{
			// DoneLoading does nothing once IsLoaded is set, so a later call must reset the flags
			// first for its own DoneLoading to take effect.
			if (!initial_state) {
				StartLoading();
			}

			initial_state = false;

			try {
				CopyData(data, iteratedItemCallback);
				DoneLoading(!has_errors);
			} catch (Exception e) {
				Log.Error(TAG, e, "Could not unpack json array");
				DoneLoading(false);
			}
		}

		public void StartLoading()
		{
			HasErrors = false;
			IsLoaded = false;
			IsLoading = true;
		}

		public ListModel<T> DoneLoading(bool success)
		{
			// Once loaded, further calls change nothing. Setting IsLoaded also clears IsLoading,
			// which makes HasErrors readable. Returns this for chaining.
			if (IsLoaded) { return this; }

			HasErrors = !success;
			IsLoaded = true;

            OnLoaded();
			return this;
		}

        protected virtual void OnLoaded() 
        {
            // The handler is read when the main thread runs the action, so it reaches whoever is
            // subscribed at that moment.
            ThreadAssist.ProxyToMain(() => {
                var a = loaded;
                if(a != null) {
                    a(this, new ModelLoadedEventArgs(!HasErrors));
                }
            });
        }

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			ThreadAssist.ProxyToMain(() => {
				var handler = PropertyChanged;
				if (handler != null) {
					handler(this, args);
				}
			});
		}

		public bool IsLoaded {
			get {
				return is_loaded;
			}

			private set {
				if (is_loaded != value) {
					initial_state = false;

					is_loaded = value;
					OnPropertyChanged(new PropertyChangedEventArgs("IsLoaded"));

					if (is_loading && is_loaded) {
						IsLoading = false;
					}
				}
			}
		}

		public bool IsLoading {
			get {
				return is_loading;
			}

			private set {
				if (is_loading != value) {
					initial_state = false;

					is_loading = value;
					OnPropertyChanged(new PropertyChangedEventArgs("IsLoading"));
				}
			}
		}

		public bool HasErrors {
			get {
				// The error state is not valid if we're still loading
				return IsLoading ? false : has_errors;
			}

			private set {
				if (has_errors != value) {
					initial_state = false;

					has_errors = value;
					OnPropertyChanged(new PropertyChangedEventArgs("HasErrors"));
				}
			}
		}

		public TimeSpan Duration
		{
			get { return duration; }
			private set {
				if (duration != value) {
					duration = value;
					OnPropertyChanged(new PropertyChangedEventArgs("Duration"));
				}
			}
		}

		protected override void OnItemsCleared()
		{
			Duration = TimeSpan.Zero;
		}

		/// <summary>
		/// Unbound slots and non-Source items add nothing. For example, inserting a 3-minute Source
		/// and then replacing it with a 5-minute one gives 0 + 3 - 3 + 5 = 5 minutes.
		/// </summary>
		void UpdateDuration(Source source, bool increment)
		{
			if (source != null) {
				Duration += increment ? source.Duration : -source.Duration;
			}
		}

		protected override void OnItemInserted(int index, ListModelSlot<T> slot)
		{
			var source = slot.Value as Source;
			UpdateDuration(source, true);
		}

		protected override void OnItemRemoved(int index, ListModelSlot<T> slot)
		{
			var source = slot.Value as Source;
			UpdateDuration(source, false);
		}

		protected override void OnItemReplaced(int index, ListModelSlot<T> oldSlot, ListModelSlot<T> newSlot)
		{
			UpdateDuration(oldSlot.Value as Source, false);
			UpdateDuration(newSlot.Value as Source, true);
		}
	}
}
