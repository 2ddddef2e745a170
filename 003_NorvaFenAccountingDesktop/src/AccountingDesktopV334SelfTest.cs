/*
 * Checks that inspecting a database path that does not exist yields a report that both passes and
 * says the file is absent. It also checks that a report with a non-ok integrity result does not
 * pass.
 */
using System;
using System.IO;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV334SelfTest
    {
        public static void Run()
        {
            // A fresh GUID in the file name makes sure the path cannot already exist from an
            // earlier run.
            var missing = Path.Combine(Path.GetTempPath(), "norvafen-missing-" + Guid.NewGuid().ToString("N") + ".db");
            var inspection = AccountingStartupDatabaseInspection.Inspect(missing);
            if (inspection.Exists || !inspection.Passed)
            {
                throw new InvalidOperationException("A missing database must be treated as a safe first-run state.");
            }

            // Apart from IntegrityCheck, the fields look like those of a healthy report, so a
            // failure here can only come from the integrity text.
            var broken = new AccountingStartupDatabaseInspectionReport
            {
                Exists = true,
                FileSizeBytes = 1,
                IntegrityCheck = "broken",
                ForeignKeyViolationCount = 0
            };

            if (broken.Passed)
            {
                throw new InvalidOperationException("Broken pre-migration integrity must fail closed.");
            }
        }
    }
}
