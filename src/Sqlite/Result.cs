using System;

namespace Sqlite
{
    // SQLite's primary result codes (sqlite3.h); extended codes keep the primary code in their low byte.
    public enum Result
    {
        Ok         = 0,
        Error      = 1,
        Internal   = 2,
        Perm       = 3,
        Abort      = 4,
        Busy       = 5,
        Locked     = 6,
        NoMem      = 7,
        ReadOnly   = 8,
        Interrupt  = 9,
        IOError    = 10,
        Corrupt    = 11,
        NotFound   = 12,
        Full       = 13,
        CannotOpen = 14,
        Protocol   = 15,
        Empty      = 16,
        Schema     = 17,
        TooBig     = 18,
        Constraint = 19,
        Mismatch   = 20,
        Misuse     = 21,
        NoLfs      = 22,
        Auth       = 23,
        Format     = 24,
        Range      = 25,
        NotADb     = 26,
        Notice     = 27,
        Warning    = 28,
        Row        = 100,
        Done       = 101,
    }

    public static class ExtendedResult
    {
        public static Result ToBaseResult (Result result)
        {
            return (Result) ((int) result & 0xff);
        }
    }
}
