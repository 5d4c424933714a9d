/*
 * Runs the bus monitor on its own background thread and batches sends in an in-memory queue that
 * the thread drains into the shared bus. Start creates the stop and iterate events and blocks
 * until the thread has marked the bus running. The thread waits on either event for at most the
 * base class's sleep time, commits queued messages, then runs one loop iteration. SignalBusMonitor
 * forces an iteration and returns only after it finishes. Stop sets the stop event, joins the
 * thread and then releases resources through the base class.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Selbevio.Ipc
{
	public class BackgroundThreadMessageBus : MessageBus
	{
		#region Constants
		
		private const string TAG = "BackgroundThreadMessageBus";
		
		#endregion
		
		#region Private State
		
		/// <summary>
		/// Locked on itself by both Send and GetOutgoingMessageSnapshot, so appends and drains
		/// never interleave.
		/// </summary>
		private Queue<Message> outgoing_message_queue = new Queue<Message> ();
		private Thread thread;
		
		// Thread signals
		private ManualResetEvent start_signal;
		private ManualResetEvent stop_signal;
		private AutoResetEvent iterate_signal;
		private AutoResetEvent iterate_done_signal;
		
		/// <summary>
		/// Stop sits at index 0 because WaitAny returns the lowest index when several handles are
		/// set, so a stop request wins over a pending iterate.
		/// </summary>
		private EventWaitHandle [] wait_handles;
		
		#endregion

		public BackgroundThreadMessageBus (StreamMessageFactory messageFactory, string busName, string ownerName) 
			: base (messageFactory, busName, ownerName)
		{
		}

		protected override void DisposeResources ()
		{
			thread = null;
			wait_handles = null;
			
			lock (outgoing_message_queue) {
				outgoing_message_queue.Clear ();
			}
			
			if (start_signal != null) {
				start_signal.Dispose ();
				start_signal = null;
			}
			
			if (stop_signal != null) {
				stop_signal.Dispose ();
				stop_signal = null;
			}
			
			if (iterate_signal != null) {
				iterate_signal.Dispose ();
				iterate_signal = null;
			}
			
			if (iterate_done_signal != null) {
				// Set before disposal so a caller blocked in OnSignalBusMonitor's WaitOne is
				// released instead of waiting forever.
				iterate_done_signal.Set ();
				iterate_done_signal.Dispose ();
				iterate_done_signal = null;
			}

			base.DisposeResources ();
		}
		
		protected override void OnStartBusMonitor ()
		{
			wait_handles = new EventWaitHandle [] {
				stop_signal = new ManualResetEvent (false),
				iterate_signal = new AutoResetEvent (false)
			};
			
			start_signal = new ManualResetEvent (false);
			iterate_done_signal = new AutoResetEvent (false);
			
			thread = new Thread (BusMonitorThread) {
				Name = String.Format ("MessageBus Thread ({0},{1})", BusName, OwnerName),
				IsBackground = true
			};
			
			// The thread sets IsRunning before it sets start_signal, so IsRunning is already true
			// by the time Start returns.
			thread.Start ();
			
			start_signal.WaitOne ();
			start_signal.Dispose ();
			start_signal = null;
		}
		
		protected override void OnStopBusMonitor ()
		{
			stop_signal.Set ();
			// Join waits for the goodbye and the final iteration, so BusMonitorStopped only
			// disposes the queue after the thread has stopped using it.
			thread.Join ();
			BusMonitorStopped ();
		}
		
		protected override void OnSignalBusMonitor ()
		{
			// After DisposeResources the handles are null, so a signal sent to a stopped bus
			// returns at once instead of blocking.
			if (iterate_signal != null) {
				// A Send-triggered wake also sets the done event; resetting it first makes WaitOne
				// wait for this iteration rather than an earlier one.
				iterate_done_signal.Reset ();
				iterate_signal.Set ();
				iterate_done_signal.WaitOne ();
			}
		}
		
		/// <summary>
		/// Queues messages for the monitor thread instead of committing them directly. Messages
		/// sent before Start stay here until the first loop pass; the event is set only while
		/// running.
		/// </summary>
		public override void Send (params Message [] messages)
		{
			lock (outgoing_message_queue) {
				foreach (Message message in messages) {
					outgoing_message_queue.Enqueue (message);
				}
			}
			
			if (IsRunning && iterate_signal != null) {
				iterate_signal.Set ();
			}
		}

		private void BusMonitorThread ()
		{
			BusMonitorStarted ();
			start_signal.Set ();
			
			try {
				BusMonitorPreIterationLoop ();
				
				bool threadContinue = true;
				
				while (threadContinue) {
					bool signaled = false;
					
					if (wait_handles != null) {
						// A timeout returns WaitHandle.WaitTimeout, which fails the range check,
						// so the pass still commits and iterates with signaled false.
						int r = WaitHandle.WaitAny (wait_handles, BusMonitorSleepTime);
						if (r >= 0 && r < wait_handles.Length) {
							if (wait_handles[r] == stop_signal) {
								threadContinue = false;
							} else if (wait_handles[r] == iterate_signal) {
								signaled = true;
							}
						}
					}

					List<Message> snapshot = GetOutgoingMessageSnapshot ();
					
					if (snapshot != null) {
						CommitMessageToBus (snapshot);
					}
					
					BusMonitorLoopIteration (signaled);
					
					// Only passes woken by iterate_signal report completion. This includes wakes
					// caused by Send, not just those caused by SignalBusMonitor.
					if (signaled) {
						iterate_done_signal.Set ();
					}
				}
				
				// The goodbye goes through Send into the local queue, so the snapshot below is
				// what commits it.
				BusMonitorPostIterationLoop ();
				
				List<Message> lastSnapshot = GetOutgoingMessageSnapshot ();
				
				if (lastSnapshot != null) {
					CommitMessageToBus (lastSnapshot);
				}
				
				// after we "stop" the message bus monitor we might still have some
				// pending incoming messages to process and send back to our caller
				BusMonitorLoopIteration (false);
			} catch (Exception e) {
				// Any failure ends the thread; the base class logs it, disposes resources and
				// clears IsRunning.
				BusMonitorException (e);
			}
		}
		
		/// <summary>
		/// Copies and clears under one lock, returning null rather than an empty list when nothing
		/// is queued.
		/// </summary>
		private List<Message> GetOutgoingMessageSnapshot ()
		{
			List<Message> snapshot = null;
			
			lock (outgoing_message_queue) {
				if (outgoing_message_queue.Count > 0) {
					snapshot = new List<Message> (outgoing_message_queue);
					outgoing_message_queue.Clear ();
				}
			}
			
			return snapshot;
		}
	}
}
