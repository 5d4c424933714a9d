// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. It serves, on one port (http://localhost:8000/ by default), the paths of every host the
// client has hard-coded, so that the client can be pointed here by swapping scheme, host and port:
//   /api/1/<method> (and /api/1 with "method" in the form)   the API, bearer tokens (OAuth 2)
//   /1/<method>                                               the API, OAuth 1.0a signed (third-party apps)
//   /oauth2/token, /oauth/request_token, /oauth/authorize_token, /oauth/access_token
//   /media/static/mobile/app-versions/<app_id>.json           update check
//   /api/json/submitAppLog/                                   app log upload
//   /_is/?m=...&w=..&h=..                                     image server (blank PNG)
//   /media/audio/<trackKey>?...                               audio handed out by getPlaybackInfo
//   /subscribe                                                the subscribe link's page (changes nothing)
// and the pubsub socket on the next port. This file: the HTTP side (System.Net.HttpListener), the
// request and answer plumbing, and the public class tests start in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace Selbevio.Server
{
    // One HTTP request, its query and form parameters read
    class HttpCall
    {
        public HttpListenerRequest Request;
        public string HttpMethod;
        public Uri Url;
        public string Path;
        public List<KeyValuePair<string, string>> QueryPairs = new List<KeyValuePair<string, string>> ();
        public List<KeyValuePair<string, string>> FormPairs = new List<KeyValuePair<string, string>> ();
        public Dictionary<string, string> Params = new Dictionary<string, string> ();
        public string BaseUrl;

        public string Get (string name)
        {
            string value;
            return Params.TryGetValue (name, out value) && !String.IsNullOrEmpty (value) ? value : null;
        }

        public string Query (string name)
        {
            return QueryPairs.Where (p => p.Key == name).Select (p => p.Value).FirstOrDefault ();
        }

        public string Header (string name)
        {
            return Request.Headers[name];
        }

        public static List<KeyValuePair<string, string>> ParsePairs (string text)
        {
            var pairs = new List<KeyValuePair<string, string>> ();
            foreach (var part in (text ?? "").TrimStart ('?').Split ('&')) {
                if (part.Length == 0) {
                    continue;
                }
                var kv = part.Split (new [] { '=' }, 2);
                pairs.Add (new KeyValuePair<string, string> (Decode (kv[0]), kv.Length > 1 ? Decode (kv[1]) : ""));
            }
            return pairs;
        }

        static string Decode (string text)
        {
            try {
                return Uri.UnescapeDataString (text.Replace ('+', ' '));
            } catch (UriFormatException) {
                return text;
            }
        }

        public static HttpCall Read (HttpListenerContext context, int port)
        {
            var request = context.Request;
            var call = new HttpCall {
                Request = request,
                HttpMethod = request.HttpMethod,
                Url = request.Url,
                Path = request.Url.AbsolutePath,
                BaseUrl = "http://" + (String.IsNullOrEmpty (request.UserHostName) ? "localhost:" + port : request.UserHostName),
            };
            call.QueryPairs = ParsePairs (request.Url.Query);

            if (request.HasEntityBody) {
                string body;
                using (var reader = new StreamReader (request.InputStream, Encoding.UTF8)) {
                    body = reader.ReadToEnd ();
                }
                var type = (request.ContentType ?? "").ToLowerInvariant ();
                // WebClient.UploadString (app log) sends a form body without a Content-Type
                if (type.Length == 0 || type.StartsWith ("application/x-www-form-urlencoded") || type.StartsWith ("text/plain")) {
                    call.FormPairs = ParsePairs (body);
                }
            }

            foreach (var pair in call.QueryPairs.Concat (call.FormPairs)) {
                call.Params[pair.Key] = pair.Value;
            }
            return call;
        }
    }

    class HttpReply
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public byte [] Body = new byte [0];
        public Dictionary<string, string> Headers = new Dictionary<string, string> ();
        public string Note; // for the log

        static readonly JsonSerializerOptions json_options = new JsonSerializerOptions {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public static string ToJson (JsonNode json)
        {
            return json.ToJsonString (json_options);
        }

        public static HttpReply Json (int status, JsonNode json)
        {
            return new HttpReply { Status = status, Body = Encoding.UTF8.GetBytes (ToJson (json)) };
        }

        public static HttpReply Text (int status, string text, string contentType = "text/plain; charset=utf-8")
        {
            return new HttpReply { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes (text) };
        }

        public static HttpReply Envelope (JsonNode result)
        {
            return Json (200, new JsonObject { ["status"] = "ok", ["result"] = result });
        }

        public static HttpReply ErrorEnvelope (int status, string message)
        {
            return new HttpReply {
                Status = status, Note = message,
                Body = Encoding.UTF8.GetBytes (ToJson (new JsonObject { ["status"] = "error", ["message"] = message }))
            };
        }
    }

    // An application log received by /api/json/submitAppLog/
    public class SubmittedLog
    {
        public string AppName { get; internal set; }
        public string Log { get; internal set; }
        public DateTime Date { get; internal set; }
    }

    public class MusicServer : IDisposable
    {
        public const int DefaultPort = 8000;

        static readonly Regex image_size = new Regex (@"(\d+)(?:x(\d+))?\.(jpg|jpeg|png)$", RegexOptions.IgnoreCase);

        readonly int requested_port;
        readonly List<SubmittedLog> submitted_logs = new List<SubmittedLog> ();
        HttpListener listener;
        volatile bool running;
        bool maintenance;
        TimeSpan? maintenance_retry_after;

        internal readonly Catalogue Data;
        internal readonly Api Api;
        internal readonly OAuth OAuth;
        internal readonly Media Media;
        internal readonly PubSubServer PubSub;

        // Loads the catalogue (default: catalogue.json beside this assembly); port 0 picks free ports at Start
        public MusicServer (string cataloguePath = null, int port = DefaultPort)
        {
            CataloguePath = cataloguePath ?? DefaultCataloguePath;
            requested_port = port;
            Data = Catalogue.Load (CataloguePath);
            Api = new Api (this, Data);
            OAuth = new OAuth (Data);
            Media = new Media (Data);
            PubSub = new PubSubServer (message => WriteLog (message));
        }

        public static string DefaultCataloguePath {
            get {
                var location = typeof (MusicServer).Assembly.Location;
                var dir = String.IsNullOrEmpty (location) ? AppContext.BaseDirectory : System.IO.Path.GetDirectoryName (location);
                return System.IO.Path.Combine (dir, "catalogue.json");
            }
        }

        public string CataloguePath { get; private set; }

        // The HTTP port (known after Start when 0 was asked)
        public int Port { get; private set; }

        // The pubsub TCP port: Port + 1
        public int PubSubPort {
            get { return PubSub.Port; }
        }

        public Uri BaseUri {
            get { return new Uri ("http://localhost:" + Port + "/"); }
        }

        // Where requests and "sent" e-mails are logged; null (the default) logs nothing
        public TextWriter Log { get; set; }

        // Plain audio bytes per second of a track's duration (the audio is made-up bytes, not sound)
        public int AudioBytesPerSecond {
            get { return Media.BytesPerSecond; }
            set { Media.BytesPerSecond = Math.Max (1, value); }
        }

        internal void WriteLog (string format, params object [] args)
        {
            var log = Log;
            if (log != null) {
                lock (log) {
                    log.WriteLine (DateTime.Now.ToString ("HH:mm:ss ") + (args.Length == 0 ? format : String.Format (format, args)));
                    log.Flush ();
                }
            }
        }

        #region Start and stop

        public void Start ()
        {
            if (running) {
                return;
            }
            if (requested_port != 0) {
                if (!TryListen (requested_port)) {
                    throw new InvalidOperationException ("Cannot listen on port " + requested_port + " and " + (requested_port + 1));
                }
            } else {
                bool started = false;
                for (int attempt = 0; attempt < 50 && !started; attempt++) {
                    started = TryListen (FreePort ());
                }
                if (!started) {
                    throw new InvalidOperationException ("Found no two free ports");
                }
            }
            running = true;
            var thread = new Thread (ListenLoop) { IsBackground = true, Name = "http accept" };
            thread.Start ();
            WriteLog ("serving {0} (pubsub on 127.0.0.1:{1}), catalogue {2}", BaseUri, PubSubPort, CataloguePath);
        }

        static int FreePort ()
        {
            var probe = new TcpListener (IPAddress.Loopback, 0);
            probe.Start ();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop ();
            return port < IPEndPoint.MaxPort ? port : 0;
        }

        bool TryListen (int port)
        {
            if (port <= 0 || port >= IPEndPoint.MaxPort) {
                return false;
            }
            HttpListener l = null;
            for (int attempt = 0; l == null; attempt++) {
                l = new HttpListener ();
                l.Prefixes.Add ("http://localhost:" + port + "/");
                l.Prefixes.Add ("http://127.0.0.1:" + port + "/");
                try {
                    l.Start ();
                } catch (HttpListenerException) {
                    l.Close ();
                    return false;
                } catch (ArgumentNullException) when (attempt < 10) {
                    // .NET's managed HttpListener accepts before it has made its endpoint's tables: a client connecting
                    // at that instant fails Start, and the half-made endpoint holds the port until it is collected
                    l = null;
                    GC.Collect ();
                    GC.WaitForPendingFinalizers ();
                }
            }
            if (!PubSub.TryStart (port + 1)) {
                l.Close ();
                return false;
            }
            listener = l;
            Port = port;
            return true;
        }

        public void Stop ()
        {
            if (!running) {
                return;
            }
            running = false;
            try {
                listener.Close ();
            } catch (Exception) {
            }
            PubSub.Stop ();
            WriteLog ("stopped");
        }

        public void Dispose ()
        {
            Stop ();
        }

        void ListenLoop ()
        {
            var l = listener;
            while (running) {
                HttpListenerContext context;
                try {
                    context = l.GetContext ();
                } catch (Exception) {
                    return;
                }
                ThreadPool.QueueUserWorkItem (_ => Handle (context));
            }
        }

        void Handle (HttpListenerContext context)
        {
            HttpCall call = null;
            HttpReply reply;
            try {
                call = HttpCall.Read (context, Port);
                reply = Route (call);
            } catch (Exception e) {
                WriteLog ("internal error: {0}", e);
                reply = HttpReply.ErrorEnvelope (500, "Internal server error: " + e.Message);
            }

            var method = call != null ? (call.Get ("method") ?? "") : "";
            WriteLog ("{0} {1}{2} -> {3}{4}", context.Request.HttpMethod, context.Request.Url.AbsolutePath,
                method.Length > 0 && !context.Request.Url.AbsolutePath.EndsWith (method) ? " (" + method + ")" : "",
                reply.Status, reply.Note != null ? " " + reply.Note : "");

            try {
                var response = context.Response;
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                foreach (var header in reply.Headers) {
                    response.Headers[header.Key] = header.Value;
                }
                response.ContentLength64 = reply.Body.Length;
                if (context.Request.HttpMethod != "HEAD") {
                    response.OutputStream.Write (reply.Body, 0, reply.Body.Length);
                }
                response.Close ();
            } catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException) {
                // the client went away
            }
        }

        #endregion

        #region Routing

        HttpReply Route (HttpCall call)
        {
            var path = call.Path.Length > 1 ? call.Path.TrimEnd ('/') : call.Path;

            bool service = path.StartsWith ("/api/") || path == "/1" || path.StartsWith ("/1/") || path.StartsWith ("/oauth");
            if (maintenance && service) {
                var reply = HttpReply.ErrorEnvelope (503, "The service is down for maintenance.");
                if (maintenance_retry_after.HasValue) {
                    reply.Headers["Retry-After"] = ((int)Math.Ceiling (maintenance_retry_after.Value.TotalSeconds)).ToString ();
                }
                return reply;
            }

            switch (path) {
            case "/oauth2/token":
                return OAuth.Token (call);
            case "/oauth/request_token":
                return OAuth.RequestTokenEndpoint (call);
            case "/oauth/authorize_token":
                return OAuth.AuthorizeTokenEndpoint (call);
            case "/oauth/access_token":
                return OAuth.AccessTokenEndpoint (call);
            case "/api/json/submitAppLog":
                return SubmitAppLog (call);
            case "/_is":
                return Image (call);
            case "/subscribe":
                // This page only returns fixed HTML and changes no user's subscription, whereas
                // the service's subscribe page is where a subscription is taken out.
                return HttpReply.Text (200, "<html><body><h1>Selbevio</h1><p>Subscriptions cannot be bought on this " +
                    "replacement server. Nothing was changed.</p></body></html>", "text/html; charset=utf-8");
            case "/":
                return HttpReply.Text (200, "Selbevio server replacement (a stand-in for the music service). API methods: " +
                    String.Join (", ", Api.MethodNames) + "\n");
            }

            if (path == "/api/1" || path.StartsWith ("/api/1/")) {
                return ApiCall (call, path.Length > 7 ? path.Substring (7) : null);
            }
            if (path == "/1" || path.StartsWith ("/1/")) {
                return OAuth1ApiCall (call, path.Length > 3 ? path.Substring (3) : null);
            }
            if (path.StartsWith ("/media/static/mobile/app-versions/") && path.EndsWith (".json")) {
                return AppVersion (Uri.UnescapeDataString (path.Substring (34, path.Length - 34 - 5)));
            }
            if (path.StartsWith ("/media/audio/")) {
                return Audio (call, Uri.UnescapeDataString (path.Substring (13)));
            }
            var size = image_size.Match (path);
            if (size.Success) {
                int w = Int32.Parse (size.Groups[1].Value);
                int h = size.Groups[2].Success ? Int32.Parse (size.Groups[2].Value) : w;
                // Any path ending in a size and an image extension gets a blank PNG of that size,
                // with a missing height taken from the width, whatever picture the path names; the
                // service's image hosts return the picture itself.
                return new HttpReply { ContentType = "image/png", Body = Media.BlankPng (w, h) };
            }
            return HttpReply.Text (404, "Not found: " + call.Path + "\n");
        }

        HttpReply ApiCall (HttpCall call, string methodInPath)
        {
            var method = !String.IsNullOrEmpty (methodInPath) ? methodInPath : call.Get ("method");
            if (method == null) {
                return HttpReply.ErrorEnvelope (200, "Missing parameter: method");
            }
            if (!Api.Exists (method)) {
                return HttpReply.ErrorEnvelope (200, "Unknown method: " + method);
            }

            string user_key, client_id;
            var kind = OAuth.CheckBearer (call, out user_key, out client_id);
            if (kind == TokenKind.Invalid) {
                return Unauthorized ("The access token is not valid or has expired.");
            }
            if (Api.NeedsUser (method) && kind != TokenKind.User) {
                return Unauthorized (method + " needs a signed-in user.");
            }
            if (kind == TokenKind.None) {
                return HttpReply.ErrorEnvelope (200, method + " needs an access token (client_credentials or password grant).");
            }
            return Dispatch (call, method, user_key, client_id);
        }

        HttpReply OAuth1ApiCall (HttpCall call, string methodInPath)
        {
            var method = !String.IsNullOrEmpty (methodInPath) ? methodInPath : call.Get ("method");
            if (method == null || !Api.Exists (method)) {
                return HttpReply.ErrorEnvelope (200, method == null ? "Missing parameter: method" : "Unknown method: " + method);
            }
            string consumer, error;
            var user_key = OAuth.VerifyApiCall (call, out consumer, out error);
            if (user_key == null) {
                return Unauthorized (error);
            }
            return Dispatch (call, method, user_key, consumer);
        }

        static HttpReply Unauthorized (string message)
        {
            var reply = HttpReply.ErrorEnvelope (401, message);
            reply.Headers["WWW-Authenticate"] = "Bearer error=\"invalid_token\"";
            return reply;
        }

        HttpReply Dispatch (HttpCall call, string method, string userKey, string clientId)
        {
            var request = new ApiRequest { Method = method, Params = call.Params, ClientId = clientId, BaseUrl = call.BaseUrl };
            lock (Api.Lock) {
                if (userKey != null && !Data.Users.TryGetValue (userKey, out request.User)) {
                    return Unauthorized ("The token's user is gone.");
                }
            }
            try {
                var reply = HttpReply.Envelope (Api.Invoke (request));
                reply.Note = method;
                return reply;
            } catch (ApiError e) {
                var reply = HttpReply.ErrorEnvelope (200, e.Message);
                reply.Note = method + ": " + e.Message;
                return reply;
            }
        }

        HttpReply AppVersion (string appId)
        {
            JsonObject versions;
            lock (Api.Lock) {
                if (!Data.AppVersions.TryGetValue (appId, out versions) && !Data.AppVersions.TryGetValue ("*", out versions)) {
                    return HttpReply.Text (404, "No version information for " + appId + "\n");
                }
                return HttpReply.Json (200, versions.DeepClone ());
            }
        }

        // POST appName=...&log=... (the client sends appName unencoded)
        HttpReply SubmitAppLog (HttpCall call)
        {
            if (call.HttpMethod != "POST") {
                return HttpReply.Text (405, "POST a form with appName and log\n");
            }
            var log = call.Get ("log");
            if (log == null) {
                return HttpReply.Json (400, new JsonObject { ["status"] = "error", ["message"] = "Missing log" });
            }
            lock (submitted_logs) {
                submitted_logs.Add (new SubmittedLog { AppName = call.Get ("appName") ?? "", Log = log, Date = DateTime.UtcNow });
            }
            return HttpReply.Json (200, new JsonObject { ["status"] = "ok", ["result"] = true });
        }

        // /_is/?m=<path>&w=<width>&h=<height>[&rc=<radius>]: a blank PNG of w x h (200 x 200 by default)
        HttpReply Image (HttpCall call)
        {
            int w, h;
            if (!Int32.TryParse (call.Query ("w"), out w) || w <= 0) {
                w = 0;
            }
            if (!Int32.TryParse (call.Query ("h"), out h) || h <= 0) {
                h = 0;
            }
            if (w == 0 && h == 0) {
                w = h = 200;
            } else if (w == 0) {
                w = h;
            } else if (h == 0) {
                h = w;
            }
            return new HttpReply { ContentType = "image/png", Body = Media.BlankPng (w, h) };
        }

        // Encrypt (playback key, generated bytes), with Content-Length; a Range asks for part of that body
        HttpReply Audio (HttpCall call, string trackKey)
        {
            string error;
            Track track;
            lock (Api.Lock) {
                track = Media.CheckAudioRequest (trackKey, call.Query, out error);
            }
            if (track == null) {
                var reply = HttpReply.Text (error == "the URL has expired" ? 410 : 404, "Audio not available: " + error + "\n");
                reply.Note = error;
                return reply;
            }
            var body = Media.EncryptedAudio (track);
            var result = new HttpReply { ContentType = "application/octet-stream", Body = body };
            result.Headers["Accept-Ranges"] = "bytes";

            var range = call.Header ("Range");
            var match = range == null ? null : Regex.Match (range, @"^bytes=(\d*)-(\d*)$");
            if (match != null && match.Success && (match.Groups[1].Length > 0 || match.Groups[2].Length > 0)) {
                long start, end;
                if (match.Groups[1].Length == 0) {
                    long suffix = Int64.Parse (match.Groups[2].Value);
                    start = Math.Max (0, body.Length - suffix);
                    end = body.Length - 1;
                } else {
                    start = Int64.Parse (match.Groups[1].Value);
                    end = match.Groups[2].Length > 0 ? Math.Min (Int64.Parse (match.Groups[2].Value), body.Length - 1) : body.Length - 1;
                }
                if (start >= body.Length || end < start) {
                    var unsatisfiable = HttpReply.Text (416, "Range not satisfiable\n");
                    unsatisfiable.Headers["Content-Range"] = "bytes */" + body.Length;
                    return unsatisfiable;
                }
                var part = new byte [end - start + 1];
                Buffer.BlockCopy (body, (int)start, part, 0, part.Length);
                result.Status = 206;
                result.Body = part;
                result.Headers["Content-Range"] = "bytes " + start + "-" + end + "/" + body.Length;
            }
            return result;
        }

        #endregion

        #region Test-only controls (C# calls; nothing here is reachable over HTTP)

        User UserByEmail (string email)
        {
            var user = Data.FindUserByEmail (email);
            if (user == null) {
                throw new ArgumentException ("No user with e-mail " + email);
            }
            return user;
        }

        // Sets what a user pays for (Selbevio.Data.SubscriptionType numbers: 0 None, 1 Unlimited,
        // 2 FamilyPlan, 3 Web) and the trial / complimentary end dates (null: none)
        public void SetSubscription (string email, int actualSubscriptionType, DateTime? trialEndDate = null, DateTime? compEndDate = null)
        {
            if (actualSubscriptionType < 0 || actualSubscriptionType > 3) {
                throw new ArgumentOutOfRangeException ("actualSubscriptionType");
            }
            lock (Api.Lock) {
                var user = UserByEmail (email);
                bool subscribed = user.ActualSubscriptionType == 0 && actualSubscriptionType != 0;
                user.ActualSubscriptionType = actualSubscriptionType;
                user.TrialEndDate = trialEndDate.HasValue ? trialEndDate.Value.ToUniversalTime () : (DateTime?)null;
                user.CompEndDate = compEndDate.HasValue ? compEndDate.Value.ToUniversalTime () : (DateTime?)null;
                if (subscribed) {
                    Data.AddUpdate (new Update { Type = Update.UserSubscribed, OwnerKey = user.Key, Date = DateTime.UtcNow });
                }
            }
        }

        // What updateActivePlayer does for a manual play on another device: that device becomes the
        // user's active player and "activePlayer" is published to the user's pubsub topic
        public void ClaimPlayer (string email, string deviceId)
        {
            lock (Api.Lock) {
                Api.ClaimPlayer (UserByEmail (email), deviceId, true);
            }
        }

        public string GetActivePlayer (string email)
        {
            lock (Api.Lock) {
                return UserByEmail (email).ActivePlayer;
            }
        }

        // Pubsub connections subscribed to the user's topic
        public int PubSubSubscribers (string email)
        {
            string topic;
            lock (Api.Lock) {
                topic = UserByEmail (email).PubSubTopic;
            }
            return PubSub.Subscribers (topic);
        }

        internal void PublishActivePlayer (User user, string deviceId)
        {
            var message = new JsonObject { ["version"] = 1, ["event"] = "activePlayer", ["name"] = deviceId };
            PubSub.Publish (user.PubSubTopic, HttpReply.ToJson (message));
        }

        // The confirmation code selfInvite "mailed" to an address (null if none is pending)
        public string GetInviteCode (string email)
        {
            lock (Api.Lock) {
                return Api.Invites.Where (p => String.Equals (p.Value, email, StringComparison.OrdinalIgnoreCase))
                    .Select (p => p.Key).LastOrDefault ();
            }
        }

        // Addresses left with letMeKnowWhenSelbevioIsAvailable
        public IList<string> Waitlist {
            get { lock (Api.Lock) { return Api.Waitlist.ToList (); } }
        }

        // checkInviteAllowed's answer (the region gate)
        public void SetInviteAllowed (bool allowed)
        {
            lock (Api.Lock) {
                Data.InviteAllowed = allowed;
            }
        }

        // While on, API and OAuth requests get 503 (with Retry-After when given)
        public void SetMaintenance (bool enabled, TimeSpan? retryAfter = null)
        {
            maintenance_retry_after = retryAfter;
            maintenance = enabled;
        }

        // The update check's answer for every app id
        public void SetAppVersions (string latestVersion, string minimumRequiredVersion)
        {
            lock (Api.Lock) {
                foreach (var id in Data.AppVersions.Keys.ToList ().DefaultIfEmpty ("*")) {
                    JsonObject versions;
                    if (!Data.AppVersions.TryGetValue (id, out versions)) {
                        versions = Data.AppVersions[id] = new JsonObject { ["MarketplaceIdentifiers"] = new JsonArray () };
                    }
                    versions["LatestVersion"] = latestVersion;
                    versions["MinimumRequiredVersion"] = minimumRequiredVersion;
                }
            }
        }

        // The play events a user's devices uploaded (decrypted), as JSON texts, oldest first
        public IList<string> GetUploadedEvents (string email)
        {
            lock (Api.Lock) {
                return UserByEmail (email).Events.Select (e => HttpReply.ToJson (e)).ToList ();
            }
        }

        // The plain audio of a track, before the encryption it is sent with
        public byte [] GetPlainAudio (string trackKey)
        {
            lock (Api.Lock) {
                return Media.PlainAudio (Data.Tracks [trackKey]);
            }
        }

        public IList<string> GetRegisteredDevices (string email)
        {
            lock (Api.Lock) {
                return UserByEmail (email).Devices.Values.Where (d => d.UserKey != null).Select (d => d.Id).ToList ();
            }
        }

        public IList<SubmittedLog> SubmittedLogs {
            get { lock (submitted_logs) { return submitted_logs.ToList (); } }
        }

        #endregion
    }
}
