/*
 * Pins the startup screen routing and the status text. ResolveInitialScreen takes a first-creation
 * flag and a recovery-attention flag: first creation goes to Readiness, recovery attention alone
 * goes to ReviewCenter, and neither flag gives Dashboard. BuildStatus must mention the current
 * checkpoint and the migration count.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV342SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.342"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.342 behavior.");
            }

            // With both flags true the result is still Readiness, so first creation takes
            // precedence over recovery attention.
            if (AccountingStartupUiPolicy.ResolveInitialScreen(true, true) != "Readiness")
            {
                throw new InvalidOperationException("First database creation must route to readiness before recovery review.");
            }

            if (AccountingStartupUiPolicy.ResolveInitialScreen(false, true) != "ReviewCenter")
            {
                throw new InvalidOperationException("Recovery attention must route to Review Center.");
            }

            if (AccountingStartupUiPolicy.ResolveInitialScreen(false, false) != "Dashboard")
            {
                throw new InvalidOperationException("Clean startup must route to Dashboard.");
            }

            // The status is built from a result with an existing database and a post-migration
            // report at 159 of 159 migrations.
            var status = AccountingStartupUiPolicy.BuildStatus(new AccountingStartupResult
            {
                PreDatabase = new AccountingStartupDatabaseInspectionReport { Exists = true },
                PostDatabase = new AccountingStartupPostMigrationHealthReport { IntegrityCheck = "ok", MigrationCount = 159, ExpectedMigrationCount = 159, LatestMigrationId = "0312_v0.312.sql", ExpectedLatestMigrationId = "0312_v0.312.sql" },
                Recovery = new AccountingRecoverySnapshot()
            });

            // Searching for v0.402 ties this check to the current checkpoint, so the literal has
            // to change whenever the checkpoint does.
            if (status.IndexOf("v0.402", StringComparison.Ordinal) < 0 || status.IndexOf("159", StringComparison.Ordinal) < 0)
            {
                throw new InvalidOperationException("Startup status must surface current checkpoint and migration count.");
            }
        }
    }
}
