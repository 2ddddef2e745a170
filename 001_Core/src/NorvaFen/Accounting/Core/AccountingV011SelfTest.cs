/*
 * Builds fixed in-memory accounting inputs and checks three money paths through them. A supplier
 * bank payment and an acquiring settlement are each run through their posting rule handler, and
 * the resulting lines go to AccountingInvariantPolicy.DemandBalanced. A bank statement row is
 * projected into an acquiring settlement draft, whose total and component count are then compared
 * with expected values. Both handler checks share a PostingBuildContext from Context, whose nested
 * Lookup answers every account role. Run calls the checks in order, and any exception escaping one
 * of them stops the rest.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV011SelfTest
    {
        public static void Run()
        {
            SupplierBankPaymentBalances();
            AcquiringSettlementBalances();
            BankProjectionExactAmounts();
        }

        static void SupplierBankPaymentBalances()
        {
            // The document total and the single bank transfer payment are both 10000, so the
            // payment covers the whole amount.
            var snap = new AccountingDocumentSnapshot
            {
                Id = 1,
                OrganizationId = 1,
                DocumentType = "SupplierPayment",
                Status = "Draft",
                CurrencyCode = "UAH",
                TotalMinor = 10000,
                CounterpartyStableUid = "SUP-1",
                AccountingDateLocal = new DateTime(2026, 8, 25),
            };

            snap.Payments.Add(new AccountingDocumentPaymentDraft
            {
                PaymentType = "BankTransfer",
                AmountMinor = 10000,
                DimensionTypeCode = "BankAccount",
                DimensionValueStableUid = "BANK-1",
            });

            // The method has no check of its own; it returns normally only when Build and
            // DemandBalanced both return normally.
            var building = new SupplierPaymentV2PostingRuleHandler().Build(Context(), snap);
            AccountingInvariantPolicy.DemandBalanced(building.Lines);
        }

        static void AcquiringSettlementBalances()
        {
            var snap = new AccountingDocumentSnapshot
            {
                Id = 2,
                OrganizationId = 1,
                DocumentType = "AcquiringSettlement",
                Status = "Draft",
                CurrencyCode = "UAH",
                TotalMinor = 10000,
                AccountingDateLocal = new DateTime(2026, 8, 25),
            };

            // Net 9800 plus Fee 200 equals TotalMinor 10000; only the Net component carries a bank
            // account dimension.
            snap.Components.Add(new AccountingDocumentComponentDraft
            {
                ComponentCode = "Net",
                AmountMinor = 9800,
                DimensionTypeCode = "BankAccount",
                DimensionValueStableUid = "BANK-1",
            });

            snap.Components.Add(new AccountingDocumentComponentDraft
            {
                ComponentCode = "Fee",
                AmountMinor = 200,
            });

            var building = new AcquiringSettlementV1PostingRuleHandler().Build(Context(), snap);
            AccountingInvariantPolicy.DemandBalanced(building.Lines);
        }

        static void BankProjectionExactAmounts()
        {
            var row = new BankStatementLineSnapshot
            {
                Id = 1,
                ImportId = 1,
                OrganizationId = 1,
                BankAccountId = 1,
                BankAccountStableUid = "BANK-1",
                RowNo = 1,
                TransactionDateLocal = new DateTime(2026, 8, 25),
                Direction = "Income",
                AmountMinor = 9800,
                CurrencyCode = "UAH",
                State = "Imported",
            };

            // The row amount 9800 is the income actually received, and it is passed with a gross
            // of 10000 and a fee of 200. The draft must keep the gross 10000 as its total, not the
            // 9800 received, and it must hold two components.
            var draft = new BankReconciliationProjectionService().PrepareAcquiringSettlement(row, 10000, 200);

            if (draft.TotalMinor != 10000 || draft.Components.Count != 2)
            {
                throw new InvalidOperationException("Acquiring bank projection changed exact amounts.");
            }
        }

        static PostingBuildContext Context()
        {
            return new PostingBuildContext
            {
                AccountingDocumentId = 1,
                OrganizationId = 1,
                AccountingDateLocal = new DateTime(2026, 8, 25),
                PostingRuleRevisionId = 1,
                Accounts = new Lookup(),
            };
        }

        /// <summary>
        /// Answers every role code with binding 1 and AccountId 1, echoing the requested code back,
        /// so every account resolved in these checks is the same one.
        /// </summary>
        sealed class Lookup : IAccountRoleLookup
        {
            public AccountRoleResolution Resolve(string roleCode)
            {
                return new AccountRoleResolution
                {
                    BindingId = 1,
                    OrganizationId = 1,
                    RoleCode = roleCode,
                    AccountId = 1,
                    EffectiveFrom = new DateTime(2026, 1, 1),
                };
            }
        }
    }
}
