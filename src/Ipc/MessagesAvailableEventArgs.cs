using System;
using System.Collections.Generic;

namespace Selbevio.Ipc
{    
    /// <summary>
    /// Event payload wrapping the messages from one monitor pass; enumerating it walks that list.
    /// </summary>
    public class MessagesAvailableEventArgs : EventArgs, System.Collections.IEnumerable, System.Collections.Generic.IEnumerable<Message>
    {
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
        {
            return GetEnumerator ();
        }
        
        public MessagesAvailableEventArgs (List<Message> messages)
        {
            // Keeps the caller's list itself rather than a copy.
            Messages = messages;
        }
        
        public MessagesAvailableEventArgs (params Message [] args)
        {
            Messages = new List<Message> (args);
        }

        public List<Message> Messages { get; private set; }
        
        /// <summary>
        /// Both accessors throw on an empty list, which the bus raises for forced iterations and
        /// for passes made up only of consumed pings and pongs.
        /// </summary>
        public Message FirstMessage {
            get { return Messages[0]; }
        }

        public Message LastMessage {
            get { return Messages[Messages.Count - 1]; }
        }
        
        public IEnumerator<Message> GetEnumerator ()
        {
            return Messages.GetEnumerator ();
        }
    }
}
