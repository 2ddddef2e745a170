/*
 * Checks the ready and attention flags that a preparation run record derives from its status and
 * job counts, and pins the frozen status literal. A run that is waiting with zero jobs is neither
 * ready nor in attention. A run with 3 of 3 jobs frozen is ready. A blocked job or a review job
 * must make the run need attention and not be ready.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV016SelfTest
    {
        public static void Run()
        {
            PrroFiscalPreparationRunRecord waitingRun = new PrroFiscalPreparationRunRecord
            {
                Status = "WaitingForFiscalJobs",
                TotalJobs = 0
            };
            Require(!waitingRun.IsReady && !waitingRun.RequiresAttention, "waiting-for-jobs must not be treated as ready/attention");
            PrroFiscalPreparationRunRecord preparedRun = new PrroFiscalPreparationRunRecord
            {
                Status = "Prepared",
                TotalJobs = 3,
                FrozenJobs = 3
            };
            Require(preparedRun.IsReady && !preparedRun.RequiresAttention, "all frozen jobs must be ready");
            PrroFiscalPreparationRunRecord blockedRun = new PrroFiscalPreparationRunRecord
            {
                Status = "Blocked",
                TotalJobs = 2,
                FrozenJobs = 1,
                BlockedJobs = 1
            };
            Require(blockedRun.RequiresAttention && !blockedRun.IsReady, "blocked payload must require attention");
            Require(new PrroFiscalPreparationRunRecord { Status = "NeedsReview", TotalJobs = 2, NeedsReviewJobs = 1 }.RequiresAttention, "hash/preparation uncertainty must require review");

            // The constant is compared with the literal so that any change to its value fails this
            // test.
            Require(PrroFiscalDocumentPolicy.FrozenStatus == "Frozen", "frozen status invariant changed");
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PRRO v0.16 self-test failed: " + message);
        }
    }
}
