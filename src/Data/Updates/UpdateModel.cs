/*
 * Observable list of updates with load-state flags that begin as loading and change once, in
 * InitialLoadFinished.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Selbevio.Data.Updates
{
    public class UpdateModel : ObservableCollection<Update>, IServerModel
    {
        public UpdateModel ()
        {
            IsLoading = true;
        }

        public void InitialLoadFinished (bool success)
        {
            IsLoading = false;
            IsLoaded = true;
            HasErrors = !success;
            // The flags are auto-properties that raise nothing themselves, so all three
            // notifications are raised here explicitly, on the calling thread.
            OnPropertyChanged (new PropertyChangedEventArgs ("IsLoaded"));
            OnPropertyChanged (new PropertyChangedEventArgs ("IsLoading"));
            OnPropertyChanged (new PropertyChangedEventArgs ("HasErrors"));
        }

        public bool HasErrors { get; private set; }

        public bool IsLoading { get; private set; }

        public bool IsLoaded { get; private set; }
    }
}
