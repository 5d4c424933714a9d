/*
 * Base class for a bus whose participants share one isolated-storage queue named after the bus and
 * are told apart by owner name. Start and Stop run under one entry lock and hand off to subclass
 * hooks that run a monitor. The monitor opens the queue and announces itself in
 * BusMonitorPreIterationLoop, then repeatedly calls BusMonitorLoopIteration. Each iteration
 * handles hello, goodbye, ping and pong messages and raises MessagesAvailable with the rest. Peers
 * are tracked by when they were last seen; their count decides whether outgoing messages are
 * written at all and how long the monitor sleeps.
 */
using System;
using System.Collections.Generic;
using Hyena;

namespace Selbevio.Ipc
{
	public abstract class MessageBus : IDisposable, IMessageBus
	{
		#region Constants

		private const string TAG = "MessageBus";
		/// <summary>
		/// While peers exist, a ping is broadcast at most once per interval.
		/// </summary>
		private static readonly TimeSpan PING_TIMEOUT = TimeSpan.FromSeconds (5.0);
		/// <summary>
		/// A peer unseen for this long is dropped from the table, which can change the poll rate.
		/// </summary>
		private static readonly TimeSpan PEER_EXPIRATION_TIME = TimeSpan.FromSeconds (15.0);
		private static readonly TimeSpan NO_PEERS_POLL_TIMEOUT = TimeSpan.FromSeconds (2.0);
		private static readonly TimeSpan ACTIVE_PEERS_POLL_TIMEOUT = TimeSpan.FromMilliseconds (100.0);

		#endregion

		#region Private State

		private StreamMessageFactory message_factory;
        private IsolatedStorageMessageQueue message_queue;

		#endregion

		#region Disposable

		~MessageBus ()
		{
		    Dispose (false);
		}

		public void Dispose ()
		{
		    Dispose (true);
		    GC.SuppressFinalize (this);
		}

		private bool is_disposed;
		
		/// <summary>
		/// The finalizer path returns at once; only an explicit Dispose stops the bus. Stop runs
		/// before the flag is set, because Stop itself calls CheckDisposed.
		/// </summary>
		private void Dispose (bool disposing)
		{
		    if (is_disposed || !disposing) {
		        return;
		    }
		    
			Stop ();
			is_disposed = true;
		}

		/// <summary>
		/// Runs from BusMonitorStopped or BusMonitorException, after the monitor no longer uses the
		/// queue.
		/// </summary>
		protected virtual void DisposeResources () 
		{
			peer_bus_monitors = null;
			
			if (message_queue != null) {
				message_queue.Dispose ();
				message_queue = null;
			}
		}

		protected void CheckDisposed ()
		{
			if (is_disposed) {
				throw new ObjectDisposedException ("this");
			}
		}

		#endregion

		#region Constructor

		public MessageBus (StreamMessageFactory messageFactory, string busName, string ownerName)
		{
			if (messageFactory == null) {
				throw new ArgumentNullException ("messageFactory");
			} else if (String.IsNullOrEmpty (busName)) {
				throw new ArgumentNullException ("busName");
			} else if (String.IsNullOrEmpty (ownerName)) {
				throw new ArgumentNullException ("ownerName");
			}

			message_factory = messageFactory;
			BusName = busName;
			OwnerName = ownerName;
		}

		#endregion

		#region Run Control

		public event EventHandler RunStatusChanged;

		protected abstract void OnStartBusMonitor ();
		protected abstract void OnStopBusMonitor ();
		protected abstract void OnSignalBusMonitor ();

		public void Start ()
		{
			lock (entrypoint_lock) {
				CheckDisposed ();
				
				if (IsRunning) {
				    return;
				}
				
				// Each start begins with the slow poll and an empty peer table; the queue itself
				// is opened later, on the monitor.
				BusMonitorSleepTime = NO_PEERS_POLL_TIMEOUT;

				peer_bus_monitors = new Dictionary<string, DateTime> ();
				
				OnStartBusMonitor ();
			}
		}
        
