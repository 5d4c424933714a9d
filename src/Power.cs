/*
 * Tracks whether the device runs on a discharging battery and whether that battery is low. Both
 * values are exposed through a Power facade over one registered PowerImplementationBase. A
 * platform subclass reports raw readings to SetBatteryState, which normalizes them. The private
 * setters raise PropertyChanged on the main thread only when a value actually changes.
 */
using System.ComponentModel;

using Hyena;

namespace Selbevio
{
    public sealed class Power : ImplementationContainer<PowerImplementationBase>,
        INotifyPropertyChanged
    {
        #region INotifyPropertyChanged

        /// <summary>
        /// Handlers are attached to the implementation itself, so Implementation must be set before
        /// subscribing, and events arrive with the implementation as sender.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged {
            add { Implementation.PropertyChanged += value; }
            remove { Implementation.PropertyChanged -= value; }
        }

        #endregion

        public bool IsBattery {
            get { return Implementation.IsBattery; }
        }

        public bool IsLow {
            get { return Implementation.IsLow; }
        }
    }

    public abstract class PowerImplementationBase
    {
        private const string TAG = "Power";
        /// <summary>
        /// This is a fraction of max: a reading below 15 percent counts as low.
        /// </summary>
        private const double LOW_THRESHOLD = 0.15;

        #region INotifyPropertyChanged

        private PropertyChangedEventHandler property_changed;
        public event PropertyChangedEventHandler PropertyChanged {
            add { property_changed += value; }
            remove { property_changed -= value; }
        }

        #endregion

        private bool isBattery;
        public virtual bool IsBattery {
            get { return isBattery; }
            private set {
                if(isBattery != value) {
                    isBattery = value;
                    ThreadAssist.ProxyToMainIfNotNull(property_changed, delegate (PropertyChangedEventHandler handler) {
                        handler(this, new PropertyChangedEventArgs("IsBattery"));
                    });
                }
            }
        }

        private bool isLow;
        public virtual bool IsLow {
            get { return isLow; }
            private set {
                if(isLow != value) {
                    isLow = value;
                    ThreadAssist.ProxyToMainIfNotNull(property_changed, delegate (PropertyChangedEventHandler handler) {
                        handler(this, new PropertyChangedEventArgs("IsLow"));
                    });
                }
            }
        }

        /// <summary>
        /// Inconsistent readings are treated as a full battery: a level above max, or a max at or
        /// below zero, both become 1.0 of 1.0. For example, discharging at 12 of 100 gives 0.12,
        /// which is under the threshold, so IsLow becomes true. While charging, IsLow is always
        /// false, whatever the level.
        /// </summary>
        protected void SetBatteryState(bool isDischarging, double level, double max)
        {
            if(level > max) {
                Log.Warning(TAG, "Battery level ({0}) is greater than max ({1})", level, max);
                level = max = 1.0;
            }

            if(max <= 0.0) {
                Log.Warning(TAG, "Battery max ({0}) was zero or less", max);
                level = max = 1.0;
            }

            Log.Info(TAG, "Battery State: Discharging: {0}, {1}/{2} ({3:0.0}%)", isDischarging, level, max, level / max * 100);
            IsBattery = isDischarging;
            IsLow = isDischarging && (level / max) < LOW_THRESHOLD;
        }
    }
}
