// Replacement for part of the Hyena library (Hyena.Net), written from its callers in src/
// (OAuthWebService.cs, SelbevioService.cs, SelbevioSecretService.cs, SelbevioOAuth1Service.cs,
// UpdateMonitor.cs, Images.cs, ImageStore.cs, SessionImplementationBase.cs).

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Hyena.Net
{
    // Performs real HTTP requests on a background thread, one thread per request.
    //
    // A request without QueryParameters is a GET of the URI. A request with QueryParameters
    // (even an empty set) is a POST of the URI whose body is the parameters encoded as
    // application/x-www-form-urlencoded (the URI's own query string is kept as given).
    //
    // Order, on the worker thread: OnBeforePerformHttp (no Request yet), the HttpWebRequest is
    // created (User-Agent, Accept-Language and headers set on the state are applied),
    // OnBeforePerformHttpWithRequest, the body is sent and the whole response read, then
    // OnAfterPerformHttp, whose default calls DispatchRequestCompleteCallback. That runs the
    // callback the first time it is called for a state and never again, so the callback runs
    // exactly once however often dispatch is requested. Failures (no connection, 4xx/5xx,
    // exceptions from the hooks) never throw: they are left in the state.
    public class HttpClient
    {
        private const string TAG = "HttpClient";

        public HttpClient ()
        {
        }

        public string UserAgent { get; set; }

        public string AcceptLanguage { get; set; }

        public void PerformHttp (Uri uri, Action<HttpRequestState> callback, object userState = null)
        {
            PerformHttp (new HttpRequestState (uri, null, callback, userState));
        }

        public void PerformHttp (Uri uri, QueryParameters parameters, Action<HttpRequestState> callback,
            object userState = null)
        {
            PerformHttp (new HttpRequestState (uri, parameters, callback, userState));
        }

        // Starts (or, for a state performed before, restarts) the request and returns at once
        public virtual void PerformHttp (HttpRequestState requestState)
        {
            if (requestState == null) {
                throw new ArgumentNullException ("requestState");
            }

            var thread = new Thread (() => Perform (requestState));
            thread.Name = "HttpClient " + requestState.RequestUri.Host;
            thread.IsBackground = true;
            thread.Start ();
        }

        protected virtual void OnBeforePerformHttp (HttpRequestState requestState)
        {
        }

        protected virtual void OnBeforePerformHttpWithRequest (HttpRequestState requestState)
        {
        }

        protected virtual void OnAfterPerformHttp (HttpRequestState requestState)
        {
            DispatchRequestCompleteCallback (requestState);
        }

        protected virtual void DispatchRequestCompleteCallback (HttpRequestState requestState)
        {
            try {
                requestState.TryInvokeCallback ();
            } catch (Exception e) {
                Log.Error (TAG, e, "Request callback failed for {0}", requestState.RequestUri);
            }
        }

        private void Perform (HttpRequestState state)
        {
            state.ResetResponse ();

            try {
                OnBeforePerformHttp (state);
                state.Request = CreateRequest (state);
                OnBeforePerformHttpWithRequest (state);
                Send (state);
            } catch (Exception e) {
                if (state.ResponseException == null) {
                    state.ResponseException = e;
                }
                if (state.ResponseExceptionStatus == WebExceptionStatus.Success) {
                    var web_exception = e as WebException;
                    state.ResponseExceptionStatus = web_exception != null
                        ? web_exception.Status
                        : WebExceptionStatus.UnknownError;
                }
            }

            try {
                OnAfterPerformHttp (state);
            } catch (Exception e) {
                Log.Error (TAG, e, "OnAfterPerformHttp failed for {0}", state.RequestUri);
                if (state.ResponseException == null) {
                    state.ResponseException = e;
                }
                DispatchRequestCompleteCallback (state);
            }
        }

        private HttpWebRequest CreateRequest (HttpRequestState state)
        {
            var request = WebRequest.CreateHttp (state.RequestUri);
            request.Method = state.RequestMethod;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            if (!String.IsNullOrEmpty (UserAgent)) {
                request.UserAgent = UserAgent;
            }

            if (!String.IsNullOrEmpty (AcceptLanguage)) {
                request.Headers[HttpRequestHeader.AcceptLanguage] = AcceptLanguage;
            }

            if (state.Parameters != null) {
                request.ContentType = "application/x-www-form-urlencoded";
            }

            foreach (string name in state.RequestHeaders.AllKeys) {
                request.Headers[name] = state.RequestHeaders[name];
            }

            return request;
        }

        private static void Send (HttpRequestState state)
        {
            var request = state.Request;

            if (state.Parameters != null) {
                byte [] body = Encoding.UTF8.GetBytes (state.Parameters.ToString ());
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream ()) {
                    stream.Write (body, 0, body.Length);
                }
            }

            HttpWebResponse response;
            try {
                response = (HttpWebResponse)request.GetResponse ();
            } catch (WebException e) {
                // 4xx/5xx answers arrive here; keep them as the response
                state.ResponseException = e;
                state.ResponseExceptionStatus = e.Status;
                response = e.Response as HttpWebResponse;
                if (response == null) {
                    return;
                }
            }

            byte [] data;
            try {
                data = ReadAll (response);
            } catch (Exception) {
                response.Dispose ();
                throw;
            }

            // The response object stays open (only its stream is closed) so that callers can
            // still read StatusCode and Headers from it.
            state.SetResponse (response, data);
        }

        private static byte [] ReadAll (HttpWebResponse response)
        {
            using (var stream = response.GetResponseStream ()) {
                using (var memory = new MemoryStream ()) {
                    if (stream != null) {
                        stream.CopyTo (memory);
                    }
                    return memory.ToArray ();
                }
            }
        }
    }
}
