/*
 * Maps a financing document type and a positive amount to its signed effect on outstanding
 * principal. FinancingPrincipalPosition holds such a balance for an instrument as of a date.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class FinancingPrincipalPosition
    {
        public long InstrumentId { get; set; }
        public string Kind { get; set; }
        public string CurrencyCode { get; set; }
        public long OutstandingPrincipalMinor { get; set; }
        public DateTime AsOfDateLocal { get; set; }
    }

    public static class FinancingPrincipalPolicy
    {
        public static long DeltaFor(string type, long amount)
        {
            // Zero and negative amounts throw, so the sign comes only from the document type.
            if (amount <= 0) { throw new InvalidOperationException("Principal movement amount must be positive."); }
            // Drawdowns, disbursements and both opening balances increase principal: an amount of
            // 500 returns 500.
            if (type == "BorrowingDrawdown"
                || type == "LoanDisbursement"
                || type == "BorrowingFinancingOpeningBalance"
                || type == "LoanFinancingOpeningBalance")
            {
                return amount;
            }
            // Repayments and receipts reduce principal: an amount of 500 returns -500. Any type
            // not listed here throws.
            if (type == "BorrowingPrincipalPayment"
                || type == "LoanPrincipalReceipt")
            {
                return -amount;
            }
            throw new InvalidOperationException("Document is not a financing principal movement.");
        }
    }
}
