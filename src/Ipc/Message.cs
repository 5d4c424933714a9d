using System;
using Hyena.Json;

namespace Selbevio.Ipc
{    
    /// <summary>
    /// Base for queued messages: a type id, two int arguments and an optional JSON payload are what
    /// the factory rebuilds.
    /// </summary>
    public abstract class Message
    {
        public abstract int Type { get; }
        
        private JsonObject json_data;
        protected Message ()
        {
        }
        
        #region Public Properties
        
        public string OwnerName {
            get;
            set;
        }
        
        public DateTime Timestamp {
	    get;
	    set;
	}
	    
        /// <summary>
        /// Protected internal setters let the factory restore the arguments when it creates a
        /// message from stored data.
        /// </summary>
        public int IntArg1 { get; protected internal set; }
        public int IntArg2 { get; protected internal set; }
        
        public string JsonString {
            get { return json_data == null ? null : json_data.ToString (); }
            // A null or empty string clears the payload, so JsonString then reads back as null
            // rather than empty.
            protected internal set { json_data = String.IsNullOrEmpty (value) ? null : JsonObject.FromString (value); }
        }
		
		
		/// <summary>
		/// Gets an object from the json_datacache.
		/// </summary>
		/// <param name="key">
		/// This is the search key for the hashtable.
		/// </param>
		/// <typeparam name="T">
		/// The type of the stored value.
		/// </typeparam>
		/// <returns>
		/// An object of type T from the json data cache.
		/// You are required to search for a proper typeparam.
		/// If the 'T' data isn't the correct underlying data 
		/// then you could have unwanted results.
		/// </returns>
		protected T GetJsonData<T> (string key)
		{
			return json_data.GetValueOrDefault<T> (key);
		}
		
		/// <summary>
		/// Sets an object from the json_datacache.
		/// </summary>
		/// <param name="key">
		/// This is the search key for the hashtable.
		/// </param>
		/// <param name="value">
		/// This is the data to be associated with the key.
		/// If the data overlaps then the data associated will
		/// become the latest entry and lose the previous data.</param>
        protected void SetJsonData (string key, object value)
		{
			// Created lazily, so a message with no payload keeps json_data null and JsonString
			// returns null.
			if (json_data == null) {
				json_data = new JsonObject ();
			}
			json_data [key] = value;
		}
		
		#endregion
		
		#region Object Methods

		public override string ToString()
		{
			return String.Format ("[Message Type:{0} Owner:{1} IntArg1:{2} IntArg2:{3} Json: {4}]",
				GetType().Name, OwnerName, IntArg1, IntArg2, this.json_data);
		}

		#endregion
    }
}
