/*
 * Applies pending migrations and proves the result by checking that a second pass finds nothing
 * left to apply. A second pass runs only when the first applied something, and it gets a timestamp
 * one second later. Otherwise a zero-applied result copied from the first pass is used, and
 * VerificationExecuted stays false.
 */
using System;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingStartupMigrationVerificationReport
    {
        public AccountingMigrationResult FirstPass { get; set; }
        public AccountingMigrationResult VerificationPass { get; set; }
        public bool VerificationExecuted { get; set; }

        public bool Passed { get { return IsPassed(FirstPass, VerificationPass); } }

        /// <summary>
        /// The latest id comes from the first pass unless that is null. Any second-pass application
        /// fails the check, for example AppliedCount 1 on the recheck.
        /// </summary>
        public static bool IsPassed(AccountingMigrationResult first, AccountingMigrationResult second)
        {
            return first != null && second != null &&
                   second.AppliedCount == 0 &&
                   !string.IsNullOrWhiteSpace(first.LatestMigrationId ?? second.LatestMigrationId);
        }
    }

    public static class AccountingStartupMigrationVerification
    {
        public static AccountingStartupMigrationVerificationReport Run(
            AccountingMigrationRunner migrations, DateTime utcNow)
        {
            if (migrations == null) throw new ArgumentNullException("migrations");
            AccountingMigrationResult first = migrations.ApplyPending(utcNow);
            AccountingMigrationResult second;
            // This flag is kept in the report and printed as migration_verification_executed.
            bool executed = first.AppliedCount > 0;
            if (executed)
            {
                second = migrations.ApplyPending(utcNow.AddSeconds(1));
            }
            else
            {
                second = new AccountingMigrationResult
                {
                    AppliedCount = 0,
                    AlreadyAppliedCount = first.AlreadyAppliedCount,
                    LatestMigrationId = first.LatestMigrationId
                };
            }
            
            var report = new AccountingStartupMigrationVerificationReport
            {
                FirstPass = first,
                VerificationPass = second,
                VerificationExecuted = executed
            };
            // A failed check throws, so Run never returns a report that did not pass.
            if (!report.Passed)
                throw new InvalidOperationException("Accounting startup migration verification failed: second pass must apply zero migrations.");
            return report;
        }
    }
}
