/*
 * Checks that EntitlementSqlGuard, once attached to a SQLite connection, lets writes through while
 * the supplied activity flag is true and refuses them once it turns false. Run creates a throwaway
 * database in a fresh temp directory and then opens several separate connections one after
 * another, each with its own guard. All the guards read one shared local flag, so flipping it
 * mid-scenario changes what the next statement or commit sees. The scenarios cover plain
 * statements, a prepared command reused after expiry, an open transaction committed after expiry,
 * a sweep over every table of the real schema, and a narrow operational exemption. Every check
 * goes through Require, which counts it and throws on the first failure.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure
{
    /// <summary>Repository-independent SQLite enforcement matrix for the guarded Trial.</summary>
    internal static class EntitlementSqlGuardSelfTest
    {
        // SQLITE_CONSTRAINT_COMMITHOOK
        private const int ConstraintCommitHookCode = 531;
        // SQLITE_UPDATE authorizer action
        private const int UpdateAction = 23;

        /// <summary>
        /// Number of Require calls since Run last reset it, including a call that failed, so a
        /// caller can confirm how many checks actually ran.
        /// </summary>
        internal static int AssertionCount { get; private set; }

        private static void Require(bool pass, string reason)
        {
            // Counted before the test, so a failing check is included in the total.
            AssertionCount++;
            if (!pass)
                throw new InvalidOperationException("Trial SQL guard QA: " + reason);
        }

        private static void Reject(Action action, string reason)
        {
            var rejected = false;
            // Only SqliteException counts as a rejection: a success leaves rejected false and
            // fails the check, and any other exception escapes and aborts Run.
            try { action(); } catch (SqliteException) { rejected = true; }
            Require(rejected, reason);
        }

        private static object Execute(SqliteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // ExecuteScalar is used even for writes and DDL; it returns the first column of
                // the first row, or null when the statement yields no rows.
                return command.ExecuteScalar();
            }
        }

        private static void RejectCommit(Action action, string reason)
        {
            var code = 0;
            // Code stays 0 when the action succeeds, so the message then reads code=0. A rejection
            // with any other extended code, such as one raised at prepare time, also fails the
            // check.
            try { action(); } catch (SqliteException exception) { code = exception.SqliteExtendedErrorCode; }
            Require(code == ConstraintCommitHookCode, reason + "; extended SQLite code=" + code);
        }

        private static SqliteConnection Open()
        {
            // With pooling off and a private cache, each Open produces a separate native
            // connection, so a guard attached to one connection is not carried into the next.
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = Database.EffectiveDatabasePath, Pooling = false, Cache = SqliteCacheMode.Private
            }.ToString());
            connection.Open();
            return connection;
        }

        internal static void Run()
        {
            AssertionCount = 0;
            // A GUID in N format (32 hex digits) keeps the directory, and so the database path,
            // unique per run.
            var directory = Path.Combine(Path.GetTempPath(), "NorvaFen-trial-sql-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Connections opened inside this block read Database.EffectiveDatabasePath; the object
            // returned here is disposed when the block ends.
            using (Database.InitializeAutomatedTestDatabaseForCurrentContext(Path.Combine(directory, "qa.db")))
            {
                // Captured by every guard lambda below, so assigning it switches the entitlement
                // state for all attached connections at once.
                var active = true;
                using (var connection = Open())
                {
                    EntitlementSqlGuard.Attach(connection, () => active, null);
                    // Creating and seeding the fixture table while active also shows that the
                    // guard lets DDL and inserts through in that state.
                    Execute(connection, "CREATE TABLE entitlement_guard_qa(id INTEGER PRIMARY KEY, value TEXT);");
                    Execute(connection, "INSERT INTO entitlement_guard_qa VALUES(1,'unchanged');");
                    Require(Convert.ToInt64(Execute(connection, "SELECT count(*) FROM entitlement_guard_qa;")) == 1, "active trial writes blocked");
                    active = false;
                    Reject(() => Execute(connection, "INSERT INTO entitlement_guard_qa VALUES(2,'new');"), "expired insert");
                    Reject(() => Execute(connection, "UPDATE entitlement_guard_qa SET value='bad';"), "expired update");
                    Reject(() => Execute(connection, "DELETE FROM entitlement_guard_qa;"), "expired delete");
                    Reject(() => Execute(connection, "CREATE TABLE guard_bad(id);"), "expired create");
                    Reject(() => Execute(connection, "DROP TABLE entitlement_guard_qa;"), "expired drop");
                    Reject(() => Execute(connection, "ALTER TABLE entitlement_guard_qa ADD COLUMN bad;"), "expired alter");
                    Reject(() => Execute(connection, "PRAGMA user_version=999;"), "expired metadata change");
                    Reject(() => Execute(connection, "PRAGMA writable_schema=ON;"), "expired schema escape");
                    // Reads stay available while expired, and the seeded row must still hold its
                    // original value after all the refused writes.
                    Require(Convert.ToString(Execute(connection, "SELECT value FROM entitlement_guard_qa WHERE id=1;")) == "unchanged", "denied writes changed data");
                    Require(Convert.ToString(Execute(connection, "PRAGMA integrity_check;")) == "ok", "read-only integrity unavailable");
                    Execute(connection, "PRAGMA busy_timeout=5000;");
                    Require(true, "operational busy timeout blocked");
                }

                active = true;
                using (var connection = Open())
                {
                    EntitlementSqlGuard.Attach(connection, () => active, null);
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "UPDATE entitlement_guard_qa SET value=@v WHERE id=1;";
                        // Prepared while active, so the statement already exists when the flag
                        // flips. The checks below show that expiry is then enforced at commit, not
                        // at prepare.
                        command.Parameters.AddWithValue("@v", "accepted"); command.Prepare();
                        Require(command.ExecuteNonQuery() == 1, "prepared active write");
                        active = false;
                        command.Parameters["@v"].Value = "bad cached command";
                        // Running the cached statement in autocommit must fail with the
                        // commit-hook code, and the row must keep 'accepted', so the refused
                        // commit is rolled back.
                        RejectCommit(() => command.ExecuteNonQuery(), "cached command commits after expiry");
                        Require(Convert.ToString(Execute(connection, "SELECT value FROM entitlement_guard_qa;")) == "accepted", "failed cached commit did not rollback");
                    }
                }
                active = true;
                using (var connection = Open())
                {
                    EntitlementSqlGuard.Attach(connection, () => active, null);
                    using (var transaction = connection.BeginTransaction())
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "UPDATE entitlement_guard_qa SET value='expired during transaction';";
                            // This update runs while still active and is allowed inside the
                            // transaction; only the commit happens after expiry.
                            command.ExecuteNonQuery();
                        }
                        active = false;
                        RejectCommit(() => transaction.Commit(), "transaction begun active committed expired");
                    }
                    // Disposing the uncommitted transaction leaves the value from the previous
                    // scenario in place.
                    Require(Convert.ToString(Execute(connection, "SELECT value FROM entitlement_guard_qa;")) == "accepted", "transaction rejection changed data");
                }

                using (var connection = Open())
                {
                    // A permanently expired guard: every user table in the real schema, not just
                    // the fixture, must refuse updates of each column, deletes and inserts.
                    EntitlementSqlGuard.Attach(connection, () => false, null);
                    var tables = new List<string>();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';";
                        using (var reader = command.ExecuteReader()) while (reader.Read()) tables.Add(reader.GetString(0));
                    }
                    foreach (var table in tables)
                    {
                        // Identifiers are quoted by doubling any embedded double quotes, so a
                        // table named a"b becomes "a""b".
                        var quoted = "\"" + table.Replace("\"", "\"\"") + "\"";
                        var columns = new List<string>();
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = "PRAGMA table_info(" + quoted + ");";
                            using (var reader = command.ExecuteReader()) while (reader.Read()) columns.Add(reader.GetString(1));
                        }
                        foreach (var column in columns)
                        {
                            var quotedColumn = "\"" + column.Replace("\"", "\"\"") + "\"";
                            // WHERE 0 matches no rows, so the rejection has to come from the guard
                            // checking the statement itself, not from any data change.
                            Reject(() => Execute(connection, "UPDATE " + quoted + " SET " + quotedColumn + "=" + quotedColumn + " WHERE 0;"), "unprotected column: " + table + "." + column);
                        }
                        Reject(() => Execute(connection, "DELETE FROM " + quoted + " WHERE 0;"), "unprotected delete: " + table);
                        Reject(() => Execute(connection, "INSERT INTO " + quoted + " DEFAULT VALUES;"), "unprotected insert: " + table);
                    }
                    // Keeps the sweep from passing vacuously on an empty or partial schema: more
                    // than 100 user tables are required.
                    Require(tables.Count > 100, "schema matrix incomplete");
                }

                using (var connection = Open())
                {
                    // The exemption callback receives action, table and column, and admits only an
                    // UPDATE of entitlement_guard_qa.value while the flag is false.
                    EntitlementSqlGuard.Attach(connection, () => false,
                        (action, table, column) => action == UpdateAction
                            && table == "entitlement_guard_qa" && column == "value");
                    Execute(connection, "UPDATE entitlement_guard_qa SET value='operational fixture';");
                    Require(Convert.ToString(Execute(connection, "SELECT value FROM entitlement_guard_qa;")) == "operational fixture", "restricted operational update unavailable");
                    // The exemption must not widen to other tables; these statements target the
                    // schema's products and sales tables.
                    Reject(() => Execute(connection, "UPDATE products SET name=name WHERE 0;"), "operational exception allowed product business write");
                    Reject(() => Execute(connection, "INSERT INTO sales DEFAULT VALUES;"), "operational exception allowed new sale");
                }
            }
        }
    }
}
