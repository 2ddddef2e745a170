/*
 * Checks PrroAcquiringExecutionPolicy in three areas. Sale, refund and reversal idempotency keys
 * for one leg id must all differ, repeat for the same input and change with the leg id. Named
 * execution states must fall on the expected side of the automatic-retry, crash-reconciliation,
 * manual-retry and local-cancel checks. BuildFingerprint must change when the amount, the provider
 * key or the source provider operation id changes. Request supplies a baseline 100 UAH sale, and
 * each fingerprint case changes one field and compares.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV07SelfTest
    {
        public static void Run()
        {
            TestIdempotencyNamespaces();
            TestRetrySafetyBoundary();
            TestFingerprintFreezesFinancialRoute();
            TestSourceReferenceChangesFingerprint();
        }

        private static void TestIdempotencyNamespaces()
        {
            // All three keys come from the same id 10, so any difference must come from the
            // operation kind.
            var sale = PrroAcquiringExecutionPolicy.SaleIdempotencyKey(10);
            var refund = PrroAcquiringExecutionPolicy.RefundIdempotencyKey(10);
            var reversal = PrroAcquiringExecutionPolicy.ReversalIdempotencyKey(10);

            Require(sale != refund && refund != reversal && sale != reversal,
                "sale/refund/reversal idempotency namespaces overlap");
            // A second call with 10 must return an equal string, so nothing that differs between
            // calls can be part of the key.
            Require(PrroAcquiringExecutionPolicy.SaleIdempotencyKey(10) == sale,
                "sale idempotency key is not deterministic");
            Require(PrroAcquiringExecutionPolicy.SaleIdempotencyKey(11) != sale,
                "different fiscal legs share a sale idempotency key");
        }

        private static void TestRetrySafetyBoundary()
        {
            Require(PrroAcquiringExecutionPolicy.IsAutomaticRetrySafe("Pending"), "Pending must be retry-safe");
            Require(PrroAcquiringExecutionPolicy.IsAutomaticRetrySafe("Preparing"), "Preparing must be retry-safe before handoff");
            // Sending is the state that must fail the automatic-retry check, and the next check
            // requires it to need manual reconciliation after a crash.
            Require(!PrroAcquiringExecutionPolicy.IsAutomaticRetrySafe("Sending"), "Sending must never be blindly retried");
            Require(PrroAcquiringExecutionPolicy.RequiresManualReconciliationAfterCrash("Sending"),
                "Sending crash must require reconciliation");
            Require(PrroAcquiringExecutionPolicy.CanManualRetry("Declined"), "confirmed decline must allow explicit manual retry");
            Require(!PrroAcquiringExecutionPolicy.CanCancelWithoutProviderCall("NeedsReview"),
                "NeedsReview must not be locally cancelled");
        }

        private static void TestFingerprintFreezesFinancialRoute()
        {
            var request = Request();
            // The fingerprint of the unmodified baseline request, which the next comparisons
            // measure against.
            var original = PrroAcquiringExecutionPolicy.BuildFingerprint(request);

            // Mutates the same object, so Amount (100 to 101) is the only field that differs from
            // the original.
            request.Amount = 101m;
            var changedAmount = PrroAcquiringExecutionPolicy.BuildFingerprint(request);
            Require(original != changedAmount, "amount change did not change request fingerprint");

            // A fresh baseline keeps the amount change above out of this comparison, so
            // ProviderKey is the only difference.
            var changedRoute = Request();
            changedRoute.ProviderKey = "merchant-b";
            var routeFingerprint = PrroAcquiringExecutionPolicy.BuildFingerprint(changedRoute);
            Require(original != routeFingerprint, "merchant/provider route change did not change request fingerprint");
        }

        private static void TestSourceReferenceChangesFingerprint()
        {
            var request = Request();
            // Both fingerprints in this case are Refund requests and differ only in the source
            // provider operation id, so the fingerprint must include that id.
            request.OperationType = "Refund";
            request.SourceProviderOperationId = "provider-op-1";
            var original = PrroAcquiringExecutionPolicy.BuildFingerprint(request);

            request.SourceProviderOperationId = "provider-op-2";
            var changed = PrroAcquiringExecutionPolicy.BuildFingerprint(request);
            Require(original != changed, "refund/reversal source provider reference is not frozen by fingerprint");
        }

        private static PrroAcquiringProviderRequest Request()
        {
            // Callers mutate the returned object directly, and every call builds a new one, so no
            // change carries over between cases.
            return new PrroAcquiringProviderRequest
            {
                OperationType = "Sale",
                IdempotencyKey = "norvafen:test",
                StoreId = 1,
                FiscalProfileId = 2,
                LegalEntityId = 3,
                MerchantProfileId = 4,
                ProviderKey = "merchant-a",
                Amount = 100m,
                Currency = "UAH",
                PaymentType = "Card"
            };
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PRRO v0.7 self-test failed: " + message);
        }
    }
}
