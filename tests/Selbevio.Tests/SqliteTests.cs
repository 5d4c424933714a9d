/*
 * Tests the Sqlite wrapper directly on a throwaway database file that holds one Items table. It
 * covers parameter binding and typed reads, and prepared commands with rebound parameters. It also
 * covers transactions that roll back on an exception, including nested runs, and SQL errors
 * surfacing as SqliteException. The constructor creates the file and table and Dispose removes
 * them, so each test, on its own class instance, starts from an empty table.
 */
using System;
using System.IO;
using Sqlite;
using Xunit;

namespace Selbevio.Tests
{
    public class SqliteTests : IDisposable
    {
        readonly string path = Path.Combine (Path.GetTempPath (), "selbevio-sqlite-" + Guid.NewGuid () + ".db");
        readonly SqliteConnection connection;

        public SqliteTests ()
        {
            connection = new SqliteConnection (path);
            connection.CreateCommand ("CREATE TABLE Items (Name TEXT, Count INTEGER, Price FLOAT, Data BLOB, Added INTEGER)").ExecuteNonQuery ();
        }

        public void Dispose ()
        {
            // Closing first means the file is no longer held open when it is deleted.
            connection.Dispose ();
            File.Delete (path);
        }

        [Fact]
        public void InsertsWithNamedParametersAndReadsTypedValues ()
        {
            var added = new DateTime (2026, 12, 11, 8, 30, 0);
            // Arguments after the SQL alternate name and value. Names are given without a prefix,
            // yet the colon, at and dollar forms in the SQL all bind.
            var changes = connection.CreateCommand ("INSERT INTO Items VALUES (:name, @count, $price, :data, :added)",
                "name", "Zoë", "count", 7, "price", 2.5, "data", new byte [] { 1, 2, 3 }, "added", added).ExecuteNonQuery ();
            Assert.Equal (1, changes);

            using (var reader = connection.CreateCommand ("SELECT Name, Count, Price, Data, Added FROM Items").ExecuteReader ()) {
                Assert.True (reader.Read ());
                Assert.Equal ("Name", reader.GetColumnName (0));
                Assert.Equal ("Zoë", reader.GetValue<string> (0));
                // The untyped read of an INTEGER column returns a long, so the expected value is
                // 7L and not 7.
                Assert.Equal (7L, reader.GetValue (1));
                Assert.Equal (2.5, reader.GetValue<double> (2));
                Assert.Equal (new byte [] { 1, 2, 3 }, reader.GetValue<byte []> (3));
                Assert.Equal (added, reader.GetValue<DateTime> (4));
                Assert.False (reader.Read ());
            }
            // ExecuteScalar<int> converts the stored integer to the requested type.
            Assert.Equal (7, connection.CreateCommand ("SELECT Count FROM Items WHERE Name = :n", "n", "Zoë").ExecuteScalar<int> ());
            // No row matches, so the scalar is null.
            Assert.Null (connection.CreateCommand ("SELECT Name FROM Items WHERE Count > 100").ExecuteScalar ());
        }

        [Fact]
        public void PreparedCommandRebindsAndRollbackDiscards ()
        {
            using (var insert = connection.CreatePreparedCommand ("INSERT INTO Items (Name, Count) VALUES (:name, :count)")) {
                foreach (var i in new [] { 1, 2, 3 }) {
                    // The same prepared statement is reused with a new parameter set on each pass;
                    // the counts 1, 2 and 3 sum to 6.
                    insert.Parameters = new SqliteParameters ("name", "item" + i, "count", i);
                    insert.ExecuteNonQuery ();
                }
            }
            Assert.Equal (6L, connection.CreateCommand ("SELECT SUM(Count) FROM Items").ExecuteScalar<long> ());

            // The callback's exception rolls back the delete and then reaches the caller.
            Assert.Throws<InvalidOperationException> (() => connection.RunInTransaction (() => {
                connection.CreateCommand ("DELETE FROM Items").ExecuteNonQuery ();
                throw new InvalidOperationException ();
            }));
            Assert.Equal (3, connection.CreateCommand ("SELECT COUNT(*) FROM Items").ExecuteScalar<int> ());

            // a run inside another's callback is part of the outer transaction: the outer failure discards both
            Assert.Throws<InvalidOperationException> (() => connection.RunInTransaction (() => {
                connection.RunInTransaction (() => connection.CreateCommand ("DELETE FROM Items WHERE Count = 1").ExecuteNonQuery ());
                connection.CreateCommand ("DELETE FROM Items WHERE Count = 2").ExecuteNonQuery ();
                throw new InvalidOperationException ();
            }));
            Assert.Equal (3, connection.CreateCommand ("SELECT COUNT(*) FROM Items").ExecuteScalar<int> ());
        }

        [Fact]
        public void SqlErrorsRaiseSqliteException ()
        {
            var bad_sql = Assert.Throws<SqliteException> (() => connection.CreateCommand ("SELECT * FROM Missing").ExecuteNonQuery ());
            Assert.Contains ("no such table", bad_sql.Message);

            connection.CreateCommand ("CREATE TABLE Unique1 (Key TEXT PRIMARY KEY)").ExecuteNonQuery ();
            connection.CreateCommand ("INSERT INTO Unique1 VALUES ('a')").ExecuteNonQuery ();
            var constraint = Assert.Throws<SqliteException> (() => connection.CreateCommand ("INSERT INTO Unique1 VALUES ('a')").ExecuteNonQuery ());
            // The extended code for the duplicate key maps back to the base Constraint result.
            Assert.Equal (Result.Constraint, ExtendedResult.ToBaseResult (constraint.Result.Value));

            // The SQL names :a but the only parameter given is b, which also raises
            // SqliteException.
            Assert.Throws<SqliteException> (() => connection.CreateCommand ("SELECT :a", "b", 1).ExecuteScalar ());
        }
    }
}
