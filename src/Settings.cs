using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

using Hyena;

using Selbevio.Local;

namespace Selbevio
{
    /// <summary>
    /// Settings held in memory as one dictionary that a subclass reads from and writes to
    /// its backing store (BsonStreamSettings: a BSON file).
    ///
    /// The dictionary is read on first use and again after InvalidateCache (another
    /// process may have written the store). Every change is saved at once through OnSave,
    /// which writes Snapshot (). When OnReloadFromDisk reports a migration (nothing
    /// readable on disk yet), what it returned is saved straight away.
    ///
    /// Values come back as the store keeps them (BSON gives enums as int, small numbers
    /// as int, ...): Get and TryGetValue convert them to the requested type.
    /// </summary>
    public abstract class Settings : ISettings
    {
        private const string TAG = "Settings";

        private readonly object sync = new object ();
        private IDictionary<string, object> values;

        public event PropertyChangedEventHandler PropertyChanged;

        protected abstract void OnReloadFromDisk (out IDictionary<string, object> settings, out bool isMigration);

        protected abstract void OnSave ();

        public abstract string SecureGetString (string name, string defaultValue = null);
        public abstract byte [] SecureGetBytes (string name);
        public abstract void SecureSet (string name, string value);
        public abstract void SecureSet (string name, byte [] value);

        bool ISettings.IsReadOnly {
            get { return false; }
        }

        // Only with sync held
        private IDictionary<string, object> Values {
            get {
                if (values == null) {
                    IDictionary<string, object> loaded;
                    bool is_migration;
                    OnReloadFromDisk (out loaded, out is_migration);
                    // Copied so that later Set and Remove never change the dictionary
                    // OnReloadFromDisk handed out. A null result throws here.
                    values = new Dictionary<string, object> (loaded);

                    if (is_migration) {
                        Log.Info (TAG, "Saving migrated settings");
                        // values is already assigned, so the Snapshot that OnSave writes finds it
                        // set and does not reload. lock is reentrant on the same thread.
                        OnSave ();
                    }
                }
                return values;
            }
        }

        public bool InvalidateCache ()
        {
            lock (sync) {
                // The next read goes back to the store. This always reports true.
                values = null;
            }
            return true;
        }

        protected IDictionary<string, object> Snapshot ()
        {
            lock (sync) {
                return new Dictionary<string, object> (Values);
            }
        }

        public object this [string name] {
            get { return Get<object> (name); }
            set { Set<object> (name, value); }
        }

        public T Get<T> (string name, T defaultValue = default (T))
        {
            T value;
            return TryGetValue (name, out value) ? value : defaultValue;
        }

        public bool TryGetValue<T> (string name, out T value)
        {
            object stored;
            lock (sync) {
                Values.TryGetValue (name, out stored);
            }

            // A key stored with a null value reads the same as a missing key.
            if (stored == null) {
                value = default (T);
                return false;
            }

            // This throws when the stored value cannot become T. For example, a stored int 300
            // read as byte overflows.
            value = (T)ConvertTo (stored, typeof (T));
            return true;
        }

        private static object ConvertTo (object value, Type type)
        {
            if (type.IsInstanceOfType (value)) {
                return value;
            }

            // A nullable T converts to its underlying type. For example, a stored long 5 read as
            // int? becomes int 5, which unboxes as int?.
            var target = Nullable.GetUnderlyingType (type) ?? type;
            if (target.IsEnum) {
                // Any stored integer is accepted, including one that no member of the enum
                // defines.
                return Enum.ToObject (target, value);
            }

            return Convert.ChangeType (value, target, CultureInfo.InvariantCulture);
        }

        public void Set<T> (string name, T value)
        {
            lock (sync) {
                // Saved while the lock is held, so two writers never interleave a change with
                // another's save.
                Values [name] = value;
                OnSave ();
            }

            // Raised outside the lock and posted to the main thread.
            OnPropertyChanged (name);
        }

        public bool Remove (string name)
        {
            bool removed;
            lock (sync) {
                removed = Values.Remove (name);
                if (removed) {
                    OnSave ();
                }
            }

            if (removed) {
                OnPropertyChanged (name);
            }
            return removed;
        }

        private void OnPropertyChanged (string name)
        {
            ThreadAssist.ProxyToMain (() => {
                var handler = PropertyChanged;
                if (handler != null) {
                    handler (this, new PropertyChangedEventArgs (name));
                }
            });
        }
    }
}
