using System;
using System.Collections.Generic;

namespace Sqlite
{
    /// <summary>
    /// Provides a way to build a set of named SQL parameters inline.
    /// </summary>
    /// <remarks>
    /// <example>
    /// <code>
    /// var AlbumInfoCommand = connection.CreateCommand ("SELECT * FROM AlbumInfo WHERE TrackId = :TrackId", AlbumInfoPrms (-1));
    /// 
    /// static SqliteParameters AlbumInfoPrms (int trackId)
    /// {
    ///   return new SqliteParameters (":TrackId", trackId);
    /// }
    /// </code>
    /// </example>
    /// </remarks>
    public class SqliteParameters : Dictionary<string, object>
    {
        /// <summary>
        /// Provides a way to build a set of named SQL parameters inline.
        /// </summary>
        /// <param name='namedParameters'>
        /// An even number of inputs that associates a name (first) with a value (next).
        /// </param>
        /// <exception cref='ArgumentException'>
        /// Thrown if the even number condition is not met or the name (first) is not a valid, non-white space string.
        /// </exception>
        public SqliteParameters (params object [] namedParameters)
            : base ()
        {
            if (namedParameters.Length % 2 != 0)
                throw new ArgumentException ("must have an even number of elements", "namedParameters");
            
            for (int i = 0; i < namedParameters.Length; i += 2) {
                var name = namedParameters [i] as string;
                if (string.IsNullOrWhiteSpace (name)) {
                    throw new ArgumentException (string.Format ("invalid parameter name (index = {0})", i));
                }
                
                base.Add (name, namedParameters [i + 1]);
            }
        }
        
        /// <summary>
        /// Add the specified name and value to the parameters.
        /// </summary>
        /// <param name='name'>
        /// The parameter named used in the SQL command (such as ":ParamOne").
        /// </param>
        /// <param name='value'>
        /// The value of the parameter.
        /// </param>
        /// <exception cref='ArgumentException'>
        /// Is thrown when name is null, an empty string or only white space.
        /// </exception>
        public void Add (string name, object value)
        {
            if (string.IsNullOrWhiteSpace (name)) {
                throw new ArgumentException ("invalid parameter name", "name");
            }
            
            base.Add (name, value);
        }   
    }
}
