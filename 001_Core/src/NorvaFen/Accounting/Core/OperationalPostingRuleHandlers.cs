/*
 * Posting rule handlers that each turn a draft accounting document snapshot into a balanced
 * journal entry draft, and each expose a HandlerKey constant. The OpeningBalance and
 * ManualOperation handlers copy the document's direct lines one to one, with currency and
 * dimensions. The other-income and other-expense handlers both delegate to MoneyResultPosting.
 * That class builds a two-line entry between a money account and a result account, both resolved
 * by role through the context. Every handler ends by asking AccountingInvariantPolicy to confirm
 * that the lines balance.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class OpeningBalanceV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "OpeningBalanceV1";
        public string HandlerKey { get { return Key; } }
        /// <summary>
        /// Accepts only Draft OpeningBalance documents, such as those planned by
        /// OpeningBalanceImportPlanningService. It maps every direct line unchanged, so any
        /// balancing line must already be in the document.
        /// </summary>
        public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (document == null) throw new ArgumentNullException("document");
            if (document.DocumentType != "OpeningBalance" || document.Status != "Draft") throw new InvalidOperationException("OpeningBalanceV1 requires Draft OpeningBalance.");
            // Two lines is the minimum for one debit and one credit. The entry date is the
            // accounting date, not the document date.
            if (document.DirectLines.Count < 2) throw new InvalidOperationException("Opening balance requires at least two direct posting lines.");
            var entry = new JournalEntryDraft { AccountingDocumentId = document.Id, OrganizationId = document.OrganizationId, EntryDateLocal = document.AccountingDateLocal };
            foreach (var line in document.DirectLines)
            {
                var mapped = new JournalEntryLineDraft { AccountId = line.AccountId, DebitMinor = line.DebitMinor, CreditMinor = line.CreditMinor, CurrencyCode = document.CurrencyCode, Memo = line.Memo };
                // Dimensions are copied pair by pair into the mapped line's own collection.
                foreach (var dimension in line.Dimensions) mapped.Dimensions.Add(dimension.Key, dimension.Value);
                entry.Lines.Add(mapped);
            }
            // Balance is checked after mapping, so an unbalanced draft throws here instead of
            // yielding an entry.
            AccountingInvariantPolicy.DemandBalanced(entry.Lines);
            return entry;
        }
    }

    public sealed class ManualOperationV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "ManualOperationV1";
        public string HandlerKey { get { return Key; } }
        /// <summary>
        /// Same mapping as the opening-balance handler; only the required document type and the
        /// messages differ.
        /// </summary>
        public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (document == null) throw new ArgumentNullException("document");
            if (document.DocumentType != "ManualOperation" || document.Status != "Draft") throw new InvalidOperationException("ManualOperationV1 requires Draft ManualOperation.");
            if (document.DirectLines.Count < 2) throw new InvalidOperationException("ManualOperation requires at least two direct posting lines.");
            var entry = new JournalEntryDraft { AccountingDocumentId = document.Id, OrganizationId = document.OrganizationId, EntryDateLocal = document.AccountingDateLocal };
            foreach (var line in document.DirectLines)
            {
                var mapped = new JournalEntryLineDraft { AccountId = line.AccountId, DebitMinor = line.DebitMinor, CreditMinor = line.CreditMinor, CurrencyCode = document.CurrencyCode, Memo = line.Memo };
                foreach (var dimension in line.Dimensions) mapped.Dimensions.Add(dimension.Key, dimension.Value);
                entry.Lines.Add(mapped);
            }
            AccountingInvariantPolicy.DemandBalanced(entry.Lines);
            return entry;
        }
    }

    public sealed class OtherIncomeV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "OtherIncomeV1";
        public string HandlerKey { get { return Key; } }
        public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document)
        {
            // The expected document type and the result account role are both OtherIncome, and
            // true selects the income direction.
            return MoneyResultPosting.Build(context, document, "OtherIncome", "OtherIncome", true);
        }
    }

    public sealed class OtherExpenseV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "OtherExpenseV1";
        public string HandlerKey { get { return Key; } }
        public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document)
        {
            // false selects the expense direction, with OtherExpense as both the document type and
            // the result role.
            return MoneyResultPosting.Build(context, document, "OtherExpense", "OtherExpense", false);
        }
    }

    internal static class MoneyResultPosting
    {
        /// <summary>
        /// Builds exactly two lines from a single payment. Cash maps to the RetailCash role with a
        /// CashAccount dimension, BankTransfer maps to BankCurrent with BankAccount, and any other
        /// type throws. The payment must equal the document total and carry the matching dimension
        /// type with a non-blank value UID.
        /// </summary>
        public static JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document, string expectedDocumentType, string resultRole, bool isIncome)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (document == null) throw new ArgumentNullException("document");
            if (document.DocumentType != expectedDocumentType || document.Status != "Draft" || document.TotalMinor <= 0L) throw new InvalidOperationException(expectedDocumentType + " requires positive Draft document.");
            if (document.Payments.Count != 1) throw new InvalidOperationException(expectedDocumentType + " requires one explicit money account.");
            var payment = document.Payments[0];
            string role; string dimension;
            if (payment.PaymentType == "Cash") { role = "RetailCash"; dimension = "CashAccount"; }
            else if (payment.PaymentType == "BankTransfer") { role = "BankCurrent"; dimension = "BankAccount"; }
            else throw new InvalidOperationException(expectedDocumentType + " payment type is not supported: " + (payment.PaymentType ?? "<null>") + ".");
            if (payment.AmountMinor != document.TotalMinor || payment.DimensionTypeCode != dimension || string.IsNullOrWhiteSpace(payment.DimensionValueStableUid))
                throw new InvalidOperationException(expectedDocumentType + " money source identity/amount is invalid.");
            var moneyLine = new JournalEntryLineDraft
            {
                AccountId = context.Accounts.Resolve(role).AccountId,
                CurrencyCode = document.CurrencyCode,
                Memo = expectedDocumentType + " money"
            };
            var resultLine = new JournalEntryLineDraft
            {
                AccountId = context.Accounts.Resolve(resultRole).AccountId,
                CurrencyCode = document.CurrencyCode,
                Memo = expectedDocumentType
            };
            // Income debits money and credits the result account, and expense reverses this. For
            // example, OtherIncome of 2500 paid in cash gives debit RetailCash 2500 and credit
            // OtherIncome 2500.
            if (isIncome)
            {
                moneyLine.DebitMinor = document.TotalMinor;
                resultLine.CreditMinor = document.TotalMinor;
            }
            else
            {
                resultLine.DebitMinor = document.TotalMinor;
                moneyLine.CreditMinor = document.TotalMinor;
            }
            moneyLine.Dimensions.Add(dimension, payment.DimensionValueStableUid.Trim());
            // The counterparty dimension goes only on the result line, and only when both the id
            // and the stable UID are present.
            if (document.CounterpartyId.HasValue && !string.IsNullOrWhiteSpace(document.CounterpartyStableUid))
                resultLine.Dimensions.Add("Counterparty", document.CounterpartyStableUid.Trim());
            var result = new JournalEntryDraft
            {
                AccountingDocumentId = document.Id,
                OrganizationId = document.OrganizationId,
                EntryDateLocal = document.AccountingDateLocal,
                Lines = { moneyLine, resultLine }
            };
            AccountingInvariantPolicy.DemandBalanced(result.Lines);
            return result;
        }
    }
}
