/*
 * Checks the accounting database schema against its migrations and its own database-level rules.
 * Migrations apply once and a second run changes nothing; every plain SQL literal in the data
 * layer compiles against the migrated schema; the rules guard evidence rows, journal state changes
 * and react to reversals. Each test migrates a fresh temporary database file, and Dispose clears
 * the connection pool so that file and its companions can be deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NorvaFen.Accounting.Data;
using Xunit;

namespace NorvaFen.Tests
{
    public class SchemaTests : IDisposable
    {
        /// <summary>
        /// One database file per test instance, since xUnit constructs the class for each test.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "NorvaFen-SchemaTests-" + Guid.NewGuid().ToString("N") + ".db");

        public void Dispose()
        {
            // Pooled connections keep the file open, so the pool is cleared before the main file
            // and its -wal and -shm companion files are removed.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            foreach (var suffix in new[] { "", "-wal", "-shm" })
                if (File.Exists(_path + suffix)) File.Delete(_path + suffix);
        }

        [Fact]
        public void FreshDatabaseMigratesOnceAndSecondPassAppliesNothing()
        {
            var factory = new SqliteAccountingConnectionFactory(_path);
            // The acceptance service migrates twice. The second pass must apply nothing and find
            // every first-pass migration already applied, the history must match the first-pass
            // count, and a separate runner afterwards must also apply none.
            var report = new SqliteAccountingDatabaseAcceptanceService(factory).Run(new DateTime(2026, 9, 1, 8, 0, 0, DateTimeKind.Utc));
            SqliteAccountingDatabaseAcceptanceService.DemandPassed(report);
            Assert.Equal(0, report.SecondPassApplied);
            Assert.Equal(report.FirstPassApplied, report.SecondPassAlreadyApplied);
            Assert.Equal(report.FirstPassApplied, report.MigrationHistoryCount);
            Assert.Equal(0, new AccountingMigrationRunner(factory).ApplyPending(DateTime.UtcNow).AppliedCount);
        }

        [Fact]
        public void DataLayerStatementsPrepareAgainstMigratedSchema()
        {
            var factory = new SqliteAccountingConnectionFactory(_path);
            new AccountingMigrationRunner(factory).ApplyPending(DateTime.UtcNow);
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "004_NorvaFenAccountingData"))) root = Path.GetDirectoryName(root);
            // Whole SQL literals only: not interpolated, not continued by concatenation; the shop's
            // own database is read by the two Norvafen database services.
            var literal = new Regex("(?<![$@])@?\"((?:SELECT|INSERT|UPDATE|DELETE|WITH)\\b[^\"\\\\]*)\"(?!\\s*\\+)");
            var failures = new System.Collections.Generic.List<string>();
            int prepared = 0;
            using (var c = factory.Open())
                foreach (var file in Directory.GetFiles(Path.Combine(root, "004_NorvaFenAccountingData", "src"), "*.cs").Where(f => !Path.GetFileName(f).Contains("NorvafenDatabase")))
                    foreach (Match m in literal.Matches(File.ReadAllText(file)))
                        using (var cmd = c.CreateCommand())
                        {
                            // Prepare compiles the statement without running it, so an unknown
                            // table or column fails here. Each failure is collected with its file
                            // name, so one run reports them all.
                            cmd.CommandText = m.Groups[1].Value;
                            try { cmd.Prepare(); prepared++; }
                            catch (Microsoft.Data.Sqlite.SqliteException ex) { failures.Add(Path.GetFileName(file) + ": " + ex.Message); }
                        }
            // Requiring more than 500 prepared statements keeps the test from passing when the
            // regex or the folder search finds almost nothing.
            Assert.True(prepared > 500, "prepared " + prepared);
            Assert.Empty(failures);
        }

        private static object Exec(Microsoft.Data.Sqlite.SqliteConnection c, string sql)
        {
            // Returns the first column of the first result row; the tests pass several
            // semicolon-separated statements in one call.
            using (var cmd = c.CreateCommand()) { cmd.CommandText = sql; return cmd.ExecuteScalar(); }
        }

        [Fact]
        public void DatabaseRefusesEditsToEvidenceAndJournalsStateChanges()
        {
            var factory = new SqliteAccountingConnectionFactory(_path);
            new AccountingMigrationRunner(factory).ApplyPending(DateTime.UtcNow);
            using (var c = factory.Open())
            {
                // One draft document owns the attachment. Editing the attachment's file name or
                // deleting it must fail.
                Exec(c, "INSERT INTO organizations(id,display_name) VALUES(1,'O');INSERT INTO accounting_documents(id,organization_id,document_type,status) VALUES(1,1,'ManualOperation','Draft');");
                Exec(c, "INSERT INTO accounting_document_attachments(id,accounting_document_id,original_file_name,content_sha256,state,created_at_utc) VALUES(1,1,'a.pdf','x','Active','t1');");
                Assert.Throws<Microsoft.Data.Sqlite.SqliteException>(() => Exec(c, "UPDATE accounting_document_attachments SET original_file_name='b.pdf';"));
                Assert.Throws<Microsoft.Data.Sqlite.SqliteException>(() => Exec(c, "DELETE FROM accounting_document_attachments;"));
                // Moving the attachment to Withdrawn with a time and a reason is accepted. The
                // event table then lists Added and then Withdrawn, in event order.
                Exec(c, "UPDATE accounting_document_attachments SET state='Withdrawn',withdrawn_at_utc='t2',withdrawal_reason='replaced';");
                Assert.Equal("Added,Withdrawn", Exec(c, "SELECT group_concat(event_kind) FROM (SELECT event_kind FROM accounting_document_attachment_events ORDER BY event_no);"));
                // A second Submitted request for the same document is refused while the first is
                // open. Approving the first adds an event, giving two: the submission and the
                // decision.
                Exec(c, "INSERT INTO accounting_document_approval_requests(accounting_document_id,state,submitted_at_utc) VALUES(1,'Submitted','t3');");
                Assert.Throws<Microsoft.Data.Sqlite.SqliteException>(() => Exec(c, "INSERT INTO accounting_document_approval_requests(accounting_document_id,state) VALUES(1,'Submitted');"));
                Exec(c, "UPDATE accounting_document_approval_requests SET state='Approved',decided_at_utc='t4';");
                Assert.Equal(2L, Exec(c, "SELECT COUNT(*) FROM accounting_document_approval_events;"));
            }
        }

        [Fact]
        public void ReversingAnEntryReversesItsSettlementEvidenceAndStalesReconciliation()
        {
            var factory = new SqliteAccountingConnectionFactory(_path);
            new AccountingMigrationRunner(factory).ApplyPending(DateTime.UtcNow);
            using (var c = factory.Open())
            {
                // Fixture: a posted supplier payment whose 500 debit line is a settlement source
                // allocated to obligation 7. A finalized checklist run for that month records
                // maxima equal to these rows' ids, so it reads fresh.
                Exec(c, "INSERT INTO organizations(id,display_name) VALUES(1,'O');INSERT INTO accounts(id,code) VALUES(1,'631');" +
                        "INSERT INTO accounting_documents(id,organization_id,document_type,status,accounting_date_local) VALUES(1,1,'SupplierPayment','Posted','2026-09-10');" +
                        "INSERT INTO journal_entries(id,organization_id,accounting_document_id,entry_date_local,state) VALUES(1,1,1,'2026-09-10T00:00:00.000','Posted');" +
                        "INSERT INTO journal_entry_lines(id,journal_entry_id,line_no,account_id,debit_minor,credit_minor,currency_code) VALUES(1,1,1,1,500,0,'UAH');" +
                        "INSERT INTO counterparty_settlement_sources(id,organization_id,counterparty_id,source_document_id,source_journal_entry_line_id,amount_minor) VALUES(1,1,1,1,1,500);" +
                        "INSERT INTO counterparty_settlement_allocations(id,source_id,obligation_id,amount_minor) VALUES(1,1,7,500);" +
                        "INSERT INTO month_end_checklist_runs(id,organization_id,year,month,state,source_max_document_id,source_max_journal_entry_id,source_max_journal_line_id) VALUES(1,1,2026,9,'Finalized',1,1,1);");
                Assert.Equal(1L, Exec(c, "SELECT is_fresh FROM month_end_checklist_freshness WHERE run_id=1;"));
                // Posting entry 2 as the reversal of entry 1 and marking entry 1 Reversed must
                // record a source reversal pointing at entry 2 and one allocation reversal, and
                // must turn the run stale.
                Exec(c, "INSERT INTO journal_entries(id,organization_id,accounting_document_id,entry_date_local,state,reverses_entry_id) VALUES(2,1,1,'2026-09-11T00:00:00.000','Posted',1);" +
                        "UPDATE journal_entries SET state='Reversed',reversed_at_utc='t' WHERE id=1;");
                Assert.Equal(2L, Exec(c, "SELECT reversal_journal_entry_id FROM counterparty_settlement_source_reversals WHERE source_id=1;"));
                Assert.Equal(1L, Exec(c, "SELECT COUNT(*) FROM counterparty_settlement_allocation_reversals WHERE allocation_id=1;"));
                Assert.Equal(0L, Exec(c, "SELECT is_fresh FROM month_end_checklist_freshness WHERE run_id=1;"));
            }
        }
    }
}
