// Replacement for part of the Hyena library (Hyena.Net), written from its callers in src/
// (OAuthWebService.cs, SelbevioService.cs, SelbevioSecretService.cs, SelbevioOAuth1Service.cs,
// UpdateMonitor.cs, Images.cs, ImageStore.cs, MaintenanceMode.cs).

using System;
using System.Net;
using System.Text;
using System.Threading;

using Hyena.Json;

namespace Hyena.Net
{
    // One HTTP request and, once HttpClient has performed it, its outcome. Errors never throw:
    // they are left in ResponseException / ResponseExceptionStatus / ResponseStatusCode.
    public class HttpRequestState
    {
        private readonly Action<HttpRequestState> callback;
        private int callback_dispatched;
        private string response_data;
        private JsonObject json_object;
        private bool json_parsed;

        internal HttpRequestState (Uri uri, QueryParameters parameters, Action<HttpRequestState> callback, object userState)
        {
            if (uri == null) {
                throw new ArgumentNullException ("uri");
            }

            RequestUri = uri;
            Parameters = parameters;
            RequestMethod = parameters == null ? "GET" : "POST";
            RequestHeaders = new WebHeaderCollection ();
            UserState = userState;
            this.callback = callback;
        }

        public Uri RequestUri { get; private set; }

        // "POST" when the request carries QueryParameters (sent as the form body), else "GET"
        public string RequestMethod { get; private set; }

        // Exists from OnBeforePerformHttpWithRequest on; a new one for each time the state is performed
        public HttpWebRequest Request { get; internal set; }

        // Also set for error statuses (4xx/5xx), with the body read into ResponseDataRaw
        public HttpWebResponse Response { get; private set; }

        // 0 when no response arrived
        public HttpStatusCode ResponseStatusCode { get; private set; }

        public Exception ResponseException { get; set; }

        // Success unless the request failed; ProtocolError for 4xx/5xx answers
        public WebExceptionStatus ResponseExceptionStatus { get; internal set; }

        // The response body, or null when no response arrived
        public byte [] ResponseDataRaw { get; private set; }

        // The response body decoded as text (charset of the response, else UTF-8), or null
        public string ResponseData {
            get {
                if (response_data == null && ResponseDataRaw != null) {
                    response_data = GetEncoding ().GetString (ResponseDataRaw);
                }
                return response_data;
            }
        }

        // The response body parsed as a JSON object; null when it is missing or not a JSON object
        public JsonObject JsonObject {
            get {
                if (!json_parsed) {
                    json_parsed = true;
                    string data = ResponseData;
                    if (!String.IsNullOrEmpty (data)) {
                        try {
                            json_object = JsonObject.FromString (data);
                        } catch (Exception) {
                            json_object = null;
                        }
                    }
                }
                return json_object;
            }
        }

        internal QueryParameters Parameters { get; private set; }

        // Headers added to Request when it is created (e.g. Authorization set before it exists)
        internal WebHeaderCollection RequestHeaders { get; private set; }

        internal object UserState { get; private set; }

        internal void SetHeader (string name, string value)
        {
            if (value == null) {
                RequestHeaders.Remove (name);
            } else {
                RequestHeaders[name] = value;
            }

            if (Request != null) {
                if (value == null) {
                    Request.Headers.Remove (name);
                } else {
                    Request.Headers[name] = value;
                }
            }
        }

        internal void ResetResponse ()
        {
            Request = null;
            Response = null;
            ResponseStatusCode = 0;
            ResponseException = null;
            ResponseExceptionStatus = WebExceptionStatus.Success;
            ResponseDataRaw = null;
            response_data = null;
            json_object = null;
            json_parsed = false;
        }

        internal void SetResponse (HttpWebResponse response, byte [] data)
        {
            Response = response;
            ResponseStatusCode = response.StatusCode;
            ResponseDataRaw = data;
        }

        // Runs the completion callback the first time only; true if it ran now
        internal bool TryInvokeCallback ()
        {
            if (Interlocked.Exchange (ref callback_dispatched, 1) != 0) {
                return false;
            }

            if (callback != null) {
                callback (this);
            }
            return true;
        }

        // The charset named in the Content-Type header, else UTF-8
        private Encoding GetEncoding ()
        {
            try {
                string content_type = Response == null ? null : Response.ContentType;
                int index = content_type == null ? -1 : content_type.IndexOf ("charset=", StringComparison.OrdinalIgnoreCase);
                if (index >= 0) {
                    string charset = content_type.Substring (index + 8).Split (';')[0].Trim ().Trim ('"');
                    return Encoding.GetEncoding (charset);
                }
            } catch (Exception) {
            }
            return Encoding.UTF8;
        }
    }
}
