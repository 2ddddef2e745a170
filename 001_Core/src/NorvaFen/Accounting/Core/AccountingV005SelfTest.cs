/*
 * Exercises retail sale posting with a fixed document and a dictionary-backed account lookup: a
 * balanced build with known totals, rejection of an unknown payment type, and a repeatable SHA-256
 * fingerprint for configuration text. Each test builds its own fixture and context, and any
 * failure surfaces as InvalidOperationException.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV005SelfTest
    {
        public static void Run()
        {
            RetailSaleBuildsBalancedEntry();
            UnknownPaymentFails();
            ConfigurationFingerprintStable();
        }

        private static void RetailSaleBuildsBalancedEntry()
        {
            var document = Fixture();
            var context = new PostingBuildContext
            {
                AccountingDocumentId = document.Id,
                OrganizationId = document.OrganizationId,
                AccountingDateLocal = document.AccountingDateLocal,
                PostingRuleRevisionId = 5,
                Accounts = new FixtureAccountLookup()
            };
            var entry = new RetailSaleV1PostingRuleHandler().Build(context, document);
            // DemandBalanced only proves that debit equals credit; the sums below also pin the
            // amounts.
            AccountingInvariantPolicy.DemandBalanced(entry.Lines);
            long debit = 0;
            long credit = 0;
            foreach (var line in entry.Lines)
            {
                debit += line.DebitMinor;
                credit += line.CreditMinor;
            }
            // 165000 equals the fixture's 100000 line total plus its 65000 cost total.
            Require(debit == 165000 && credit == 165000,
                "RetailSaleV1 totals are unexpected.");
        }

        private static void UnknownPaymentFails()
        {
            var document = Fixture();
            // Clearing first leaves "Crypto" as the only payment. Its amount still equals the
            // TotalMinor of 100000, so the payment type is what differs from the passing case.
            document.Payments.Clear();
            document.Payments.Add(new AccountingDocumentPaymentDraft
            {
                PaymentType = "Crypto",
                AmountMinor = 100000
            });
            var context = new PostingBuildContext
            {
                AccountingDocumentId = document.Id,
                OrganizationId = document.OrganizationId,
                AccountingDateLocal = document.AccountingDateLocal,
                PostingRuleRevisionId = 5,
                Accounts = new FixtureAccountLookup()
            };
            ExpectFailure(delegate
            {
                new RetailSaleV1PostingRuleHandler().Build(context, document);
            });
        }

        private static void ConfigurationFingerprintStable()
        {
            var first = PostingRuleRevisionPolicy.ComputeConfigurationSha256("{}");
            var second = PostingRuleRevisionPolicy.ComputeConfigurationSha256("{}");
            // 64 is the length of a 32-byte SHA-256 digest written as hex characters. Comparing
            // two calls on "{}" checks that the output repeats.
            Require(first == second && first.Length == 64,
                "PostingRuleRevision SHA-256 is not deterministic.");
        }

        /// <summary>
        /// Returns a new snapshot on each call, so a test that clears Payments can't affect another
        /// test.
        /// </summary>
        private static AccountingDocumentSnapshot Fixture()
        {
            // Lines and Payments use collection-initializer syntax, which adds to the lists the
            // snapshot already holds instead of assigning new ones.
            return new AccountingDocumentSnapshot
            {
                Id = 10,
                OrganizationId = 1,
                DocumentType = "RetailSale",
                DocumentNumber = "2026-00000001",
                AccountingDateLocal = new DateTime(2026, 8, 25),
                DocumentDateLocal = new DateTime(2026, 8, 25),
                Status = "Draft",
                CurrencyCode = "UAH",
                TotalMinor = 100000,
                Lines =
                {
                    new AccountingDocumentLineDraft
                    {
                        ExternalProductKey = "P-1",
                        ProductNameSnapshot = "Fixture product",
                        LineTotalMinor = 100000,
                        CostTotalMinor = 65000
                    }
                },
                Payments =
                {
                    new AccountingDocumentPaymentDraft { PaymentType = "Cash", AmountMinor = 40000 },
                    new AccountingDocumentPaymentDraft { PaymentType = "Card", AmountMinor = 60000 }
                }
            };
        }

        private static void ExpectFailure(Action action)
        {
            bool failed = false;
            try { action(); }
            catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException(
                "Expected failure did not occur.");
        }

        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Resolves six role codes to ids 1 through 6. Any other code throws
        /// InvalidOperationException, which fails the balanced-build test and which ExpectFailure
        /// accepts as the expected failure.
        /// </summary>
        private sealed class FixtureAccountLookup : IAccountRoleLookup
        {
            private readonly Dictionary<string, long> _ids =
                new Dictionary<string, long>()
            {
                { "RetailCash", 1 },
                { "AcquiringReceivable", 2 },
                { "CustomerReceivable", 3 },
                { "RetailRevenue", 4 },
                { "CostOfGoodsSold", 5 },
                { "RetailInventory", 6 }
            };

            /// <summary>
            /// BindingId and AccountId share the same value, OrganizationId is fixed at 1, and
            /// EffectiveTo stays null, so the binding has no end.
            /// </summary>
            public AccountRoleResolution Resolve(string roleCode)
            {
                long id;
                // A null roleCode makes TryGetValue throw ArgumentNullException instead of the
                // fixture's message.
                if (!_ids.TryGetValue(roleCode, out id))
                    throw new InvalidOperationException("Missing fixture role.");
                return new AccountRoleResolution
                {
                    BindingId = id,
                    OrganizationId = 1,
                    RoleCode = roleCode,
                    AccountId = id,
                    EffectiveFrom = new DateTime(2026, 1, 1)
                };
            }
        }
    }
}
