/*
 * Unit tests for core accounting policies: the bank-line identity, bank-line refusal, the
 * cash-count check, and the posting rule for an outgoing intercompany repayment, which is fed by a
 * fixed role-to-account lookup.
 */
using System;
using System.Linq;
using NorvaFen.Accounting.Core;
using Xunit;

namespace NorvaFen.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Builds a valid income line whose id has padding and whose currency is lower-case, so a
        /// test can vary only case, spacing or amount.
        /// </summary>
        private static BankStatementLineDraft Line(string direction = "Income", long amount = 12500) => new BankStatementLineDraft
        {
            RowNo = 1, ExternalTransactionId = " tx-1 ", TransactionDateLocal = new DateTime(2026, 3, 5, 10, 0, 0),
            Direction = direction, AmountMinor = amount, CurrencyCode = "uah", Purpose = "Оплата",
            ExactSourceSha256 = new string('a', 64)
        };

        [Fact]
        public void BankIdentityIgnoresCaseAndSpacesButNotAmount()
        {
            // Changing only the case and padding of the id and the case of the currency must give
            // the same 64-character identity, while an amount of 12501 instead of 12500 must
            // change it.
            string first = BankTransactionIdentityPolicy.Compute(Line());
            var same = Line(); same.ExternalTransactionId = "TX-1"; same.CurrencyCode = "UAH";
            Assert.Equal(64, first.Length);
            Assert.Equal(first, BankTransactionIdentityPolicy.Compute(same));
            Assert.NotEqual(first, BankTransactionIdentityPolicy.Compute(Line(amount: 12501)));
        }

        [Fact]
        public void BankLineWithUnknownDirectionOrNoAmountIsRefused()
        {
            // Compute throws for an unknown direction such as Credit and for a zero amount.
            Assert.Throws<InvalidOperationException>(() => BankTransactionIdentityPolicy.Compute(Line(direction: "Credit")));
            Assert.Throws<InvalidOperationException>(() => BankTransactionIdentityPolicy.Compute(Line(amount: 0)));
        }

        [Fact]
        public void CashCountBlankIsNotZeroAndDenominationsMustAddUp()
        {
            // While CountedTotalMinor is unset, Demand throws, so a blank count is not read as
            // zero; an explicit 0 is accepted.
            var draft = new CashCountDraft { CashDaySessionId = 7 };
            Assert.Throws<InvalidOperationException>(() => CashCountPolicy.Demand(draft));
            draft.CountedTotalMinor = 0;
            Assert.Equal(0, CashCountPolicy.Demand(draft));
            draft.CountedTotalMinor = 17000;
            // The denominations must add up to the counted total. 3 × 5000 + 1 × 1000 = 16000,
            // which is not 17000, so Demand throws; raising the second quantity to 2 gives 15000 +
            // 2000 = 17000.
            draft.Denominations.Add(new CashDenominationCountDraft { DenominationMinor = 5000, Quantity = 3 });
            draft.Denominations.Add(new CashDenominationCountDraft { DenominationMinor = 1000, Quantity = 1 });
            Assert.Throws<InvalidOperationException>(() => CashCountPolicy.Demand(draft));
            draft.Denominations[1].Quantity = 2;
            Assert.Equal(17000, CashCountPolicy.Demand(draft));
        }

        /// <summary>
        /// IntercompanyDueTo resolves to account 2, BankCurrent to 3 and any other role to 9, so
        /// the assertions can find entry lines by account id.
        /// </summary>
        private sealed class Roles : IAccountRoleLookup
        {
            public AccountRoleResolution Resolve(string roleCode) => new AccountRoleResolution { RoleCode = roleCode, AccountId = roleCode == "IntercompanyDueTo" ? 2 : roleCode == "BankCurrent" ? 3 : 9 };
        }

        [Fact]
        public void IntercompanyRepaymentOutClearsTheDueToAndPaysFromTheBank()
        {
            // A repayment of 500 with a partner component and a bank component must debit account
            // 2 and credit account 3 by 500 each.
            var doc = new AccountingDocumentSnapshot { Id = 1, OrganizationId = 1, DocumentType = "IntercompanyRepaymentOut", Status = "Draft", CurrencyCode = "UAH", TotalMinor = 500 };
            doc.Components.Add(new AccountingDocumentComponentDraft { ComponentCode = "Partner", AmountMinor = 500, DimensionTypeCode = "IntercompanyPartner", DimensionValueStableUid = "P" });
            doc.Components.Add(new AccountingDocumentComponentDraft { ComponentCode = "Money", AmountMinor = 500, DimensionTypeCode = "BankAccount", DimensionValueStableUid = "B" });
            var entry = new IntercompanyRepaymentOutV1PostingRuleHandler().Build(new PostingBuildContext { Accounts = new Roles() }, doc);
            Assert.Equal(500, entry.Lines.Single(x => x.AccountId == 2).DebitMinor);
            Assert.Equal(500, entry.Lines.Single(x => x.AccountId == 3).CreditMinor);
        }
    }
}
