/*
 * Runs two in-code checks of the migration acceptance rules without opening a database. A report
 * describing a clean run is handed to DemandPassed, and a report whose second migration pass
 * applied one migration must not count as passed.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    public static class AccountingDataV063SelfTest
    {
        public static void Run()
        {
            SqliteAccountingDatabaseAcceptanceService.DemandPassed(new AccountingDatabaseAcceptanceReport { FirstPassApplied = 1, SecondPassApplied = 0, MigrationHistoryCount = 1, IntegrityCheck = "ok", ForeignKeyViolationCount = 0, JournalMode = "wal" });
            // This report differs from the first only in SecondPassApplied, so the check depends
            // on that field alone.
            var failed = new AccountingDatabaseAcceptanceReport { FirstPassApplied = 1, SecondPassApplied = 1, MigrationHistoryCount = 1, IntegrityCheck = "ok", ForeignKeyViolationCount = 0, JournalMode = "wal" };
            if (failed.Passed) throw new InvalidOperationException("Second migration pass must apply zero migrations.");
        }
    }
}
