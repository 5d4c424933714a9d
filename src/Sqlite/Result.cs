using System;

namespace Sqlite
{
    // The SQLite primary result codes (sqlite3.h) that are compared with; extended codes keep the primary code in their low byte.
    public enum Result
    {
        Ok         = 0,
        Constraint = 19,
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
