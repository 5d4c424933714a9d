using System.ComponentModel;

namespace Selbevio.Local
{
    /// <summary>
    /// The application's persistent settings (Session.Settings): named values of any
    /// storable type. PropertyChanged is raised with the name of a changed setting.
    /// </summary>
    public interface ISettings : INotifyPropertyChanged
    {
        bool IsReadOnly { get; }

        object this [string name] { get; set; }

        /// <summary>
        /// Drops the values cached in memory, so the next read comes from the backing store
        /// (which another process may have changed). Returns true if there was a cache.
        /// </summary>
        bool InvalidateCache ();

        /// <summary>
        /// Returns defaultValue when the name has no stored value.
        /// </summary>
        T Get<T> (string name, T defaultValue = default (T));
        void Set<T> (string name, T value);
        /// <summary>
        /// Reports whether the name has a value, instead of substituting a default.
        /// </summary>
        bool TryGetValue<T> (string name, out T value);
        bool Remove (string name);

        /// <summary>
        /// Secure values (password, OAuth authorization, user key) are kept encrypted at rest.
        /// Setting null clears the value.
        /// </summary>
        string SecureGetString (string name, string defaultValue = null);
        /// <summary>
        /// Secure values are read back through these methods. SecureSet with null clears them.
        /// </summary>
        byte [] SecureGetBytes (string name);
        void SecureSet (string name, string value);
        void SecureSet (string name, byte [] value);
    }
}