        public void SignalBusMonitor ()
        {
            lock (entrypoint_lock) {
                OnSignalBusMonitor ();
            }
        }
		
		protected void BusMonitorStarted ()
		{
			IsRunning = true;
		}
		
		protected void BusMonitorStopped ()
		{
			// Resources are released before IsRunning flips, so RunStatusChanged handlers observe
			// a bus already torn down.
			DisposeResources ();
			IsRunning = false;
		}
	
		public void Stop ()
		{
			lock (entrypoint_lock) {
				CheckDisposed ();
				
				if (!IsRunning) {
				    return;
				}

				OnStopBusMonitor ();
			}
		}

		protected virtual void OnRunStatusChanged ()
		{
			EventHandler handler = RunStatusChanged;
			if (handler != null) {
				handler (this, EventArgs.Empty);
			}
		}

		#endregion
		
		public event EventHandler<MessagesAvailableEventArgs> MessagesAvailable;
		
		protected virtual void OnMessagesAvailable (List<Message> messages)
		{
			// Handler exceptions are logged and swallowed so one bad subscriber cannot end the
			// monitor loop.
			try {
				var handler = MessagesAvailable;
				if (handler != null) {
					handler (this, new MessagesAvailableEventArgs (messages));
				}
			} catch (Exception e) {
				Log.Error (TAG, e, "Unhandled exception in handler for MessagesAvailable event");
			}
		}
		
		/// <summary>
		/// Silently drops messages when stopped, whereas the base Send path throws.
		/// </summary>
		public void SendIfRunning (params Message[] messages)
		{
			if (IsRunning) {
				Send (messages);
			}
		}
        
        public virtual void Send (params Message[] messages)
        {
            CommitMessageToBus (messages);
        }
		
