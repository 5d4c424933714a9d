/*
 * Runs a small loopback HTTP server that receives the browser redirect at the end of an OAuth 1.0a
 * login. Bind picks a random high port and a random path token and returns the callback URL.
 * WaitForAuthentication then starts a listening thread, plus a timer thread that stops everything
 * after Timeout. Each accepted socket moves through receive, OnProcessReceivedData, send and
 * disconnect callbacks chained on the asynchronous socket API. A hit on the token path hands its
 * query parameters to the caller's callback and redirects to /success, whose page shuts the
 * listener down. The mutex guards the stopping and stopped flags shared by the caller, listener
 * and timer threads.
 */
using System;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Hyena.Json;

namespace Hyena.Net.OAuth
{
    public class OAuthCallbackListener
    {
        private const string TAG = "OAuthCallbackListener";

        /// <summary>
        /// Per-connection receive context: the socket, a 65535-byte scratch buffer reused for every
        /// read, and the text accumulated across reads.
        /// </summary>
        private class ReceiveState
        {
            public Socket Socket;
            public byte [] Buffer = new byte [65535];
            public StringBuilder Data = new StringBuilder ();
        }

        /// <summary>
        /// Per-connection send context; BytesSent is the offset of the first byte the socket has
        /// not yet accepted, so a partial send resumes from there.
        /// </summary>
        private class SendState
        {
            public Socket Socket;
            public byte [] Buffer;
            public int BytesSent;
        }

        /// <summary>
        /// Null until Bind succeeds; a second Bind sees it set and throws.
        /// </summary>
        private TcpListener listener;
        /// <summary>
        /// Random path segment; only a request whose path is "/" + token counts as the OAuth
        /// callback, and other requests to the port get a 400.
        /// </summary>
        private string token;
        private Uri base_uri;
        /// <summary>
        /// Set once a callback carrying both parameters has arrived; it unlocks the /success page
        /// and keeps the timer thread from reporting failure.
        /// </summary>
        private bool oauth_authentication_success;
        private Action<bool, QueryParameters> callback;
        private Thread listen_thread;
        /// <summary>
        /// Defaults to 30 seconds; the timer thread reads it when it starts sleeping, so change it
        /// before WaitForAuthentication.
        /// </summary>
        private TimeSpan timeout = TimeSpan.FromSeconds(30);

        private object mutex = new object ();
        /// <summary>
        /// Lets the listening thread sleep until either a connection is accepted or Stop is called.
        /// </summary>
        private ManualResetEvent wait_handle = new ManualResetEvent (false);
        /// <summary>
        /// Tells the listen loop and any pending accept callback to quit.
        /// </summary>
        private bool stopping;
        /// <summary>
        /// Makes Stop idempotent and makes Bind and WaitForAuthentication throw
        /// ObjectDisposedException once set.
        /// </summary>
        private bool stopped;

        public OAuthCallbackListener ()
        {
        }

        public TimeSpan Timeout {
            get { return timeout; }
            set { timeout = value; }
        }

        /// <summary>
        /// Callers hold mutex while calling this, so the flag cannot change between the check and
        /// their own work.
        /// </summary>
        private void CheckStopped ()
        {
            if (stopped) {
                throw new ObjectDisposedException (TAG);
            }
        }

        /// <summary>
        /// Sets both flags, then wakes the listen thread so it sees stopping and leaves its loop.
        /// Stopping the TcpListener also ends a pending BeginAcceptSocket, whose callback sees
        /// stopping and returns. Connections already accepted keep running to completion.
        /// </summary>
        public void Stop ()
        {
            lock (mutex) {
                if (stopped) {
                    return;
                }
                
                stopped = true;
                stopping = true;
                
                wait_handle.Set ();
                listener.Stop ();
            }
        }

        public string Bind ()
        {
            lock (mutex) {
                CheckStopped ();
                if (listener != null) {
                    throw new InvalidOperationException ("listener already bound");
                }

                // One Random instance feeds both the token and the port choices.
                Random rand = new Random ();
                token = HttpUtilities.NextTokenString (rand, 24);
                Exception error = null;
                
                for (int i = 0; i < 100; i++) {
                    try {
                        int port = rand.Next (49152, 65535);
                        Uri uri = new UriBuilder (Uri.UriSchemeHttp, "localhost", port, token).Uri;
                        base_uri = new Uri (uri.GetComponents (UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort, UriFormat.Unescaped));
                        listener = new TcpListener (IPAddress.Loopback, port);
                        listener.Start ();
                        return uri.AbsoluteUri;
                    } catch (Exception e) {
                        error = e;
                    }
                }
                
                throw error;
            }
        }

