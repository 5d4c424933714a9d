/*
 * Keeps a message queue in a file in the application's isolated storage, shared by every instance
 * that opens the same queue name. A named system mutex guards each read and write. Enqueue appends
 * records stamped with this instance's owner name. DequeueAll reads the whole file and returns the
 * messages of other owners. It then rewrites the file with only this owner's records, so those
 * remain for other participants to read.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Collections.Generic;

namespace Selbevio.Ipc
{
	public class IsolatedStorageMessageQueue : IDisposable 
    {
		private const string MESSAGE_QUEUE_DIRECTORY = "/MessageQueues";
		
		/// <summary>
		/// Named after the queue, so all processes that use that queue name share it and serialize
		/// their file access.
		/// </summary>
		private Mutex mutex;
		private IsolatedStorageFileStream stream;
		private StreamMessageFactory message_factory;
		
		#region Disposable
		
		private bool is_disposed;

		public IsolatedStorageMessageQueue (StreamMessageFactory messageFactory, string queueName, string ownerName)
		{
			if (messageFactory == null) {
				throw new ArgumentNullException ("messageFactory");
			} else if (String.IsNullOrEmpty (queueName)) {
				throw new ArgumentNullException ("queueName");
			} else if (String.IsNullOrEmpty (ownerName)) {
				throw new ArgumentNullException ("ownerName");
			}
			
			message_factory = messageFactory;
			QueueName = queueName;
			OwnerName = ownerName;
			
			IsolatedStorageFile file = null;
			
			try {
				mutex = new Mutex (false, "SelbevioMessageQueue-" + QueueName);
				file = IsolatedStorageFile.GetUserStoreForApplication ();
				file.CreateDirectory (MESSAGE_QUEUE_DIRECTORY);
				
				// FileShare.ReadWrite lets several processes keep the file open together; the
				// mutex, not the share mode, orders their access.
				stream = file.OpenFile (Path.Combine (MESSAGE_QUEUE_DIRECTORY, QueueName),
					FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
				
			} catch {
				
				// On any failure, whatever was already created is released before the original
				// exception is rethrown.
				if (mutex != null) {
					mutex.Dispose ();
					mutex = null;
				}
				
				if (stream != null) {
					stream.Dispose ();
					stream = null;
				}
				
				if (file != null) {
					file.Dispose ();
				}
				
				throw;
			}
		}
		
		public string QueueName { get; private set; }
		public string OwnerName { get; private set; }
        
        ~IsolatedStorageMessageQueue ()
        {
            Dispose (false);
		}
        
        public void Dispose ()
        {
            Dispose (true);
            GC.SuppressFinalize (this);
        }
        
        /// <summary>
        /// The disposing flag is not consulted: both the finalizer and explicit paths release the
        /// mutex and stream, and is_disposed turns repeat calls into no-ops.
        /// </summary>
        protected virtual void Dispose (bool disposing)
        {
            if (is_disposed) {
                return;
            }
            
            is_disposed = true;
            
			if (mutex != null) {
				mutex.Dispose ();
				mutex = null;
			}
			
			if (stream != null) {
				stream.Dispose ();
				stream = null;
			}
        }
        
        private void CheckDisposed()
        {
            if (is_disposed) {
                throw new ObjectDisposedException ("this");
            }
        }
        
        #endregion
        
        public bool AreMessagesAvailable {
			get {
				CheckDisposed ();
				
				// clean disposal of the resource should just let the
				// exception escape this property
				bool rv;
				try {
					mutex.WaitOne ();
					// Checks only the byte length, so even a partial trailing record counts as
					// available.
					rv = stream.Length > 0;
				} finally {
					mutex.ReleaseMutex ();
				}
				
				return rv;
			}
		}
		
		public void Clear ()
		{
			CheckDisposed ();
			try {
				mutex.WaitOne ();
				stream.Seek (0, SeekOrigin.Begin);
				// Truncates the file shared with other participants, so their pending messages are
				// lost too.
				stream.SetLength (0);
				stream.Flush ();
			} finally {
				mutex.ReleaseMutex ();
			}
		}
		
		public void Enqueue (Message message)
		{
			if (message == null) {
				throw new ArgumentNullException ("message");
			}
			// The private overload writes whichever of its two arguments is non-null.
			Enqueue (null, message);
		}
		
		public void Enqueue (IEnumerable<Message> messages)
		{
			if (messages == null) {
				throw new ArgumentNullException ("messages");
			}
			Enqueue (messages, null);
		}
		
		private void Enqueue (IEnumerable<Message> multiple, Message single)
		{
			CheckDisposed ();
			try {
				mutex.WaitOne ();
				
				// Seek to the end and append our entry to the end of the file
				stream.Seek (0, SeekOrigin.End);
				// Not disposed, because disposing a BinaryWriter would close the shared stream.
				var writer = new BinaryWriter (stream);
				
				if (single != null) {
					// Mutates the caller's message; DequeueAll relies on this stamp to tell its
					// own records from foreign ones.
					single.OwnerName = OwnerName;
					message_factory.Write (writer, single);
				} else {
					foreach (Message message in multiple) {
						message.OwnerName = OwnerName;
						message_factory.Write (writer, message);
					}
				}
				
				// MSDN: "The average hard disk drive user does not even have to consider whether [flush] should be called."
				// ... so we flush our writes
				stream.Flush ();
			} finally {
				mutex.ReleaseMutex ();
			}
		}

		public List<Message> DequeueAll ()
		{
			CheckDisposed ();
			
            try {
				mutex.WaitOne ();
				
				// Returns null rather than an empty list for an empty file; callers check for
				// both.
				if (stream.Length <= 0) {
					return null;
				}

			    List<Message> not_owned_messages;
				stream.Seek (0, SeekOrigin.Begin);

				var owned_messages = new List<Message>();
				not_owned_messages = new List<Message>();
				var reader = new BinaryReader (stream);
				
				while (stream.Position < stream.Length) {
					try {
						var message = message_factory.Read (reader);
						if (message.OwnerName == OwnerName) {
							owned_messages.Add (message);
						} else {
							not_owned_messages.Add (message);
						}
						
					} catch (MessageFactory.TypeNotRegisteredException) {
					    throw;
						
					// Probably EOF, but could be corrupted item in the queue; either way don't read any more
					} catch {
					    // Everything after the bad record is also lost, because the rewrite below
					    // truncates the file.
					    break;
					}
				}
				
				stream.Seek (0, SeekOrigin.Begin);
				// Rewrites only this owner's records. Write stamps DateTime.UtcNow, so the
				// timestamps of kept records are refreshed on every dequeue.
				stream.SetLength (0);
				var writer = new BinaryWriter (stream);
				foreach (var message in owned_messages) {
					message_factory.Write (writer, message);
				}
				
				stream.Flush ();
				
				return not_owned_messages;
				
			} finally {
				mutex.ReleaseMutex ();
			}
		}
    }
}
