// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. This file: devices and playback (registerDevice's key exchange, updateDevice,
// getPlaybackInfo with the encrypted stream URL and playback key, the one active player per account,
// uploaded play events, pubsub connection details).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selbevio.Server
{
    partial class Api
    {
        const int ENCRYPTED_KEY_SIZE = 48; // Encrypt of a 16-byte key

        void RegisterPlaybackMethods ()
        {
            Add ("registerDevice", RegisterDevice);
            Add ("updateDevice", UpdateDevice);
            Add ("getPlaybackInfo", GetPlaybackInfo);
            Add ("updateActivePlayer", UpdateActivePlayer);
            Add ("uploadEvents", UploadEvents);
            Add ("pubsubInfo", PubSubInfo);
        }

        static byte [] Base64Param (ApiRequest request, string name)
        {
            try {
                return Convert.FromBase64String (request.Required (name));
            } catch (FormatException) {
                throw new ApiError (name + " is not base64");
            }
        }

        // key_message = base64 (Encrypt (SERVER_AES_KEY, userKey) || Encrypt (userKey, descriptor JSON));
        // the descriptor's secret must be the shared secret of its deviceID and the user.
        // Answer: keyResponse = base64 (Encrypt (userKey, UTF-8 deviceID + 4 zero bytes)).
        JsonNode RegisterDevice (ApiRequest request)
        {
            var message = Base64Param (request, "key_message");
            if (message.Length < ENCRYPTED_KEY_SIZE + 32) {
                throw new ApiError ("key_message is too short");
            }
            byte [] user_key;
            JsonObject descriptor;
            try {
                user_key = ServerCrypto.Decrypt (ServerCrypto.SERVER_AES_KEY, message.Take (ENCRYPTED_KEY_SIZE).ToArray ());
                if (user_key.Length != ServerCrypto.KeySize) {
                    throw new ApiError ("The device key must be " + ServerCrypto.KeySize + " bytes");
                }
                var text = Encoding.UTF8.GetString (ServerCrypto.Decrypt (user_key, message.Skip (ENCRYPTED_KEY_SIZE).ToArray ()));
                descriptor = JsonNode.Parse (text).AsObject ();
            } catch (CryptographicException) {
                throw new ApiError ("key_message could not be decrypted");
            } catch (Exception e) when (e is JsonException || e is InvalidOperationException) {
                throw new ApiError ("The device descriptor is not a JSON object");
            }

            var device_id = (string)descriptor["deviceID"];
            var secret = (string)descriptor["secret"];
            if (String.IsNullOrEmpty (device_id)) {
                throw new ApiError ("The device descriptor has no deviceID");
            }
            if (secret != ServerCrypto.SharedSecret (device_id, request.User.Key)) {
                throw new ApiError ("The device descriptor's secret does not match");
            }

            Device device;
            if (!request.User.Devices.TryGetValue (device_id, out device)) {
                device = request.User.Devices[device_id] = new Device { Id = device_id };
            }
            device.UserKey = user_key;
            device.Registered = DateTime.UtcNow;
            device.Info["appID"] = (string)descriptor["appID"];
            device.Info["version"] = (string)descriptor["version"];

            var reply = Encoding.UTF8.GetBytes (device_id).Concat (new byte [4]).ToArray ();
            return new JsonObject {
                ["keyResponse"] = Convert.ToBase64String (ServerCrypto.Encrypt (user_key, reply)),
                ["deviceId"] = device_id,
            };
        }

        JsonNode UpdateDevice (ApiRequest request)
        {
            var device_id = request.Required ("device_id");
            Device device;
            if (!request.User.Devices.TryGetValue (device_id, out device)) {
                device = request.User.Devices[device_id] = new Device { Id = device_id };
            }
            foreach (var name in new [] { "app_id", "app_version", "brand", "system_model", "system_version" }) {
                if (request.Str (name) != null) {
                    device.Info[name] = request.Str (name);
                }
            }
            var extended = request.Str ("system_extended");
            if (extended != null) {
                try {
                    device.Info["system_extended"] = JsonNode.Parse (extended);
                } catch (JsonException) {
                    throw new ApiError ("system_extended is not JSON");
                }
            }
            device.Info["updated"] = Iso (DateTime.UtcNow);
            return new JsonObject { ["success"] = true };
        }

        // The track, plus: surl = base64 (Encrypt (userKey, UTF-8 audio URL)), playbackKey = base64 (Encrypt
        // (userKey, playback key)) (48 bytes), keyVersion. A track that may not be streamed, an account
        // without mobile playback or an unregistered device get "serror" and no surl.
        JsonNode GetPlaybackInfo (ApiRequest request)
        {
            var user = request.User;
            var track = TrackParam (request.Required ("key"));
            var json = TrackJson (track);
            var device_id = request.Str ("deviceId") ?? request.Str ("playerName");
            Device device = null;
            if (device_id != null) {
                user.Devices.TryGetValue (device_id, out device);
            }

            if (!track.CanStream) {
                json["serror"] = "This song is not available for streaming.";
            } else if (!user.MayStreamOnMobile) {
                json["serror"] = user.SubscriptionType == 3
                    ? "Your Selbevio Web subscription does not include playback on mobile devices."
                    : "A Selbevio Unlimited subscription is needed to play music on mobile devices.";
            } else if (device == null || device.UserKey == null) {
                json["serror"] = "This device is not registered.";
            } else {
                var url = server.Media.AudioUrl (request.BaseUrl, track, user);
                json["surl"] = Convert.ToBase64String (ServerCrypto.Encrypt (device.UserKey, Encoding.UTF8.GetBytes (url)));
                json["keyVersion"] = track.KeyVersion;
                json["playbackKey"] = Convert.ToBase64String (ServerCrypto.Encrypt (device.UserKey, server.Media.PlaybackKey (track)));
                json["streamType"] = request.Str ("type") ?? "mp3-enc";
            }
            return json;
        }

        // One active player per account: a manual play, the first player or the active one itself takes
        // (keeps) it, and a change is published to the user's pubsub topic; any other device is told no.
        internal bool ClaimPlayer (User user, string deviceId, bool manual)
        {
            if (manual || user.ActivePlayer == null || user.ActivePlayer == deviceId) {
                if (user.ActivePlayer != deviceId) {
                    user.ActivePlayer = deviceId;
                    server.PublishActivePlayer (user, deviceId);
                }
                return true;
            }
            return false;
        }

        JsonNode UpdateActivePlayer (ApiRequest request)
        {
            var device_id = request.Required ("deviceid");
            return new JsonObject { ["activePlayer"] = ClaimPlayer (request.User, device_id, request.Bool ("manual", false)) };
        }

        // event_data = base64 (Encrypt (userKey of the device, UTF-8 JSON array of events)); the events are
        // kept, a "play" adds to the history and takes the played source (or track) off the queue
        JsonNode UploadEvents (ApiRequest request)
        {
            var user = request.User;
            var device_id = request.Required ("deviceid");
            Device device;
            if (!user.Devices.TryGetValue (device_id, out device) || device.UserKey == null) {
                throw new ApiError ("This device is not registered.");
            }
            var blob = Base64Param (request, "event_data");
            JsonArray events;
            try {
                events = JsonNode.Parse (Encoding.UTF8.GetString (ServerCrypto.Decrypt (device.UserKey, blob))).AsArray ();
            } catch (CryptographicException) {
                throw new ApiError ("event_data could not be decrypted");
            } catch (Exception e) when (e is JsonException || e is InvalidOperationException) {
                throw new ApiError ("event_data is not a JSON array");
            }

            foreach (var node in events) {
                var e = node as JsonObject;
                if (e == null) {
                    continue;
                }
                var copy = e.DeepClone ().AsObject ();
                copy["deviceid"] = device_id;
                user.Events.Add (copy);

                if ((string)ValueOrNull (e, "type") != "play") {
                    continue;
                }
                var key = ValueOrNull (e, "key") as string;
                if (key == null || !data.Tracks.ContainsKey (key)) {
                    continue;
                }
                var source = ValueOrNull (e, "sourceKey") as string;
                var time = DateTime.UtcNow;
                long seconds;
                if (e["timestamp"] is JsonValue && e["timestamp"].AsValue ().TryGetValue (out seconds) && seconds > 0) {
                    time = DateTimeOffset.FromUnixTimeSeconds (seconds).UtcDateTime;
                }
                user.History.Insert (0, new PlayRecord { TrackKey = key, SourceKey = source ?? data.Tracks[key].AlbumKey, Time = time, DeviceId = device_id });
                user.History.Sort ((a, b) => b.Time.CompareTo (a.Time));
                int queued = user.Queue.FindIndex (k => k == source || k == key);
                if (queued >= 0) {
                    user.Queue.RemoveAt (queued);
                }
            }
            return new JsonObject { ["success"] = true, ["count"] = events.Count };
        }

        static object ValueOrNull (JsonObject o, string name)
        {
            var node = o[name] as JsonValue;
            if (node == null) {
                return null;
            }
            string text;
            return node.TryGetValue (out text) ? text : null;
        }

        JsonNode PubSubInfo (ApiRequest request)
        {
            return new JsonObject {
                ["servers"] = Strings (new [] { "127.0.0.1:" + server.PubSubPort }),
                ["topic"] = request.User.PubSubTopic,
                ["token"] = server.PubSub.IssueToken (request.User.Key),
            };
        }
    }
}
