using System;

namespace Selbevio.Ipc
{
	// One end of a message bus (MessageBus): what the player frontend, the player backend and OfflineAudio use
	public interface IMessageBus
	{
		// Raised with the messages of the other end(s)
		event EventHandler<MessagesAvailableEventArgs> MessagesAvailable;

		/// <summary>
		/// Depending on the implementation, this may throw when the bus is not running.
		/// </summary>
		void Send (params Message [] messages);

		// Sends only while the bus runs; otherwise the messages are dropped
		void SendIfRunning (params Message [] messages);
	}
}