		/// <summary>
		/// Throws when not running. The message_queue lock serializes callers within this process;
		/// the queue's mutex covers other processes.
		/// </summary>
		protected void CommitMessageToBus (IEnumerable<Message> messages)
		{
			CheckDisposed ();
			if (!IsRunning) {
				throw new InvalidOperationException ("MessageBus is not running");
			}
			
			// With no peers and AlwaysSendMessages off, only HelloMessage instances are written.
			// For example, committing a Hello and a Ping writes just the Hello, so that new peers
			// can still be discovered.
			if (AlwaysSendMessages || peer_bus_monitors.Count > 0) {
				lock (message_queue) {
					message_queue.Enqueue (messages);
				}
			} else {
				// Since peer_bus_monitors is only updated in a single thread, it
				// is OK to preemptively throw away messages. In particular this
				// is so some messages types can just be discarded without the lock above
				
				foreach (var message in messages) {
					if (message is HelloMessage) {
						lock (message_queue) {
							message_queue.Enqueue (message);
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes every message even when no peers are known.
		/// </summary>
		public bool AlwaysSendMessages { get; set; }
		/// <summary>
		/// Truncating on start discards pending messages from every participant, not just this one.
		/// </summary>
		public bool ClearOnStart { get; set; }

		public void PingAll ()
		{
			Send (new PingMessage ());
		}

		protected TimeSpan BusMonitorSleepTime { get; private set; }
		
		public string BusName { get; private set; }
		public string OwnerName { get; private set; }
		public bool IsRunning { 
			get { return is_running; }
			private set {
				if (is_running != value) {
					is_running = value;
					OnRunStatusChanged ();
				}
			}
		}

		protected void BusMonitorException (Exception e)
		{
			Log.Error (TAG, e, "{0}: BusMonitorException: stopping", OwnerName);
			// not under entrypoint_lock: Stop and SignalBusMonitor hold it while they wait for this thread
			DisposeResources ();
			IsRunning = false;
		}
		
		protected void BusMonitorPreIterationLoop ()
		{
            // Opened on the monitor, after Start has set up the peer table.
            message_queue = new IsolatedStorageMessageQueue (message_factory, 
                BusName, OwnerName);
                
            if (ClearOnStart) {
                message_queue.Clear ();
            }
			
			Send (new HelloMessage ());
			PingAll ();
		}
		
		protected void BusMonitorPostIterationLoop ()
		{
			Send (new GoodbyeMessage ());
		}
        
        protected void BusMonitorLoopIteration (bool alwaysRaiseMessagesAvailable)
        {
			// Captured before handling, so CheckPeers sees peers added by HandleMessage as well as
			// expired ones.
			int previous_peer_count = peer_bus_monitors.Count;
			
			List<Message> message_queue_snapshot;
			lock (message_queue) {
				message_queue_snapshot = message_queue.DequeueAll ();
			}
            
            if (message_queue_snapshot != null && message_queue_snapshot.Count > 0) {
				List<Message> pass_messages = new List<Message> ();

				foreach (Message message in message_queue_snapshot) {
					if (!HandleMessage (message)) {
						pass_messages.Add (message);
					}
				}

				// Raised even when every message was a consumed ping or pong, leaving the list
				// empty.
				OnMessagesAvailable (pass_messages);
            } else if (alwaysRaiseMessagesAvailable) {
				OnMessagesAvailable (new List<Message> ());
            }
			
			CheckPeers (previous_peer_count);

			// last_ping_time starts at DateTime.MinValue, so the first pass that has peers pings
			// immediately.
			if (peer_bus_monitors.Count > 0 && DateTime.UtcNow - last_ping_time > PING_TIMEOUT) {
				last_ping_time = DateTime.UtcNow;
				PingAll ();
			}
        }
		
		private void CheckPeers (int previousPeerCount)
		{
			// Expired keys are collected first and removed afterwards, because a Dictionary cannot
			// be modified while it is being enumerated.
			Queue<string> clear_peers = new Queue<string> ();
			DateTime now = DateTime.UtcNow;
			foreach (var kvp in peer_bus_monitors) {
				if (now - kvp.Value > PEER_EXPIRATION_TIME) {
					clear_peers.Enqueue (kvp.Key);
				}
			}

			while (clear_peers.Count > 0) {
				string key = clear_peers.Dequeue ();
				peer_bus_monitors.Remove (key);
			}

			// If the count has changed, the adjust the sleep time
			if (peer_bus_monitors.Count == previousPeerCount) {
				return;
			}
			
			if (peer_bus_monitors.Count == 0) {
				BusMonitorSleepTime = NO_PEERS_POLL_TIMEOUT;
			} else {
				BusMonitorSleepTime = ACTIVE_PEERS_POLL_TIMEOUT;
			}
		}
		
		private bool HandleMessage (Message message)
		{
			// Every dequeued message, user messages included, refreshes its sender's last-seen
			// time. For a goodbye, the handler below then removes the entry.
			peer_bus_monitors[message.OwnerName] = DateTime.UtcNow;
			
			if (message is HelloMessage) {
				HandleHelloMessage (message);
				return false;
			} else if (message is GoodbyeMessage) {
				HandleGoodbyeMessage (message);
				return false;
			} else if (message is PingMessage) {
				HandlePingMessage ((PingMessage) message);
			} else if (message is PongMessage) {
				HandlePongMessage ((PongMessage) message);
			} else {
				return false;
			}
			
			// Only pings and pongs are consumed here; hello, goodbye and user messages still reach
			// subscribers.
			return true;
		}
		
		private void HandleHelloMessage (Message message)
		{
		}
		
		private void HandleGoodbyeMessage (Message message)
		{
			if (peer_bus_monitors.Remove (message.OwnerName)) {
			}
		}
		
		private void HandlePongMessage (PongMessage message)
		{
		}
		
		private void HandlePingMessage (PingMessage message)
		{
			// The pong copies the ping's Id, so the reply can be matched to its probe.
			Send (new PongMessage (message));
		}

		#region Peer State

		/// <summary>
		/// Holds last-seen times in UTC, keyed by owner name; it is written only from the monitor's
		/// iteration.
		/// </summary>
		private Dictionary<string, DateTime> peer_bus_monitors;
		private DateTime last_ping_time;
		private bool is_running;
		private readonly object entrypoint_lock = new object ();

		#endregion
	}
}
