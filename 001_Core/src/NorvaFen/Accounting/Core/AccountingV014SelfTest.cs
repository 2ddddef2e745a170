/*
 * Checks AccountingReadinessPolicy.AllPassed and AccountingReadinessReport.HasErrors against small
 * fixed inputs, throwing InvalidOperationException with a distinct message when either rule
 * drifts.
 */
using System;
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV014SelfTest
    {
        public static void Run()
        {
            AllPassedRequiresEveryFlag();
            ReadinessErrorAggregation();
        }

        static void AllPassedRequiresEveryFlag()
        {
            var flags = new Dictionary<string, bool>
            {
                { "A", true },
                { "B", false },
            };

            // With A true and B false, requiring both must fail, while requiring only A must pass.
            // Flags absent from the required list therefore do not affect the result.
            if (AccountingReadinessPolicy.AllPassed(flags, new[] { "A", "B" }))
            {
                throw new InvalidOperationException("Readiness capability ignored a failed prerequisite.");
            }

            if (!AccountingReadinessPolicy.AllPassed(flags, new[] { "A" }))
            {
                throw new InvalidOperationException("Readiness capability rejected a passing prerequisite.");
            }
        }

        static void ReadinessErrorAggregation()
        {
            // Items is filled by a collection initializer, which adds to the list the report
            // already holds. HasErrors must ignore a failed Info item and turn true once a failed
            // Error item is added.
            var report = new AccountingReadinessReport
            {
                Items = { new AccountingReadinessItem { Code = "INFO", Severity = "Info", Passed = false } },
            };

            if (report.HasErrors)
            {
                throw new InvalidOperationException("Informational readiness item became an Error.");
            }

            report.Items.Add(new AccountingReadinessItem { Code = "ERR", Severity = "Error", Passed = false });

            if (!report.HasErrors)
            {
                throw new InvalidOperationException("Failed Error readiness item was ignored.");
            }
        }
    }
}
