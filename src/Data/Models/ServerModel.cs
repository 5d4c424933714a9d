/*
 * Base for server-backed objects, tracking loading, loaded and error flags and raising
 * PropertyChanged for them and for subclass properties. Every notification is marshalled to the
 * main thread through ThreadAssist.ProxyToMain, with the handler read inside the marshalled call.
 */
using System.ComponentModel;

using Hyena;
using Selbevio.Local;

namespace Selbevio.Data.Models
{
    public abstract class ServerModel : IServerModel
    {
        private bool is_loaded = false;

        public bool IsLoaded {
            get { return is_loaded; }
            set {
                if (is_loaded != value) {
                    is_loaded = value;
                    NotifyPropertyChanged ("IsLoaded");
                    // Becoming loaded ends an in-progress load, so IsLoading drops to false right
                    // after the IsLoaded notification is queued; setting IsLoaded to false leaves
                    // IsLoading untouched.
                    if (is_loading && is_loaded) {
                        IsLoading = false;
                    }
                }
            }
        }

        private bool is_loading = false;

        public bool IsLoading {
            get { return is_loading; }
            set {
                if (is_loading != value) {
                    is_loading = value;
                    NotifyPropertyChanged ("IsLoading");
                }
            }
        }

        private bool has_errors = false;

        public bool HasErrors {
            get { return has_errors; }
            set {
                if (has_errors != value) {
                    has_errors = value;
                    NotifyPropertyChanged ("HasErrors");
                }
            }
        }

        protected ServerModel ()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged (string propertyName)
        {
            // Reading the handler inside the lambda means the subscribers present when it runs on
            // the main thread are the ones notified.
            ThreadAssist.ProxyToMain (() => {
                var h = PropertyChanged;
                if (h != null) {
                    h (this, new PropertyChangedEventArgs (propertyName));
                }
            });
        }
    }
}
