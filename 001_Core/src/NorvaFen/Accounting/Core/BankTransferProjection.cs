/*
 * Turns one bank statement line into a BankTransfer document between the line's bank account and a
 * second bank account given by stable uid. Both components carry the full line amount, and
 * AccountingDocumentPolicy.DemandValidDraft checks the draft before it is returned.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Creates a validated internal-bank-transfer document.
    /// </summary>
    public static class BankTransferProjection
    {
        public static AccountingDocumentDraft Build(BankStatementLineSnapshot line, string otherBankStableUid)
        {
            // Rejects a null line, a blank uid on either side, or a transfer from an account to
            // itself. The BankTransferV1 handler needs two distinct bank analytics.
            if (line == null || string.IsNullOrWhiteSpace(line.BankAccountStableUid)
                || string.IsNullOrWhiteSpace(otherBankStableUid)
                || line.BankAccountStableUid == otherBankStableUid)
            {
                throw new InvalidOperationException("Internal bank transfer identities are invalid.");
            }

            // Only the exact value 'Expense' makes this line's account the source; any other
            // direction makes it the target. For example, a line on A with Expense and other
            // account B gives Source A and Target B, while Income gives Source B and Target A.
            string sourceUid = line.Direction == "Expense" ? line.BankAccountStableUid : otherBankStableUid;
            string targetUid = line.Direction == "Expense" ? otherBankStableUid : line.BankAccountStableUid;
            AccountingDocumentDraft d = new AccountingDocumentDraft
            {
                OrganizationId = line.OrganizationId,
                DocumentType = "BankTransfer",
                DocumentDateLocal = line.TransactionDateLocal,
                AccountingDateLocal = line.TransactionDateLocal,
                CurrencyCode = line.CurrencyCode,
                TotalMinor = line.AmountMinor,
                SourceKind = "Import",
                Memo = "Own-account transfer from bank statement #" + line.ImportId + "/" + line.RowNo
            };
            d.Components.Add(new AccountingDocumentComponentDraft { ComponentCode = "Source", AmountMinor = line.AmountMinor, DimensionTypeCode = "BankAccount", DimensionValueStableUid = sourceUid });
            d.Components.Add(new AccountingDocumentComponentDraft { ComponentCode = "Target", AmountMinor = line.AmountMinor, DimensionTypeCode = "BankAccount", DimensionValueStableUid = targetUid });
            AccountingDocumentPolicy.DemandValidDraft(d);
            return d;
        }
    }
}
