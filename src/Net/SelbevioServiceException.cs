using System;

using Hyena.Json;

namespace Selbevio.Net
{
    /// <summary>
    /// Represents an error response to an <see cref="SelbevioService.Request(string, QueryParameters)"/>
    /// or <see cref="SelbevioService.Request(string, CallbackReadyEventHandler{JsonObject}, QueryParameters)"/> request.
    /// </summary>
    /// <see cref="SelbevioService.Request(string, QueryParameters)"/>
    /// <see cref="SelbevioService.Request(string, CallbackReadyEventHandler{JsonObject}, QueryParameters)"/>
    public class SelbevioServiceException : Exception
    {
        /// <summary>
        /// The error text comes from the response's "message" member.
        /// </summary>
        internal SelbevioServiceException (string method, JsonObject json)
            : this (method, (string)json["message"], json)
        {
        }

        /// <summary>
        /// The text is taken from the inner exception, so that exception must not be null here.
        /// </summary>
        internal SelbevioServiceException (string method, JsonObject json, Exception exception)
            : this (method, exception.Message, json, exception)
        {
        }

        /// <summary>
        /// The final message reads "method: message", so method "m" and text "bad" give "m: bad".
        /// The JSON and inner exception are optional and may stay null.
        /// </summary>
        internal SelbevioServiceException (string method, string message, JsonObject json = null, Exception exception = null)
            : base (String.Format ("{0}: {1}", method, message), exception)
        {
            Method = method;
            Json = json;
        }

        /// <summary>
        /// Gets the Selbevio API method that was called.
        /// </summary>
        public string Method { get; private set; }

        /// <summary>
        /// For errors related to API responses, gets the response JSON.
        /// </summary>
        public JsonObject Json { get; private set; }
    }

}
