/*
 * Keeps a single TCP publish/subscribe link alive and turns its traffic into events on the main
 * thread. Connect fetches a server list and token from the web service, then ConnectToServer
 * builds a PubSubSocket that connects and reads on one pool thread and writes queued messages on
 * another. Connection, loss and incoming text come back through OnConnected, OnDisconnected and
 * OnMessageReceived, and those calls move the state machine. A lost link goes through Reconnect,
 * which tries the next server after a growing, randomised delay. Access to state, the socket and
 * subscriptions is shared across threads under the outer monitor.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Hyena;
using Hyena.Json;
using Selbevio.Data;

namespace Selbevio.Net
{
    public sealed class PubSubConnection
    {
        private const string TAG = "PubSubConnection";
        private const int DEFAULT_PORT = 8080;
        /// <summary>
        /// Upper bound, in seconds, on the base delay between reconnect attempts.
        /// </summary>
        private const int MAX_RETRY_INTERVAL = 300;

        /// <summary>
        /// One connection attempt to a single server; it is discarded and replaced after any
        /// failure instead of being reused.
        /// </summary>
        private class PubSubSocket
        {
            private const string TAG = "PubSubSocket";
            private const int BUFFER_READ_SIZE = 4096;

            /// <summary>
            /// Owner notified of connect, disconnect and each framed message.
            /// </summary>
            private PubSubConnection pubsub_connection;
            private IPAddress address;
            private int port;
            private Socket socket;
            private Queue<string> message_queue = new Queue<string>();
            /// <summary>
            /// Guards the socket reference; the outgoing queue uses its own lock.
            /// </summary>
            private readonly object monitor = new object();
            /// <summary>
            /// Volatile because both worker loops read it while Close clears it from another
            /// thread.
            /// </summary>
            private volatile bool keep_running = true;
            private bool is_started;

            public PubSubSocket(PubSubConnection pubSubConnection, string address, int port)
            {
                pubsub_connection = pubSubConnection;
                // IPAddress.Parse accepts only a literal address, so a host name throws here and
                // the caller falls back to Reconnect.
                this.address = IPAddress.Parse(address);
                this.port = port;
                socket = new Socket(this.address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.NoDelay = true;
            }

            public bool Connected {
                get {
                    bool b = false;
                    lock(monitor) {
                        b = (socket != null && socket.Connected);
                    }
                    return b;
                }
            }
            
            public void Start()
            {
                lock(monitor) {
                    // Makes Start idempotent so the worker pair is queued only once.
                    if(is_started) {
                        return;
                    }
                    is_started = true;
                }

                // The receive work item also performs the connect, so sending is only accepted
                // once Connected turns true.
                ThreadPool.QueueUserWorkItem(ReceiveAndFrameMessages);
                ThreadPool.QueueUserWorkItem(SendMessagesInQueue);
            }
            
            public void Send(string message)
            {
                // Messages sent before the connect completes are dropped rather than buffered.
                if (!Connected) {
                    Log.Warning(TAG, "Cannot send messages when disconnected.");
                    return;
                }

                lock(message_queue) {
                    // An identical message still waiting in the queue is not queued twice, so
                    // repeated SUB calls collapse.
                    if(message_queue.Contains(message)) {
                        return;
                    }
                    
                    message_queue.Enqueue(message);
                    // Wakes SendMessagesInQueue if it is waiting for work.
                    Monitor.Pulse(message_queue);
                }
            }
            
            private void SendMessagesInQueue(object stateInfo)
            {
                while(keep_running) {
                    string message = null;
                    lock(message_queue) {
                        // Loops to guard against spurious wakeups; Close pulses with keep_running
                        // false to let this exit.
                        while(message_queue.Count == 0 && keep_running) {
                            Monitor.Wait(message_queue);
                        }

                        message = message_queue.Count > 0 ? message_queue.Dequeue() : null;
                    }
                    
                    if(!keep_running) {
                        break;
                    }

                    try {
                        // The CONNECT line carries the token, so it is masked in the log.
                        Log.Info(TAG, "Sending message: {0}", message.StartsWith("CONNECT ") ? "CONNECT ***" : message);
                        var encoder = new UTF8Encoding();
                        MemoryStream msg_buffer = new MemoryStream();
                        // Each frame is a 0x00 byte, the UTF-8 text, then a 0xFF byte;
                        // ReceiveAndFrameMessages splits incoming data by the same markers.
                        msg_buffer.WriteByte(0x00);
                        msg_buffer.Write(encoder.GetBytes(message), 0, encoder.GetByteCount(message));
                        msg_buffer.WriteByte(0xFF);

                        lock(monitor) {
                            if(socket != null) {
                                socket.Send(msg_buffer.ToArray());
                            }
                        }
                    } catch(Exception e) {
                        Log.Error(TAG, e, "Exception when trying to send message");
                        // A failed send ends this socket; the owner then schedules a reconnect to
                        // a new one.
                        Close();
                        pubsub_connection.OnDisconnected();
                    }
                }
            }
            
            public void Close()
            {
                Log.Info(TAG, "Closing socket");
                lock(message_queue) {
                    keep_running = false;
                    is_started = false;
                    // Releases the sender loop so the pool thread can finish.
                    Monitor.Pulse(message_queue);

                    try {
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                        socket = null;
                    } catch(Exception e) {
                        Log.Error(TAG, e, "Exception when trying to close socket");
                        // If Shutdown threw, the socket is still closed so the reference does not
                        // linger.
                        if(socket != null) {
                            socket.Close();
                            socket = null;
                        }
                    }
                }
            }
            
            private void ReceiveAndFrameMessages(object stateInfo)
            {
                Log.Info(TAG, "Socket receive thread started");

                try {
                    socket.Connect(address, port);
                } catch(Exception e) {
                    Log.Error(TAG, e, "Exception when connecting to: {0}:{1}, retrying", address, port);
                    // Reports the failure so the owner moves to the next server after the backoff
                    // delay.
                    pubsub_connection.OnDisconnected();
                    return;
                }
                
                if(!socket.Connected) {
                    Log.Warning(TAG, "Socket could not connect to {0}:{1}, retrying", address, port);
                    pubsub_connection.OnDisconnected();
                    return;
                }
                
                // Sends CONNECT and the subscriptions from this thread before the read loop
                // starts.
                pubsub_connection.OnConnected();
        
                byte [] buffer = new byte [BUFFER_READ_SIZE];
                // Holds a partial frame between reads. For example, reading 00 'A' 'B' and then
                // 'C' FF delivers "ABC": the first read leaves "AB" buffered and the second
                // appends "C" at the end marker.
                MemoryStream msg_buffer = new MemoryStream(BUFFER_READ_SIZE);
                while(keep_running) {
                    int recByteCount = -1;
                    try {
                        recByteCount = socket.Receive(buffer, buffer.Length, SocketFlags.None);
                    } catch(Exception e) {
                        if(e is SocketException) {
                            // An interrupted receive is treated as a deliberate stop, so no
                            // disconnect is reported.
                            if((e as SocketException).ErrorCode == (int)SocketError.Interrupted) {
                                Log.Info(TAG, "Socket interrupt");
                                break;
                            }
                        }
                    }
                    
                    // Zero bytes means the peer closed; -1 means Receive threw something other
                    // than an interrupt.
                    if(recByteCount <= 0) {
                        Log.Info(TAG, "Socket end of stream, disconnected by peer.");
                        pubsub_connection.OnDisconnected();
                        break;
                    }

                    int last_message_start = 0;
                    for(int i = 0; i < recByteCount; i++) {
                        if(buffer[i] == 0x00) {
                            // A start marker discards any unterminated partial frame.
                            msg_buffer.SetLength(0);
                            last_message_start = i + 1;
                        } else if(buffer[i] == 0xFF) {
                            if(msg_buffer != null) {
                                if(i - last_message_start >= 0) {
                                    msg_buffer.Write(buffer, last_message_start, i - last_message_start);
                                    var encoder = new UTF8Encoding();
                                    var msg_bytes = msg_buffer.ToArray();
                                    pubsub_connection.OnMessageReceived(encoder.GetString(msg_bytes, 0, msg_bytes.Length));
                                }
                            }

                            last_message_start = i + 1;
                            msg_buffer.SetLength(0);
                        }
                    }

                    // Bytes after the last marker belong to a frame that continues in the next
                    // read.
                    if(last_message_start < recByteCount) {
                        msg_buffer.Write(buffer, last_message_start, recByteCount - last_message_start);
                    }
                }
            }
        }

        /// <summary>
        /// Pending delayed reconnect, cancelled by Disconnect.
        /// </summary>
        ICancelable reconnect_future;
        /// <summary>
        /// Drives the backoff in Reconnect and is reset after a successful connect or a Disconnect.
        /// </summary>
        int current_retry_attempt;
        PubSubSocket socket;
        PubSubInfo pubsub_info = PubSubInfo.Empty;
        /// <summary>
        /// Index into the server list; -1, or any value past the end of the list, makes Connect
        /// fetch fresh info.
        /// </summary>
        int server_index = -1;
        readonly object monitor = new object();
        Random random = new Random();

        //
        // Singleton
        //
        private static readonly PubSubConnection instance = new PubSubConnection();
        /// <summary>
        /// Private so Instance is the only way to reach the connection.
        /// </summary>
        private PubSubConnection() {}

        //
        // Properties
        //
        public event Action<PubSubState, PubSubState> PubSubStateChanged;
        public event Action<string, PubSubMessage> MessageReceived;

        PubSubState state;
        public PubSubState CurrentState {
            get { return state; }
            private set {
                if(state != value) {
                    Log.Info(TAG, "State change {0} -> {1}", state, value);
                    // The previous value is copied into a local before the field changes so
                    // handlers receive it.
                    PubSubState old_state = state;
                    state = value;
                    ThreadAssist.ProxyToMainIfNotNull(PubSubStateChanged, (handler) => handler(old_state, state));
                }
            }
        }
        
        public string UserTopic {
            get { return pubsub_info.UserTopic; }
        }
        
        public static PubSubConnection Instance {
            get { return instance; }
        }
        
        //
        // Public Methods
        //
        public void Connect()
        {
            ThreadAssist.AssertInMainThread();

            lock(monitor) {
                // Only Disconnected may start a connect; Reconnect sets Disconnected just before
                // calling here for that reason.
                if(CurrentState != PubSubState.Disconnected) {
                    Log.Warning(TAG, "Connect called while in invalid state: {0}", CurrentState);
                    return;
                }

                CurrentState = PubSubState.Connecting;
            }

            // With two servers, failures move the index 0 → 1 → 2, and 2 is past the end, so the
            // list is fetched again and the index restarts at 0.
            if(server_index < 0 || server_index > pubsub_info.ServerList.Count - 1) {
                Session.WebService.GetPubSubInfo(new SelbevioResultCallback<PubSubInfo>(delegate(SelbevioResult<PubSubInfo> result) {
                    lock(monitor) {
                        // A Disconnect during the web call leaves a state other than Connecting,
                        // and the reply is ignored.
                        if(CurrentState != PubSubState.Connecting) {
                            Log.Warning(TAG, "Got PubSub info while in invalid state: {0}", CurrentState);
                            return;
                        }
                    }
                    
                    if(result == null || !result.Success) {
                        Log.Warning(TAG, "Could not retreive pub sub info, retrying");
                        Reconnect();
                        return;
                    }
                
                    pubsub_info = result.Result;
                    if(pubsub_info.ServerList == null) {
                        Log.Warning(TAG, "Server list is null, retrying");
                        Reconnect();
                        return;
                    }

                    server_index = 0;
                    ConnectToServer();
                }));
            } else {
                ConnectToServer();
            }
        }
        
        void ConnectToServer()
        {
            ThreadAssist.AssertInMainThread();

            lock(monitor) {
                // A leftover socket is only tolerated while a connect is in progress.
                if(socket != null && CurrentState != PubSubState.Connecting) {
                    Log.Warning(TAG, "ConnectToServer called in invalid state: {0}", CurrentState);
                    return;
                }

                try {
                    // Entries are "address" or "address:port"; without a port DEFAULT_PORT is
                    // used.
                    string ip_and_port = (string)pubsub_info.ServerList[server_index];
                    string [] ip_port_split = ip_and_port.Split(new char [] { ':' });
                    
                    socket = new PubSubSocket(this,
                        ip_port_split[0],
                        ip_port_split.Length > 1 ? Convert.ToInt32(ip_port_split[1]) : DEFAULT_PORT);
                    socket.Start();
                } catch(Exception e) {
                    Log.Error(TAG, e, "Exception when trying to create PubSubSocket, retrying");
                    Reconnect();
                }
            }
        }

        void Reconnect()
        {
            ThreadAssist.AssertInMainThread();

            lock(monitor) {
                // Receive and send failures can both report the same loss, so only the first one
                // starts a reconnect.
                if(CurrentState == PubSubState.Reconnecting) {
                    Log.Warning(TAG, "Already attempting reconnect, igoring");
                    return;
                }

                CurrentState = PubSubState.Reconnecting;
            }

            if(socket != null) {
                socket.Close();
                socket = null;
            }

            // Advances to the next server only when a list was actually fetched; after a failed
            // info request the fetch is simply retried.
            if(pubsub_info != PubSubInfo.Empty) {
                server_index++;
            }
            
            lock(monitor) {
                // Base delay is the attempt number squared, capped at MAX_RETRY_INTERVAL, plus a
                // random share of up to the same amount. Attempt 3 gives 9 + floor(rand·9),
                // between 9 and 17 seconds; attempt 18 caps at 300, between 300 and 599.
                double time = Math.Min(Math.Pow(++current_retry_attempt, 2), MAX_RETRY_INTERVAL);
                time = time + Math.Floor(random.NextDouble() * time);
                
                if(CurrentState != PubSubState.Reconnecting) {
                    Log.Info(TAG, "Aborting reconnect because we are in state: {0}", CurrentState);
                    return;
                }

                reconnect_future = Future.ScheduleOnce(TimeSpan.FromSeconds(time), delegate {
                    lock(monitor) {
                        // Skips the attempt if Disconnect or another path has changed the state
                        // since it was scheduled.
                        if(CurrentState == PubSubState.Reconnecting) {
                            CurrentState = PubSubState.Disconnected;
                            Connect();
                        }
                    }
                }, ThreadAssist.ProxyToMain);
            }
        }
        
        public void Disconnect()
        {
            ThreadAssist.AssertInMainThread();

            lock(monitor) {
                if(CurrentState == PubSubState.Disconnected) {
                    Log.Info(TAG, "Disconnect called when already disconnected");
                    return;
                }

                try {
                    if(socket != null) {
                        socket.Close();
                        socket = null;
                    }
                    
                    // Clearing the info and index means the next Connect starts from a fresh
                    // server list and token.
                    pubsub_info = PubSubInfo.Empty;
                    server_index = -1;
                    current_retry_attempt = 0;
                    if(reconnect_future != null) {
                        reconnect_future.Cancel();
                        reconnect_future = null;
                    }

                    CurrentState = PubSubState.Disconnected;
                } catch(Exception e) {
                    Log.Error(TAG, e, "Exception in Disconnect");
                }
            }
        }

        IList<string> subscriptions = new List<string>();
        /// <summary>
        /// Subscriptions are remembered so they survive reconnects, not only sent once.
        /// </summary>
        public void SubscribeToTopic(string topic)
        {
            lock(monitor) {
                if(subscriptions.Contains(topic)) {
                    return;
                }

                subscriptions.Add(topic);
                // sent again with all subscriptions when the socket connects
                if(socket != null) {
                    // Queues SUB at once if a socket exists, though Send drops it while not yet
                    // connected.
                    socket.Send("SUB " + topic);
                }
            }
        }
        
        public void UnsubscribeFromTopic(string topic)
        {
            lock(monitor) {
                if(!subscriptions.Contains(topic)) {
                    return;
                }
                
                subscriptions.Remove(topic);
                if(socket != null) {
                    socket.Send("UNSUB " + topic);
                }
            }
        }
        
        //
        // Private Methods
        //
        void SendAllSubscriptions()
        {
            string msg = null;
            lock(monitor) {
                if(subscriptions.Count > 0) {
                    // One line carries all topics separated by spaces, such as "SUB a b".
                    msg = "SUB " + subscriptions.Join(" ");
                }
            }

            if(!String.IsNullOrEmpty(msg)) {
                socket.Send(msg);
            }
        }
        
        void OnConnected()
        {
            // Runs on the socket's receive thread, not the main thread.
            ThreadAssist.AssertNotInMainThread();

            lock(monitor) {
                if(socket == null || !socket.Connected) {
                    Log.Warning(TAG, "OnConnected called but socket is null or not connected!");
                    return;
                }
            }

            // CONNECT is queued before SUB, so the server sees the token before any subscriptions.
            Authorize();
            SendAllSubscriptions();
            
            lock(monitor) {
                // A successful connect resets the backoff to its shortest delay.
                current_retry_attempt = 0;
                CurrentState = PubSubState.Connected;
            }
        }
        
        void OnMessageReceived(string message)
        {
            ThreadAssist.AssertNotInMainThread();
            
            try {
                Log.Info(TAG, "Received message: {0}", message);

                // Only PUB lines are handled; other server lines are logged and ignored.
                if(!message.StartsWith("PUB")) {
                    return;
                }

                // Expected form is "PUB topic|json". For "PUB news|{...}" the pipe sits at index
                // 8, so the topic is the 4 characters from index 4, "news".
                int pipe_position = message.IndexOf('|');
                var json_message = JsonObject.FromString(message.Substring(pipe_position + 1));

                string dest = message.Substring(4, pipe_position - 4);
                DispatchMessage(dest, (PubSubMessage)json_message);
            } catch(Exception e) {
                // Malformed lines, including ones without a pipe, end here and do not stop the
                // read loop.
                Log.Error(TAG, e, "Error parsing incoming message");
            }
        }

        void DispatchMessage(string topic, PubSubMessage message)
        {
            // Handlers run on the main thread.
            ThreadAssist.ProxyToMainIfNotNull(MessageReceived, (handler) => handler(topic, message));
        }
        
        void OnDisconnected()
        {
            ThreadAssist.AssertNotInMainThread();
            Log.Error(TAG, "Lost connection, will reconnect");

            lock(monitor) {
                // A Disconnect made on purpose must not be undone by the socket reporting its own
                // closure.
                if(CurrentState == PubSubState.Disconnected) {
                    return;
                }
            }
            
            // Reconnect asserts the main thread, so it is sent there from this worker thread.
            ThreadAssist.ProxyToMain(Reconnect);
        }

        void Authorize()
        {
            // Called from OnConnected before subscriptions; does nothing if the socket is already
            // gone.
            if(socket != null && socket.Connected) {
                socket.Send("CONNECT " + pubsub_info.Token);
            }
        }
    }

}
