// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. This file: the pubsub socket (TCP on 127.0.0.1, the port after the HTTP port), in the
// framing of the client's PubSubConnection: every frame is 0x00 + UTF-8 text + 0xFF. The client sends
// "CONNECT <token>" (a token from pubsubInfo), "SUB <topic> [<topic>...]" and "UNSUB <topic>"; the server
// sends "PUB <topic>|<json>". A connection may only subscribe to the topic of the token's user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Selbevio.Server
{
    class PubSubServer
    {
        class Connection
        {
            public TcpClient Client;
            public NetworkStream Stream;
            public string UserKey;
            public readonly HashSet<string> Topics = new HashSet<string> ();
            readonly object write_lock = new object ();

            public bool Send (string message)
            {
                var text = Encoding.UTF8.GetBytes (message);
                var frame = new byte [text.Length + 2];
                frame[0] = 0x00;
                Buffer.BlockCopy (text, 0, frame, 1, text.Length);
                frame[frame.Length - 1] = 0xFF;
                try {
                    lock (write_lock) {
                        Stream.Write (frame, 0, frame.Length);
                        Stream.Flush ();
                    }
                    return true;
                } catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) {
                    return false;
                }
            }

            public void Close ()
            {
                try {
                    Client.Close ();
                } catch (Exception) {
                }
            }
        }

        readonly object sync = new object ();
        readonly List<Connection> connections = new List<Connection> ();
        readonly Dictionary<string, string> tokens = new Dictionary<string, string> (); // token -> user key
        readonly Action<string> log;
        TcpListener listener;
        volatile bool running;

        public PubSubServer (Action<string> log)
        {
            this.log = log;
        }

        public int Port { get; private set; }

        // Binds 127.0.0.1:port; false if it is taken
        public bool TryStart (int port)
        {
            var l = new TcpListener (IPAddress.Loopback, port);
            try {
                l.Start ();
            } catch (SocketException) {
                return false;
            }
            listener = l;
            Port = port;
            running = true;
            var thread = new Thread (AcceptLoop) { IsBackground = true, Name = "pubsub accept" };
            thread.Start ();
            return true;
        }

        public void Stop ()
        {
            running = false;
            if (listener != null) {
                listener.Stop ();
            }
            lock (sync) {
                foreach (var connection in connections) {
                    connection.Close ();
                }
                connections.Clear ();
            }
        }

        public static string UserTopic (string userKey)
        {
            return "user." + userKey;
        }

        public string IssueToken (string userKey)
        {
            var token = ServerCrypto.NewToken (16);
            lock (sync) {
                tokens[token] = userKey;
            }
            return token;
        }

        // Sends "PUB <topic>|<json>" to every connection subscribed to the topic; gives how many
        public int Publish (string topic, string json)
        {
            List<Connection> targets;
            lock (sync) {
                targets = connections.Where (c => c.Topics.Contains (topic)).ToList ();
            }
            int sent = 0;
            foreach (var connection in targets) {
                if (connection.Send ("PUB " + topic + "|" + json)) {
                    sent++;
                } else {
                    Drop (connection);
                }
            }
            log ("pubsub PUB " + topic + " " + json + " -> " + sent + " connection(s)");
            return sent;
        }

        public int Subscribers (string topic)
        {
            lock (sync) {
                return connections.Count (c => c.Topics.Contains (topic));
            }
        }

        void AcceptLoop ()
        {
            while (running) {
                TcpClient client;
                try {
                    client = listener.AcceptTcpClient ();
                } catch (Exception) {
                    return;
                }
                client.NoDelay = true;
                var connection = new Connection { Client = client, Stream = client.GetStream () };
                lock (sync) {
                    connections.Add (connection);
                }
                var thread = new Thread (() => ReadLoop (connection)) { IsBackground = true, Name = "pubsub connection" };
                thread.Start ();
            }
        }

        void Drop (Connection connection)
        {
            lock (sync) {
                connections.Remove (connection);
            }
            connection.Close ();
        }

        void ReadLoop (Connection connection)
        {
            var buffer = new byte [4096];
            var frame = new MemoryStream ();
            bool in_frame = false;
            try {
                while (running) {
                    int count = connection.Stream.Read (buffer, 0, buffer.Length);
                    if (count <= 0) {
                        break;
                    }
                    for (int i = 0; i < count; i++) {
                        if (buffer[i] == 0x00) {
                            frame.SetLength (0);
                            in_frame = true;
                        } else if (buffer[i] == 0xFF) {
                            if (in_frame && !Handle (connection, Encoding.UTF8.GetString (frame.ToArray ()))) {
                                return;
                            }
                            in_frame = false;
                            frame.SetLength (0);
                        } else if (in_frame) {
                            frame.WriteByte (buffer[i]);
                        }
                    }
                }
            } catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) {
            } finally {
                Drop (connection);
            }
        }

        // false closes the connection
        bool Handle (Connection connection, string message)
        {
            var space = message.IndexOf (' ');
            var command = space < 0 ? message : message.Substring (0, space);
            var argument = space < 0 ? "" : message.Substring (space + 1).Trim ();
            switch (command) {
            case "CONNECT":
                lock (sync) {
                    string user_key;
                    if (!tokens.TryGetValue (argument, out user_key)) {
                        log ("pubsub CONNECT with an unknown token: closing");
                        return false;
                    }
                    connection.UserKey = user_key;
                }
                log ("pubsub CONNECT " + connection.UserKey);
                return true;
            case "SUB":
                lock (sync) {
                    foreach (var topic in argument.Split (new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                        if (connection.UserKey != null && topic == UserTopic (connection.UserKey)) {
                            connection.Topics.Add (topic);
                        } else {
                            log ("pubsub SUB " + topic + " refused");
                        }
                    }
                }
                return true;
            case "UNSUB":
                lock (sync) {
                    connection.Topics.Remove (argument);
                }
                return true;
            default:
                return true; // other frames are ignored
            }
        }
    }
}