        /// <summary>
        /// Must follow Bind, because the listen thread uses listener, and it may be called only
        /// once. The callback runs on worker threads rather than the calling thread. Both threads
        /// are background threads, so they do not keep the process alive.
        /// </summary>
        public void WaitForAuthentication (Action<bool, QueryParameters> callback)
        {
            lock (mutex) {
                CheckStopped ();
                if (listen_thread != null) {
                    throw new InvalidOperationException ("Already waiting");
                } else if (callback == null) {
                    throw new ArgumentNullException ("callback");
                }

                this.callback = callback;
                listen_thread = new Thread (ListenThread);
                listen_thread.Name = "OAuth Listener";
                listen_thread.IsBackground = true;
                listen_thread.Start ();
                
                // Start a timeout thread
                Thread timeout_watcher = new Thread (delegate () {
                    // After Timeout the watcher stops the listener regardless of progress. It then
                    // reports failure with null parameters unless a complete callback has already
                    // arrived; if /success already stopped things, Stop just returns.
                    Thread.Sleep (Timeout);
                    Stop ();
                    if (!oauth_authentication_success) {
                        callback (false, null);
                    }
                });
                timeout_watcher.Name = "Auth Timeout Watcher";
                timeout_watcher.IsBackground = true;
                timeout_watcher.Start ();
            }
        }

        /// <summary>
        /// Only the request line is parsed. "GET /tok?oauth_token=a&amp;oauth_verifier=b HTTP/1.1"
        /// splits into three parts, the path resolves against base_uri, and its LocalPath "/tok"
        /// matches the token. The caller's callback runs for every token-path hit, with success
        /// false when either parameter is missing. A complete hit answers with a 301 to /success,
        /// so the browser's next request gets the success page and stops the listener. Anything
        /// else gets a 400 page naming the problem.
        /// </summary>
        private string OnProcessReceivedData (string received)
        {
            int line_end = received.IndexOf ("\r\n");
            // Without a CRLF, no complete request line was received.
            if (line_end < 0) {
                return OnRespondFailed ("Invalid HTTP request.");
            }

            // We will only process GETs, and will ignore header params
            string [] get_parts = received.Substring (0, line_end).Split (new char [] { ' ' });
            if (get_parts == null || get_parts.Length != 3 || get_parts[0] != "GET" || !get_parts[1].StartsWith ("/")) {
                return OnRespondFailed ("Invalid HTTP request.");
            }
            
            // Resolving against base_uri turns the request target into an absolute URI, so
            // LocalPath and the query string can be read from it.
            Uri uri = new Uri (base_uri, get_parts[1]);
            if (uri.LocalPath == "/" + token) {
                QueryParameters qsparams = QueryParameters.FromUri(uri);
                bool success = qsparams.ContainsKey ("oauth_verifier") && qsparams.ContainsKey("oauth_token");
                callback (success, qsparams);

                if (success) {
                    oauth_authentication_success = true;
                    return String.Format("HTTP/1.0 301 Moved Permanently\r\nLocation: {0}\r\n\r\n",
                        new Uri (base_uri, "/success").AbsoluteUri);
                } else {
                    return OnRespondFailed ("Missing <code>oauth_verifier</code> or <code>oauth_token</code> parameters in query string.");
                }
            } else if (oauth_authentication_success && uri.LocalPath == "/success") {
                Stop ();
                return OnRespondSuccess ();
            }

            return OnRespondFailed ("Invalid path: " + uri.LocalPath);
        }

        /// <summary>
        /// Assembles the status line, headers and body into one string. Content-Length is the
        /// body's character count, and Connection: close matches the server disconnecting after
        /// each response.
        /// </summary>
        protected string BuildHttpResponse (int statusCode, string contentType, string content)
        {
            StringBuilder builder = new StringBuilder ();
            builder.AppendFormat ("HTTP/1.1 {0}\r\n", statusCode);
            builder.Append      ("Connection: close\r\n");
            builder.AppendFormat ("Content-Type: {0}\r\n", contentType);
            builder.AppendFormat ("Content-Length: {0}\r\n", content.Length);
            builder.Append ("\r\n");
            builder.Append (content);
            return builder.ToString ();
        }

        /// <summary>
        /// Virtual so a subclass can supply its own 200 page.
        /// </summary>
        protected virtual string OnRespondSuccess ()
        {
            return BuildHttpResponse (200, "text/html",
                "\r\n                <!DOCTYPE html>" +
                "\r\n                <html>" +
                "\r\n                <head>" +
                "\r\n                <title>Authentication Success</title>" +
                "\r\n                </head>" +
                "\r\n                <body>" +
                "\r\n                <h1>Authentication Success</h1>" +
                "\r\n                <p>You may now return to the application.</p>" +
                "\r\n                </body>" +
                "\r\n                </html>"
            );
        }

