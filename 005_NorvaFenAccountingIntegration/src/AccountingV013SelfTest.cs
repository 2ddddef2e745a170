/*
 * Checks the draft fingerprint and one application plan property pair. Fixture returns a fresh
 * one-line cash draft on every call, so each test can change its copy freely. The fingerprint must
 * be the same on repeated calls, 64 characters long, and must change when amounts change. The plan
 * check assigns values and reads back EventType and SchemaVersion.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Integration
{
    /// <summary>
    /// V0.1.3: fingerprint проекции + application plan contract.
    /// </summary>
    public static class AccountingV013SelfTest
    {
        public static void Run()
        {
            FingerprintDeterministic();
            FingerprintChangesWithAmount();
            PlanIdentityHasRequiredPins();
        }

        static void FingerprintDeterministic()
        {
            var a = Fixture();
            var h1 = AccountingDocumentDraftFingerprint.Compute(a);
            var h2 = AccountingDocumentDraftFingerprint.Compute(a);
            // Sixty-four characters is the hex length of a SHA-256 digest produced by Compute.
            if (h1 != h2 || h1.Length != 64) throw new InvalidOperationException("Projected document fingerprint is not deterministic.");
        }

        static void FingerprintChangesWithAmount()
        {
            var a = Fixture();
            var b = Fixture();
            var h1 = AccountingDocumentDraftFingerprint.Compute(a);
            // The line total, document total and payment amount all move to 101 together, keeping
            // the three equal as they are in the fixture.
            b.Lines[0].LineTotalMinor = 101;
            b.TotalMinor = 101;
            b.Payments[0].AmountMinor = 101;
            var h2 = AccountingDocumentDraftFingerprint.Compute(b);
            if (h1 == h2) throw new InvalidOperationException("Accounting document amount mutation did not change projection fingerprint.");
        }

        static void PlanIdentityHasRequiredPins()
        {
            // Only EventType and SchemaVersion are read back below. The other properties are set
            // but not checked.
            var plan = new IntegrationAccountingApplicationPlan
            {
                InboxId = 1,
                ConnectionId = 1,
                EventId = Guid.NewGuid(),
                EventType = "SALE_POSTED",
                SchemaVersion = 1,
                SourceSystem = "NorvaFen",
                SourceInstallationId = Guid.NewGuid(),
                SourceEntityType = "Sale",
                SourceEntityId = "1",
                SourceEntityVersion = 1,
                PayloadSha256 = new string('a', 64),
                OrganizationExternalKey = "ORG",
                OrganizationId = 1,
                ProjectedDocumentType = "RetailSale",
                ProjectedDocumentSha256 = new string('b', 64)
            };
            if (plan.EventType != "SALE_POSTED" || plan.SchemaVersion != 1)
                throw new InvalidOperationException("Integration application plan lost EventType/SchemaVersion pin.");
        }

        static AccountingDocumentDraft Fixture()
        {
            // Lines and Payments use collection initializers, which add to the lists the object
            // creates. Those lists must already be non-null after construction.
            return new AccountingDocumentDraft
            {
                OrganizationId = 1,
                DocumentType = "RetailSale",
                DocumentDateLocal = new DateTime(2026, 8, 25, 10, 0, 0),
                AccountingDateLocal = new DateTime(2026, 8, 25, 10, 0, 0),
                CurrencyCode = "UAH",
                TotalMinor = 100,
                SourceKind = "NorvaFen",
                WarehouseDimensionStableUid = "W",
                Lines = { new AccountingDocumentLineDraft
                {
                    // Line total 100 equals the document total and the single cash payment. The
                    // unit price of 100 times quantity "1" also equals that line total.
                    ExternalProductKey = "P", ProductNameSnapshot = "Fixture", QuantityDecimal = "1",
                    UnitPriceMinor = 100, LineTotalMinor = 100, CostTotalMinor = 50
                } },
                Payments = { new AccountingDocumentPaymentDraft
                {
                    PaymentType = "Cash", AmountMinor = 100,
                    DimensionTypeCode = "CashAccount",
                    DimensionValueStableUid = "CASH"
                } }
            };
        }
    }
}
