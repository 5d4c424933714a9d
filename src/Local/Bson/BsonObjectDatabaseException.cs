using System;
using System.Security.Permissions;

namespace Selbevio.Local.Bson
{
	/// <summary>
	/// Generic exception to wrap fileystem or serialization errors into
	/// </summary>
	public sealed class BsonObjectDatabaseException : Exception
	{
		/// <summary>
		/// The message is a composite format string filled from args, so literal braces in it must
		/// be doubled.
		/// </summary>
		internal BsonObjectDatabaseException (Exception innerException, string message, params object [] args)
		: base (String.Format (message, args), innerException) {}
		
		internal BsonObjectDatabaseException (string message, params object [] args)
		: base (String.Format (message, args)) {}
	}
}
