/*
 * Update for following other users, listing them under "people"; each entry is loaded through
 * ModelFactory into the shared User instance for its key, and People stays null when the array is
 * absent.
 */
using System.Linq;
using Hyena.Json;
using Selbevio.Data.Models;

namespace Selbevio.Data.Updates
{
    public class UserFollowedUpdate : Update
    {
        public UserFollowedUpdate (JsonObject data) : base (data)
        {
            dynamic arg;
            if (data.TryGetValue ("people", out arg)) {
                People = ((JsonArray)arg).Select (person => ModelFactory.Load<User> ((JsonObject)person)).ToArray ();
            }
        }

        private User[] people;

        public User[] People {
            get { return people; }
            set {
                if (people != value) {
                    people = value;
                    NotifyPropertyChanged ("People");
                }
            }
        }
    }
}
