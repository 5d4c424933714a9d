/*
 * Base for messages holding a playback key list as a JSON array under TrackKeys.
 */
using System.Collections.Generic;

using Hyena.Json;

using Selbevio.Data;

namespace Selbevio.Player.Ipc
{
    public abstract class TrackKeysMessage : Selbevio.Ipc.Message
    {
        public IEnumerable<PlaybackKey> TrackKeys {
            // Lazy: each JSON object converts to a key only as the caller enumerates.
            get { foreach (JsonObject track in GetJsonData<JsonArray> ("TrackKeys")) { yield return (PlaybackKey)track; } }

            set
            {
                JsonArray json = new JsonArray ();
                foreach (PlaybackKey track in value) {
                    json.Add((JsonObject)track);
                }

                // Replaces any stored list.
                SetJsonData ("TrackKeys", json);
            }
        }
    }
}
