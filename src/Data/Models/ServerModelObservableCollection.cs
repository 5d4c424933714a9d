/*
 * Observable collection that also reports load state, starting in the loading state on
 * construction. A loader calls DoneLoading once results are in, which flips the flags and raises
 * Loaded, and StartLoading resets the state for a reload. All property notifications, including
 * the base collection's Count and indexer ones, and the Loaded event are delivered on the main
 * thread.
 */
using System;
using System.ComponentModel;
using Hyena;

namespace Selbevio.Data.Models
{
    public class ServerModelObservableCollection<T> :
        System.Collections.ObjectModel.ObservableCollection<T>, IServerModel
    {
        public ServerModelObservableCollection ()
        {
            StartLoading ();
        }

        private bool is_loaded = false;

        public bool IsLoaded {
            get { return is_loaded; }
            private set {
                if (is_loaded != value) {
                    is_loaded = value;
                    OnPropertyChanged (new PropertyChangedEventArgs ("IsLoaded"));

                    if (is_loading && is_loaded) {
                        IsLoading = false;
                    }
                }
            }
        }

        private bool is_loading = false;

        public bool IsLoading {
            get { return is_loading; }
            private set {
                if (is_loading != value) {
                    is_loading = value;
                    OnPropertyChanged (new PropertyChangedEventArgs ("IsLoading"));
                }
            }
        }

        private bool has_errors = false;

        public bool HasErrors {
            // Errors are hidden while a load is running, so a reload immediately reports no
            // errors.
            get { return !IsLoading && has_errors; }
            private set {
                if (has_errors != value) {
                    has_errors = value;
                    OnPropertyChanged (new PropertyChangedEventArgs ("HasErrors"));
                }
            }
        }

        public void StartLoading ()
        {
            HasErrors = false;
            IsLoaded = false;
            IsLoading = true;
        }

        public ServerModelObservableCollection<T> DoneLoading (bool success)
        {
            // Only the first call after StartLoading has effect; later calls return without
            // changing HasErrors or raising Loaded.
            if (IsLoaded) {
                return this;
            }
            // IsLoaded is set first, which clears IsLoading, so the HasErrors value read by
            // OnLoaded is no longer masked.
            IsLoaded = true;
            HasErrors = !success;
            OnLoaded ();
            return this;
        }

        protected virtual void OnLoaded ()
        {
            ThreadAssist.ProxyToMain (() => {
                var d = loaded;
                if (d != null) {
                    d (this, new ModelLoadedEventArgs (!HasErrors));
                }
            });
        }

        protected override void OnPropertyChanged (PropertyChangedEventArgs e)
        {
            ThreadAssist.ProxyToMain (() => {
                base.OnPropertyChanged (e);
            });
        }

        private event EventHandler<ModelLoadedEventArgs> loaded;

        public event EventHandler<ModelLoadedEventArgs> Loaded {
            add {
                loaded += value;
                // A handler added after loading finished is called once right away on the main
                // thread, so late subscribers do not miss the event.
                if (IsLoaded) {
                    ThreadAssist.ProxyToMain (() => value (this, new ModelLoadedEventArgs (!HasErrors)));
                }
            }
            remove { loaded -= value; }
        }
    }
}
