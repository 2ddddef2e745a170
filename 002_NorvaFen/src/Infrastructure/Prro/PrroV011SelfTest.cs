/*
 * Runs fixed single-profile scenarios through the fiscal dispatch readiness policy, then runs the
 * multi-profile simulator, and throws on the first expectation that fails. Each scenario builds a
 * fresh row with Row and may set extra fields on it. It then passes the row to
 * PrroExecutionReadinessPolicy.Evaluate and reads the outcome from row.DispatchKind. Row always
 * uses profile 1, so the scenarios differ only in shift status, queue counts, lease flag and
 * service job.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV011SelfTest
    {
        public static void Run()
        {
            PrroNativeProfileExecutionRow row = Row("Closed", 1, 0, 0, 0);
            PrroExecutionReadinessPolicy.Evaluate(row);
            Require(row.DispatchKind == "ShiftClosed", "Pending fiscal job must be blocked by Closed shift.");

            row = Row("Open", 1, 0, 0, 0);
            PrroExecutionReadinessPolicy.Evaluate(row);
            Require(row.DispatchKind == "FiscalReady", "Open shift must release one pending fiscal job.");

            row = Row("Open", 0, 1, 0, 0);
            PrroExecutionReadinessPolicy.Evaluate(row);
            Require(row.DispatchKind == "NeedsReview", "Sending must be fail-closed NeedsReview dispatch state.");

            row = Row("Open", 0, 0, 1, 0);
            PrroExecutionReadinessPolicy.Evaluate(row);
            Require(row.DispatchKind == "QueueAttention", "Error queue must require operator attention.");

            row = Row("Open", 1, 0, 0, 0);
            // With the lease flag set, the same pending work that gave FiscalReady above must give
            // Busy instead, so the lease check takes precedence over pending fiscal work.
            row.LeaseBusy = true;
            PrroExecutionReadinessPolicy.Evaluate(row);
            Require(row.DispatchKind == "Busy", "Per-profile lease must prevent parallel dispatch.");

            row = Row("Closed", 0, 0, 0, 0);
            row.ServiceJob = new PrroNativeServiceJobRecord { OperationType = "OpenShift", Status = "Pending" };
            PrroExecutionReadinessPolicy.Evaluate(row);
            Require(row.DispatchKind == "ServiceReady", "OpenShift service job should be ready only from Closed.");

            row = Row("Open", 1, 0, 0, 0);
            // A pending ZReport service job next to one pending fiscal job must still give
            // FiscalReady, so fiscal work is dispatched before the Z report.
            row.ServiceJob = new PrroNativeServiceJobRecord { OperationType = "ZReport", Status = "Pending" };
            PrroExecutionReadinessPolicy.Evaluate(row);
            Require(row.DispatchKind == "FiscalReady", "Z must not overtake unfinished fiscal jobs.");

            // Eight profiles are expected to finish in 40 steps, which is five per profile.
            PrroNativeSimulatorResult eightProfiles = PrroExecutionSimulator.Run(8);
            Require(eightProfiles.Success && eightProfiles.ProfileCount == 8 && eightProfiles.Steps == 40,
                "8-profile pure simulator sequence failed.");
        }

        private static PrroNativeProfileExecutionRow Row(string shift, int pending, int sending, int error, int needsReview)
        {
            return new PrroNativeProfileExecutionRow
            {
                Shift = new PrroNativeShiftState { FiscalProfileId = 1, FiscalProfileName = "P1", Status = shift },
                Fiscal = new PrroNativeFiscalQueueCounts { Pending = pending, Sending = sending, Error = error, NeedsReview = needsReview }
            };
        }

        /// <summary>
        /// Throws instead of returning, so Run stops at the first failed expectation and the later
        /// scenarios are not checked.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PRRO v0.11 self-test failed: " + message);
        }
    }
}
