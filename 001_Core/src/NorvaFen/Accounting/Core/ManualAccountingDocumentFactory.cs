/*
 * Builds manually entered accounting document drafts: balanced multi-line manual operations, other
 * income or expense paid through one cash or bank account, and transfers between two such
 * accounts. Each public builder validates its own inputs and gets a base draft from NewDocument,
 * which checks organization and date and normalizes currency and memo. It then fills lines,
 * payments or components, and finishes with AccountingDocumentPolicy.DemandValidDraft. Errors are
 * thrown with Ukrainian messages.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public static class ManualAccountingDocumentFactory
    {
        public static AccountingDocumentDraft ManualOperation(long organizationId, DateTime dateLocal,
            string currencyCode, string memo, IEnumerable<AccountingDirectPostingLineDraft> lines)
        {
            if (organizationId <= 0) throw new InvalidOperationException("Організація є обов’язковою.");
            if (lines == null) throw new ArgumentNullException("lines");
            // The base draft is created before the lines are read, so a bad date or currency fails
            // before any line is checked.
            var document = NewDocument(organizationId, "ManualOperation", dateLocal, currencyCode, memo);
            long debit = 0, credit = 0;
            foreach (var source in lines)
            {
                if (source == null) throw new InvalidOperationException("Ручна операція містить порожній рядок.");
                // Each input line is copied along with its dimensions, so the draft holds its own
                // line objects rather than the caller's.
                var copy = new AccountingDirectPostingLineDraft
                {
                    AccountId = source.AccountId,
                    DebitMinor = source.DebitMinor,
                    CreditMinor = source.CreditMinor,
                    Memo = source.Memo
                };
                foreach (var dimension in source.Dimensions) copy.Dimensions.Add(dimension.Key, dimension.Value);
                document.DirectLines.Add(copy);
                // Sums use checked arithmetic, so overflowing totals throw OverflowException.
                debit = checked(debit + copy.DebitMinor);
                credit = checked(credit + copy.CreditMinor);
            }
            if (document.DirectLines.Count < 2)
                throw new InvalidOperationException("Ручна операція повинна містити щонайменше два рядки.");
            if (debit <= 0 || debit != credit)
                throw new InvalidOperationException("Ручна операція має бути збалансована: дебет повинен дорівнювати кредиту і бути більшим за нуль.");
            document.TotalMinor = debit;
            AccountingDocumentPolicy.DemandValidDraft(document);
            return document;
        }

        public static AccountingDocumentDraft OtherResult(long organizationId, DateTime dateLocal,
            bool income, long amountMinor, string moneyKind, string moneyAnalyticStableUid,
            string currencyCode, long? counterpartyId, string memo)
        {
            // Checks run in this order: amount, counterparty, money account, then organization,
            // date and currency inside NewDocument.
            if (amountMinor <= 0) throw new InvalidOperationException("Сума повинна бути більшою за нуль.");
            if (counterpartyId.HasValue && counterpartyId.Value <= 0) throw new InvalidOperationException("Некоректний контрагент.");
            string paymentType;
            string dimensionType;
            // Maps the money kind to a payment type and a dimension type. It also ensures the uid
            // is non-blank before it is trimmed below.
            DemandMoneyIdentity(moneyKind, moneyAnalyticStableUid, out paymentType, out dimensionType);
            // The income flag alone picks between 'OtherIncome' and 'OtherExpense'; the amount
            // stays positive in both cases.
            var document = NewDocument(organizationId, income ? "OtherIncome" : "OtherExpense",
                dateLocal, currencyCode, memo);
            document.TotalMinor = amountMinor;
            document.CounterpartyId = counterpartyId;
            // A single payment carries the full amount and the trimmed account uid. Its memo is
            // the raw argument, while the document memo is trimmed or null.
            document.Payments.Add(new AccountingDocumentPaymentDraft
            {
                PaymentType = paymentType,
                AmountMinor = amountMinor,
                DimensionTypeCode = dimensionType,
                DimensionValueStableUid = moneyAnalyticStableUid.Trim(),
                Memo = memo
            });
            AccountingDocumentPolicy.DemandValidDraft(document);
            return document;
        }

        public static AccountingDocumentDraft Transfer(long organizationId, DateTime dateLocal,
            long amountMinor, string sourceKind, string sourceAnalyticStableUid,
            string targetKind, string targetAnalyticStableUid, string currencyCode, string memo)
        {
            if (amountMinor <= 0) throw new InvalidOperationException("Сума переказу повинна бути більшою за нуль.");
            string sourceType, sourceDimension, targetType, targetDimension;
            DemandMoneyIdentity(sourceKind, sourceAnalyticStableUid, out sourceType, out sourceDimension);
            DemandMoneyIdentity(targetKind, targetAnalyticStableUid, out targetType, out targetDimension);
            // Uids are compared trimmed and case-insensitively, so the same account spelled in a
            // different case is still rejected.
            if (string.Equals(sourceAnalyticStableUid.Trim(), targetAnalyticStableUid.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Рахунки-джерело і призначення повинні відрізнятися.");
            string typeCode;
            // Cash to cash and bank to bank get their own types; any mixed pair, in either
            // direction, becomes 'CashBankTransfer'.
            if (sourceKind == "Cash" && targetKind == "Cash") typeCode = "CashTransfer";
            else if (sourceKind == "Bank" && targetKind == "Bank") typeCode = "BankTransfer";
            else typeCode = "CashBankTransfer";
            var document = NewDocument(organizationId, typeCode, dateLocal, currencyCode, memo);
            document.TotalMinor = amountMinor;
            // Both components carry the same full amount and differ only in code, dimension and
            // uid.
            document.Components.Add(new AccountingDocumentComponentDraft
            {
                ComponentCode = "Source",
                AmountMinor = amountMinor,
                DimensionTypeCode = sourceDimension,
                DimensionValueStableUid = sourceAnalyticStableUid.Trim(),
                Memo = "Рахунок-джерело"
            });
            document.Components.Add(new AccountingDocumentComponentDraft
            {
                ComponentCode = "Target",
                AmountMinor = amountMinor,
                DimensionTypeCode = targetDimension,
                DimensionValueStableUid = targetAnalyticStableUid.Trim(),
                Memo = "Рахунок-призначення"
            });
            AccountingDocumentPolicy.DemandValidDraft(document);
            return document;
        }

        /// <summary>
        /// Returns true for exactly the six type codes that ManualOperation, OtherResult and
        /// Transfer can assign, compared case-sensitively.
        /// </summary>
        public static bool IsEditableManualType(string documentType)
        {
            return documentType == "ManualOperation" || documentType == "OtherIncome"
                || documentType == "OtherExpense" || documentType == "CashTransfer"
                || documentType == "BankTransfer" || documentType == "CashBankTransfer";
        }

        private static AccountingDocumentDraft NewDocument(long organizationId, string type,
            DateTime dateLocal, string currencyCode, string memo)
        {
            if (organizationId <= 0) throw new InvalidOperationException("Організація є обов’язковою.");
            if (dateLocal == default(DateTime)) throw new InvalidOperationException("Дата документа є обов’язковою.");
            // Document and accounting dates are the same value with Unspecified kind, and a blank
            // memo is stored as null rather than as whitespace.
            return new AccountingDocumentDraft
            {
                OrganizationId = organizationId,
                DocumentType = type,
                DocumentDateLocal = DateTime.SpecifyKind(dateLocal, DateTimeKind.Unspecified),
                AccountingDateLocal = DateTime.SpecifyKind(dateLocal, DateTimeKind.Unspecified),
                CurrencyCode = BusinessDirectoryPolicy.DemandCurrency(currencyCode),
                SourceKind = "Manual",
                Memo = string.IsNullOrWhiteSpace(memo) ? null : memo.Trim()
            };
        }

        private static void DemandMoneyIdentity(string kind, string uid, out string paymentType,
            out string dimensionType)
        {
            // The uid is checked before the kind. The kind must be exactly 'Cash' or 'Bank', which
            // map to Cash/CashAccount and BankTransfer/BankAccount.
            if (string.IsNullOrWhiteSpace(uid)) throw new InvalidOperationException("Не вибрано грошовий рахунок.");
            if (kind == "Cash") { paymentType = "Cash"; dimensionType = "CashAccount"; return; }
            if (kind == "Bank") { paymentType = "BankTransfer"; dimensionType = "BankAccount"; return; }
            throw new InvalidOperationException("Підтримуються лише активні каси та банківські рахунки.");
        }
    }
}
