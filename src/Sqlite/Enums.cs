/*
 * Enums for SQLite transaction kinds, open-flag bits, column storage classes and journal modes.
 */
using System;

namespace Sqlite
{
	public enum TransactionType
	{
		Deferred  = 0,
		Immediate = 1,
		Exclusive = 2,
	}

	/// <summary>
	/// Bits combine with OR and match SQLite's open flag values, so ReadWrite | Create gives 6.
	/// </summary>
	[Flags]
	public enum OpenFlags
	{
		None         = 0,

		ReadOnly     = 1 <<  0,
		ReadWrite    = 1 <<  1,
		Create       = 1 <<  2,

		Uri          = 1 <<  6, // 64

		FullMutex    = 1 << 16, // 65536
		NoMutex      = 1 << 15, // 32768

		SharedCache  = 1 << 17, // 131072
		PrivateCache = 1 << 18, // 262144
        }

	internal enum ColumnType
	{
		/// <summary>
		/// Zero is outside SQLite's column type codes, which run from 1 to 5.
		/// </summary>
		None    = 0,
		Integer = 1,
		Float   = 2,
		Text    = 3,
		Blob    = 4,
		Null    = 5,
	}

	public enum JournalMode
	{
		Delete   = 0,
		Truncate = 1,
		Persist  = 2,
		Memory   = 3,
		Wal      = 4,
		Off      = 5,
	}
}
