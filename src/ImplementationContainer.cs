/*
 * Holds one set-once implementation for each type argument T and tells listeners on the main
 * thread when it arrives. Statics belong to each closed generic type, so every T gets its own slot
 * and its own handler list.
 */
using System;

using Hyena;

namespace Selbevio
{
    public abstract class ImplementationContainer<T> where T : class
    {
        private static T implementation;

        private static Action implementation_ready;
        /// <summary>
        /// A handler added after the implementation is set is also queued to the main thread right
        /// away, so late subscribers still get the ready signal.
        /// </summary>
        public static event Action ImplementationReady {
            add {
                implementation_ready += value;
                if(implementation != null) {
                    ThreadAssist.ProxyToMain(value);
                }
            }
            remove {
                implementation_ready -= value;
            }
        }

        public static T Implementation {
            get { return implementation; }
            set {
                if(implementation != null) {
                    throw new Exception("ImplementationContainer already contains an instance");
                }

                implementation = value;

                ThreadAssist.ProxyToMainIfNotNull(implementation_ready, delegate (Action handler) {
                    handler();
                });
            }
        }

        protected static void AssertImplementation()
        {
            if(implementation == null) {
                throw new InvalidOperationException("ImplementationContainer does not contain an instance");
            }
        }
    }
}
