/*
 * One page of updates read from JSON: a "last_id" value, an optional user, and the updates built
 * through Update.BuildUpdate. Unknown update kinds come back null from BuildUpdate and are
 * filtered out, so Updates can hold fewer items than the payload.
 */
using System.Linq;
using Hyena.Json;
using Selbevio.Data.Models;

namespace Selbevio.Data.Updates
{
    public class UpdateSet : ServerModel
    {
        public UpdateSet (JsonObject data)
        {
            LastId = data.GetValueOrFallback<long> (LastId, "last_id");

            dynamic arg;
            JsonObject obj;

            if (data.TryGetValue ("user", out arg)) {
                // A non-object or empty "user" entry is skipped, leaving User null, since loading
                // it would fail without "type" and "key".
                obj = (arg as JsonObject);
                if (obj != null && obj.Count > 0) {
                    User = ModelFactory.Load<User> (obj);
                }
            }

            if (data.TryGetValue ("updates", out arg)) {
                // Each element must be a JsonObject; the cast throws otherwise.
                Updates = ((JsonArray)arg).Select (update => Update.BuildUpdate ((JsonObject)update))
                    .Where (update => update != null).ToArray ();
            }
        }

        private long last_id;

        public long LastId {
            get { return last_id; }
            set {
                if (last_id != value) {
                    last_id = value;
                    NotifyPropertyChanged ("LastId");
                }
            }
        }

        private User user;

        public User User {
            get { return user; }
            set {
                if (user != value) {
                    user = value;
                    NotifyPropertyChanged ("User");
                }
            }
        }

        private Update[] updates;

        public Update[] Updates {
            get { return updates; }
            set {
                if (updates != value) {
                    updates = value;
                    NotifyPropertyChanged ("Updates");
                }
            }
        }
    }
}
