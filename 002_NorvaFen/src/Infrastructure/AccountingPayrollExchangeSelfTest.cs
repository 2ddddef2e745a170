/*
 * Runs an end-to-end check of the payroll exchange channel against a throwaway SQLite database.
 * Run creates a uniquely named folder under the temp directory and calls CreateFixture, which
 * initializes a test database there, seeds a product and runs DirectorPayrollSelfTest. It then
 * takes AccountingPayrollBridge and PayrollRepository through enabling, preparation, cancellation,
 * a save with an injected failure, save retries, disabling and re-enabling. After each step it
 * counts rows in sync_outbox and cash_movements and passes the result to Check, which stops the
 * run at the first false condition. CreateFixture can also be called on its own: it returns the
 * checkpointed database path.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Infrastructure.Accounting;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal static class AccountingPayrollExchangeSelfTest
    {
        /// <summary>
        /// Number of conditions evaluated in the latest CreateFixture run. It is reset at the
        /// start, so after a failure it includes the failing check.
        /// </summary>
        internal static int Checks { get; private set; }

        internal static void Run()
        {
            // The temp path is normalized to exactly one trailing separator, so "C:\Temp" and
            // "C:\Temp\" both give the prefix "C:\Temp\" for the containment test below.
            string parent = Path.GetFullPath(Path.GetTempPath());
            string parentPrefix = parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string temp = Path.GetFullPath(Path.Combine(parent,
                "NorvafenPayrollExchange-" + Guid.NewGuid().ToString("N")));
            // Makes sure the combined path is still inside the temp directory before anything is
            // created there or recursively deleted.
            if (!temp.StartsWith(parentPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("QA path escaped temporary directory.");
            Directory.CreateDirectory(temp);
            // ClearAllPools releases pooled connections that could still hold the database file
            // open and make the recursive delete fail. The finally block runs even when a check
            // throws, and the exception still propagates after cleanup.
            try { CreateFixture(Path.Combine(temp, "norvafen.db")); }
            finally { SqliteConnection.ClearAllPools(); Directory.Delete(temp, true); }
        }

        internal static string CreateFixture(string databasePath)
        {
            Checks = 0;
            // Count and Execute open their own connections through Database.OpenConnection while
            // this scope is active. The returned object is disposed on return or on a failed
            // check.
            using (Database.InitializeAutomatedTestDatabaseForCurrentContext(databasePath))
            {
                string now = DateTime.UtcNow.ToString("o");
                Execute("INSERT INTO products(internal_code,name,created_at,updated_at) VALUES('98991','Payroll exchange QA','" + now + "','" + now + "');");
                // First, further down, throws if no document with status "Saved" exists after this
                // call, so the payroll checks depend on what this run leaves behind.
                DirectorPayrollSelfTest.Run();
                User root = new UserRepository().GetById(1);
                PayrollRepository repo = new PayrollRepository();
                Check(!AccountingPayrollBridge.IsEnabled(), "Payroll channel is OFF by default.");
                Check(Count("SELECT COUNT(*) FROM sync_outbox WHERE event_type='PAYROLL_DOCUMENT_SNAPSHOT'") == 0,
                    "Old Accounting receives no unsupported salary events.");
                // These are baselines. The comparisons after preparation and at the end show that
                // no payroll step adds cash movements or cash events.
                long cash = Count("SELECT COUNT(*) FROM cash_movements"),
                     cashEvents = Count("SELECT COUNT(*) FROM sync_outbox WHERE event_type='CASH_MOVEMENT_POSTED'");
                // PreviewCount supplies the count that EnableAndPrepare must confirm. The first
                // call returns that count, and a second call returns 0 because nothing new remains
                // to capture.
                int expected = AccountingPayrollBridge.PreviewCount(root);
                Check(AccountingPayrollBridge.EnableAndPrepare(root, expected) == expected,
                    "Explicit historical preparation captures current states.");
                Check(AccountingPayrollBridge.EnableAndPrepare(root, expected) == 0,
                    "Historical preparation is idempotent.");
                Check(Count("SELECT COUNT(*) FROM cash_movements") == cash &&
                      Count("SELECT COUNT(*) FROM sync_outbox WHERE event_type='CASH_MOVEMENT_POSTED'") == cashEvents,
                    "No duplicate cash or financial events.");

                PayrollDocument saved = System.Linq.Enumerable.First(repo.Documents(root), x => x.Status == "Saved");
                repo.Cancel(root, saved.Id, "QA скасування після імпорту");
                // The expected count is 2: one snapshot from preparation and one from the
                // cancellation just made.
                Check(Count("SELECT COUNT(*) FROM sync_outbox WHERE event_type='PAYROLL_DOCUMENT_SNAPSHOT' AND source_entity_id='" + saved.Id + "'") == 2,
                    "Saved/cancelled history is preserved.");
                // This is a one-day manual-time input for the same employee, over a custom range
                // from two days ago up to, but not including, yesterday.
                PayrollInput input = new PayrollInput
                {
                    EmployeeId = saved.EmployeeId,
                    ManualTime = true, Days = 1M, Reason = "QA тест обміну",
                    Range = new AnalyticsQuery { Period = "Custom",
                        FromLocal = DateTime.Today.AddDays(-2), ToLocalExclusive = DateTime.Today.AddDays(-1),
                        AsOfLocal = DateTime.Now }
                };
                PayrollPreview preview = repo.Preview(root, input);
                long outbox = Count("SELECT COUNT(*) FROM sync_outbox");
                // The static hook makes SavePreview throw before commit. Finally clears it so
                // later saves are not affected. An unchanged outbox count proves the event was
                // written in the same transaction.
                PayrollRepository.TestBeforeCommit = () => { throw new InvalidOperationException("QA injected rollback"); };
                try { Reject(() => repo.SavePreview(root, preview, Guid.NewGuid()), "Injected rollback."); }
                finally { PayrollRepository.TestBeforeCommit = null; }
                Check(Count("SELECT COUNT(*) FROM sync_outbox") == outbox, "Salary outbox rolls back with business transaction.");
                // Saving twice with the same operation id must return the same document id and
                // leave exactly one snapshot for it.
                Guid operation = Guid.NewGuid();
                long id = repo.SavePreview(root, preview, operation);
                Check(repo.SavePreview(root, preview, operation) == id, "Save retry preserves document ID.");
                Check(Count("SELECT COUNT(*) FROM sync_outbox WHERE event_type='PAYROLL_DOCUMENT_SNAPSHOT' AND source_entity_id='" + id + "'") == 1,
                    "Save retry does not duplicate event.");
                // While the channel is disabled, a cancellation adds no snapshot. After
                // re-enabling, PreviewCount reports that one missed change, and preparation
                // captures it.
                AccountingPayrollBridge.Disable(root);
                repo.Cancel(root, id, "QA скасування при вимкненому каналі");
                Check(Count("SELECT COUNT(*) FROM sync_outbox WHERE event_type='PAYROLL_DOCUMENT_SNAPSHOT' AND source_entity_id='" + id + "'") == 1,
                    "Disabled channel emits no new snapshots.");
                expected = AccountingPayrollBridge.PreviewCount(root);
                Check(AccountingPayrollBridge.EnableAndPrepare(root, expected) == 1, "Re-enable captures missed cancellation.");
                // A count that no longer matches what preparation would capture must be refused.
                Reject(() => AccountingPayrollBridge.EnableAndPrepare(root, expected + 1), "Stale preview count rejected.");
                // The super-admin flag is cleared only in the database, so Disable is expected to
                // refuse even though root is unchanged. Finally restores the flag.
                Execute("UPDATE users SET is_super_admin=0 WHERE id=1");
                try { Reject(() => AccountingPayrollBridge.Disable(root), "Fresh DB authorization, not cached role."); }
                finally { Execute("UPDATE users SET is_super_admin=1 WHERE id=1"); }
                Check(Count("SELECT COUNT(*) FROM cash_movements") == cash, "All supplemental events leave cash unchanged.");
                // A TRUNCATE checkpoint moves the write-ahead log into the main file and empties
                // the log, so the returned database file holds all the data by itself.
                using (SqliteConnection c = Database.OpenConnection())
                using (SqliteCommand q = c.CreateCommand()) { q.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);"; q.ExecuteNonQuery(); }
                return databasePath;
            }
        }

        private static long Count(string sql)
        {
            // Each query uses a fresh connection, and the scalar result is converted to long.
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteCommand q = c.CreateCommand()) { q.CommandText = sql; return Convert.ToInt64(q.ExecuteScalar()); }
        }
        private static void Execute(string sql)
        {
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteCommand q = c.CreateCommand()) { q.CommandText = sql; q.ExecuteNonQuery(); }
        }
        /// <summary>
        /// Counts the check first, then throws with the given text if the condition is false.
        /// </summary>
        private static void Check(bool yes, string text) { Checks++; if (!yes) throw new InvalidOperationException("Payroll exchange QA: " + text); }
        /// <summary>
        /// Only InvalidOperationException and UnauthorizedAccessException count as a rejection. Any
        /// other exception escapes unchanged, and a normal return fails the check.
        /// </summary>
        private static void Reject(Action action, string text)
        {
            bool rejected = false;
            try { action(); }
            catch (InvalidOperationException) { rejected = true; }
            catch (UnauthorizedAccessException) { rejected = true; }
            Check(rejected, text);
        }
    }
}
