/*
 * Checks PrroPaymentFiscalSagaPolicy decisions on hand-built saga snapshots whose
 * PrimaryAcquiring, Fiscal and Refund members hold counts per state. A sale must wait while
 * acquiring is pending and enqueue fiscal work once acquiring is done. A fiscal NeedsReview count
 * must give NeedsReview status and block compensation. A return releases the refund gate only once
 * the fiscal return is done. Compensation is allowed with fiscal errors but blocked once a fiscal
 * Done appears. Several cases mutate one snapshot between two evaluations.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV08SelfTest
    {
        public static void Run()
        {
            SaleWaitsForAcquiring();
            SaleFiscalUncertainBlocksCompensation();
            ReturnReleasesRefundOnlyAfterFiscalDone();
            CompensationRequiresConfirmedSafeFiscalAbsence();
        }

        private static void SaleWaitsForAcquiring()
        {
            // Only the acquiring Pending count is set. The same snapshot is then moved from
            // Pending to Done, so the two decisions differ in that count alone.
            var s = Sale(); s.PrimaryAcquiring.Pending = 1;
            var d = PrroPaymentFiscalSagaPolicy.EvaluateSale(s);
            Require(d.Status == "AwaitAcquiring" && !d.EnqueueFiscal, "sale fiscal jobs started before acquiring Done");
            s.PrimaryAcquiring.Pending = 0; s.PrimaryAcquiring.Done = 1;
            d = PrroPaymentFiscalSagaPolicy.EvaluateSale(s);
            Require(d.EnqueueFiscal, "sale did not unlock fiscal enqueue after acquiring Done");
        }

        private static void SaleFiscalUncertainBlocksCompensation()
        {
            var s = Sale(); s.PrimaryAcquiring.Done = 1; s.Fiscal.NeedsReview = 1;
            Require(PrroPaymentFiscalSagaPolicy.EvaluateSale(s).Status == "NeedsReview", "uncertain fiscal result must be NeedsReview");
            Require(!PrroPaymentFiscalSagaPolicy.CanPrepareSaleCompensation(s), "reversal must be blocked while fiscal result is uncertain");
        }

        private static void ReturnReleasesRefundOnlyAfterFiscalDone()
        {
            var s = Return(); s.Fiscal.Pending = 1; s.Refund.Pending = 1;
            var d = PrroPaymentFiscalSagaPolicy.EvaluateReturn(s);
            Require(!d.ReleaseRefundGate, "refund gate released before fiscal return Done");
            s.Fiscal.Pending = 0; s.Fiscal.Done = 1;
            d = PrroPaymentFiscalSagaPolicy.EvaluateReturn(s);
            Require(d.ReleaseRefundGate && d.Status == "AwaitRefund", "refund gate did not release after fiscal return Done");
        }

        private static void CompensationRequiresConfirmedSafeFiscalAbsence()
        {
            // Two acquiring Done and two fiscal Error with no fiscal Done must allow compensation.
            // Adding one fiscal Done then has to reverse the answer even though the errors remain.
            var s = Sale(); s.PrimaryAcquiring.Done = 2; s.Fiscal.Error = 2;
            Require(PrroPaymentFiscalSagaPolicy.CanPrepareSaleCompensation(s), "confirmed non-success fiscal states should allow explicit compensation preparation");
            s.Fiscal.Done = 1;
            Require(!PrroPaymentFiscalSagaPolicy.CanPrepareSaleCompensation(s), "fiscal Done must block compensation");
        }

        /// <summary>
        /// Sale and Return differ only in OperationType and starting Status. Their counts start at
        /// their initial values, and each case sets only the counts it needs.
        /// </summary>
        private static PrroPaymentFiscalSagaSnapshot Sale()
        {
            return new PrroPaymentFiscalSagaSnapshot { Saga = new PrroPaymentFiscalSagaRecord { OperationType = "Sale", Status = "AwaitAcquiring" } };
        }
        private static PrroPaymentFiscalSagaSnapshot Return()
        {
            return new PrroPaymentFiscalSagaSnapshot { Saga = new PrroPaymentFiscalSagaRecord { OperationType = "Return", Status = "AwaitFiscal" } };
        }
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PRRO v0.8 self-test failed: " + message);
        }
    }
}
