using System;
using System.Linq;

namespace Selbevio.Net
{
    /// <summary>
    /// The base for an Selbevio service result
    /// </summary>
    public class SelbevioResultBase : EventArgs
    {
        /// <summary>
        /// Make a service result
        /// </summary>
        public SelbevioResultBase()
        {
        }
        
        /// <summary>
        /// Whether or not the result was successful
        /// </summary>
        public bool Success { get { return Exception == null; } }

        /// <summary>
        /// User friendly message
        /// </summary>
        public string UserFriendlyErrorMessage { get; set; }

        /// <summary>
        /// The exception, if any
        /// </summary>
        public SelbevioServiceException Exception { get; internal set; }
    }

/// <summary>
/// A result from making a service call
/// </summary>
/// <typeparam name="T">The <see cref="Type"/> of result expected from the service</typeparam>
public class SelbevioResult<T> : SelbevioResultBase
{
    /// <summary>
    /// Make a service result
    /// </summary>
    public SelbevioResult() : base()
    {
    }

	/// <summary>
	/// The actual result
	/// </summary>
	public T Result { get; internal set; }
}

}
