/*
 * Checks execution policy rules in memory and returns one message per violated rule, so an empty
 * list means all five checks passed.
 */
using System.Collections.Generic;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Local compile/self-contained guard for the v0.2 execution policies.
    /// It does not talk to DPS or print/save fiscal receipts.
    /// </summary>
    public static class PrroV02SelfTest
    {
        public static List<string> Run()
        {
            var failures = new List<string>();
            // Keys for legs 1 and 2 must differ, and a return key must differ from the sale key
            // for the same leg.
            if (PrroExecutionPolicy.SaleIdempotencyKey(1L) == PrroExecutionPolicy.SaleIdempotencyKey(2L))
                failures.Add("Sale idempotency keys are not unique by leg.");
            if (PrroExecutionPolicy.ReturnIdempotencyKey(1L) == PrroExecutionPolicy.SaleIdempotencyKey(1L))
                failures.Add("Sale and return idempotency namespaces overlap.");
            // Preparing must be retry-safe and Sending must not be, and a crash during Sending
            // must require manual reconciliation.
            if (!PrroExecutionPolicy.IsAutomaticRetrySafe("Preparing"))
                failures.Add("Preparing must be classified as pre-transport retry-safe.");
            if (PrroExecutionPolicy.IsAutomaticRetrySafe("Sending"))
                failures.Add("Sending must never be automatically retry-safe.");
            if (!PrroExecutionPolicy.RequiresManualReconciliationAfterCrash("Sending"))
                failures.Add("Sending crash must require reconciliation.");
            return failures;
        }
    }
}
