/*
 * Load state of a model, with change notifications from INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace Selbevio.Data
{
    public interface IServerModel : INotifyPropertyChanged
    {
        bool IsLoaded { get; }
        bool IsLoading { get; }
        bool HasErrors { get; }
    }
}