        /// <summary>
        /// The error text is inserted into the HTML as given, which is why callers can pass markup
        /// such as &lt;code&gt; tags.
        /// </summary>
        protected virtual string OnRespondFailed (string error)
        {
            return BuildHttpResponse (400, "text/html",
                "\r\n                <!DOCTYPE html>" +
                "\r\n                <html>" +
                "\r\n                <head>" +
                "\r\n                <title>Authentication Failure</title>" +
                "\r\n                </head>" +
                "\r\n                <body>" +
                "\r\n                <h1>Authentication Failure</h1>" +
                "\r\n                <p>" + error + "</p>" +
                "\r\n                </body>" +
                "\r\n                </html>"
            );
        }

        /// <summary>
        /// Keeps at most one accept pending. Each pass resets the handle, starts BeginAcceptSocket
        /// and blocks until the accept callback or Stop sets the handle, then loops to wait for the
        /// next connection.
        /// </summary>
        private void ListenThread ()
        {
            while (true) {
                // Resetting before the stopping check means a Stop that lands after the check
                // still leaves the handle set, so WaitOne below returns at once.
                wait_handle.Reset ();

                lock (mutex) {
                    if (stopping) {
                        break;
                    }
                }
                
                listener.BeginAcceptSocket (delegate (IAsyncResult result) {
                    lock (mutex) {
                        if (stopping) {
                            return;
                        }
                    }
                    
                    // The handle is set before the connection is handled, so the next accept
                    // begins while this request is still being read and answered.
                    wait_handle.Set ();
                    
                    Socket socket;
                    try {
                        socket = listener.EndAcceptSocket (result);
                    } catch (ObjectDisposedException) {
                        return;
                    }
                    
                    ReceiveState state = new ReceiveState ();
                    state.Socket = socket;
                    OnSocketReceive (state);
                }, null);

                wait_handle.WaitOne ();
            }
        }

        /// <summary>
        /// Reads chunks into Data and issues another read while Socket.Available &gt; 0. The
        /// request counts as complete once no further bytes are already waiting. For example, a
        /// 500-byte request that arrives in one segment is read once and then processed. A
        /// zero-byte read, meaning the peer closed, also goes on to processing with whatever text
        /// has accumulated.
        /// </summary>
        private void OnSocketReceive (ReceiveState state)
        {
            state.Socket.BeginReceive (state.Buffer, 0, state.Buffer.Length, SocketFlags.None, delegate (IAsyncResult result) {
                // a client that resets the connection fails the receive, the answer or the disconnect
                try {
                    int bytes = state.Socket.EndReceive (result);
                    if (bytes > 0) {
                        state.Data.Append (Encoding.UTF8.GetString (state.Buffer, 0, bytes));
                    }

                    if (state.Socket.Available > 0) {
                        OnSocketReceive (state);
                    } else {
                        OnSocketReceiveFinished (state);
                    }
                } catch (SocketException) {
                    state.Socket.Close ();
                }
            }, null);
        }

        /// <summary>
        /// Encodes the answer as UTF-8; an empty answer skips sending and goes straight to
        /// disconnecting.
        /// </summary>
        private void OnSocketReceiveFinished (ReceiveState state)
        {
            string response = OnProcessReceivedData (state.Data.ToString ());
            byte [] response_bytes = !String.IsNullOrEmpty (response) ? Encoding.UTF8.GetBytes (response) : null;
            
            if (response_bytes == null || response_bytes.Length == 0) {
                OnSocketSendFinished (state.Socket);
                return;
            }
            
            SendState send_state = new SendState ();
            send_state.Socket = state.Socket;
            send_state.Buffer = response_bytes;
            OnSocketSend (send_state);
        }

        /// <summary>
        /// Sends the bytes from offset BytesSent onward and reissues the send until the whole
        /// buffer is accepted. For example, with a 512-byte response of which 300 bytes go first,
        /// the next send starts at offset 300 with a count of 212, then finishes.
        /// </summary>
        private void OnSocketSend (SendState state)
        {
            state.Socket.BeginSend (state.Buffer, state.BytesSent, state.Buffer.Length - state.BytesSent, 
                SocketFlags.None, delegate (IAsyncResult result) {
                
                try {
                    int bytes_sent = state.Socket.EndSend (result);
                    state.BytesSent += bytes_sent;

                    if (state.BytesSent < state.Buffer.Length) {
                        OnSocketSend (state);
                    } else {
                        OnSocketSendFinished (state.Socket);
                    }
                } catch (SocketException) {
                    state.Socket.Close ();
                }
            }, null);
        }

        /// <summary>
        /// Disconnects gracefully without reusing the socket. The socket is closed whether or not
        /// the disconnect succeeds, and a SocketException from the disconnect is swallowed.
        /// </summary>
        private void OnSocketSendFinished (Socket socket)
        {
            socket.BeginDisconnect (false, delegate (IAsyncResult result) {
                try {
                    socket.EndDisconnect (result);
                } catch (SocketException) {
                }
                socket.Close ();
            }, null);
        }
    }
}
