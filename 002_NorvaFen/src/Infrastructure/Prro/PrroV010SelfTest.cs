/*
 * Runs PrroCashierStatusPolicy.Build on fixed inputs and throws InvalidOperationException at the
 * first unmet expectation, stopping the remaining checks. It covers both inputs Build accepts: a
 * status record with no saga, and a saga with no status record. The saga statuses checked are
 * AwaitAcquiring, AwaitFiscal, NeedsReview, Completed and a Return case.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV010SelfTest
    {
        public static void Run()
        {
            // A LegacyFiscalChannel result must leave the banner hidden.
            Require(!PrroCashierStatusPolicy.Build("Sale", 1, new PrroCashierStatusRecord { ResultKind = "LegacyFiscalChannel" }, null).Visible, "Legacy fiscal ownership must not show a native banner.");

            PrroCashierStatusView failed = PrroCashierStatusPolicy.Build("Sale", 2, new PrroCashierStatusRecord { ResultKind = "Attention", Message = "routing error" }, null);
            Require(failed.Visible && failed.RequiresAttention && failed.Severity == "Error", "Bridge preparation failure must remain cashier-visible as an error.");

            // Each saga case uses its own id, 3 to 7, matching the id passed to Build.
            PrroPaymentFiscalSagaRecord acquiring = Saga(3, "AwaitAcquiring");
            PrroCashierStatusView acquiringView = PrroCashierStatusPolicy.Build("Sale", 3, null, acquiring);
            Require(acquiringView.Visible && !acquiringView.RequiresAttention && acquiringView.CanOpenRecovery, "AwaitAcquiring must be visible and navigable without being marked as an error.");

            PrroPaymentFiscalSagaRecord fiscal = Saga(4, "AwaitFiscal");
            PrroCashierStatusView fiscalView = PrroCashierStatusPolicy.Build("Sale", 4, null, fiscal);
            // The title must contain the expected marker text, and waiting for fiscalisation is
            // not an attention state.
            Require(fiscalView.Title.Contains("ПРРО") && !fiscalView.RequiresAttention, "AwaitFiscal display is incorrect.");

            PrroPaymentFiscalSagaRecord review = Saga(5, "NeedsReview");
            PrroCashierStatusView reviewView = PrroCashierStatusPolicy.Build("Sale", 5, null, review);
            Require(reviewView.RequiresAttention && reviewView.Severity == "Error" && reviewView.CanOpenRecovery, "NeedsReview must be a hard cashier attention state with Recovery navigation.");

            PrroPaymentFiscalSagaRecord completed = Saga(6, "Completed");
            PrroCashierStatusView completedView = PrroCashierStatusPolicy.Build("Sale", 6, null, completed);
            Require(completedView.Visible && completedView.Severity == "Success" && !completedView.RequiresAttention, "Completed saga must render as success.");

            PrroPaymentFiscalSagaRecord refund = Saga(7, "AwaitRefund");
            // Saga always records OperationType Sale, so the Return operation reaches Build only
            // through its first argument.
            PrroCashierStatusView refundView = PrroCashierStatusPolicy.Build("Return", 7, null, refund);
            Require(refundView.Visible && refundView.OperationDisplay == "Повернення", "Return/refund status mapping is incorrect.");
        }

        /// <summary>
        /// Builds a minimal Sale saga in store 1 whose SourceDocumentId equals its id.
        /// </summary>
        private static PrroPaymentFiscalSagaRecord Saga(long id, string status)
        {
            return new PrroPaymentFiscalSagaRecord { Id = id, StoreId = 1, OperationType = "Sale", SourceDocumentId = id, Status = status };
        }

        private static void Require(bool condition, string message)
        {
            // Every failure message is prefixed the same way, so callers can tell self-test
            // failures apart from other InvalidOperationExceptions.
            if (!condition) throw new InvalidOperationException("PRRO v0.10 self-test failed: " + message);
        }
    }
}
