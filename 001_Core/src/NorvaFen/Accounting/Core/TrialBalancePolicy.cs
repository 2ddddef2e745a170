/*
 * Trial balance and account card report shapes, with rules over them: which ledger states count
 * toward reports, how a debit and credit pair becomes a single-sided balance, and a check that the
 * report's total pairs agree. Totals are plain settable values that the policy only reads.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class TrialBalanceRow
    {
        public long AccountId { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public long OpeningDebitMinor { get; set; }
        public long OpeningCreditMinor { get; set; }
        public long DebitTurnoverMinor { get; set; }
        public long CreditTurnoverMinor { get; set; }
        public long ClosingDebitMinor { get; set; }
        public long ClosingCreditMinor { get; set; }
    }

    public sealed class TrialBalanceReport
    {
        public long OrganizationId { get; set; }
        public DateTime FromLocal { get; set; }
        public DateTime ToLocal { get; set; }
        public long TotalOpeningDebitMinor { get; set; }
        public long TotalOpeningCreditMinor { get; set; }
        public long TotalDebitTurnoverMinor { get; set; }
        public long TotalCreditTurnoverMinor { get; set; }
        public long TotalClosingDebitMinor { get; set; }
        public long TotalClosingCreditMinor { get; set; }
        public List<TrialBalanceRow> Rows { get; set; }
            = new List<TrialBalanceRow>();
    }

    public sealed class AccountCardRow
    {
        public DateTime EntryDateLocal { get; set; }
        public long JournalEntryId { get; set; }
        public string JournalState { get; set; }
        public long AccountingDocumentId { get; set; }
        public string DocumentType { get; set; }
        public string DocumentNumber { get; set; }
        public long DebitMinor { get; set; }
        public long CreditMinor { get; set; }
        public string Memo { get; set; }
    }

    public static class LedgerReportPolicy
    {
        public static bool IsEffectiveLedgerState(string state)
        {
            // Only exact "Posted" and "Reversed" count; "Draft", null and other casing return
            // false.
            return state == "Posted" || state == "Reversed";
        }

        public static void SplitNet(
            long debit,
            long credit,
            out long debitBalance,
            out long creditBalance)
        {
            // Checked arithmetic makes a result outside the long range, such as long.MaxValue
            // minus -1, throw OverflowException instead of wrapping.
            long net = checked(debit - credit);
            // A zero net takes this branch, so equal sides give debit 0 and credit 0.
            if (net >= 0)
            {
                debitBalance = net;
                creditBalance = 0L;
            }
            else
            {
                debitBalance = 0L;
                // Negating long.MinValue also overflows: debit -1 with credit long.MaxValue gives
                // a net of long.MinValue, and this line then throws.
                creditBalance = checked(-net);
            }
        }

        /// <summary>
        /// Compares the opening, turnover and closing pairs in that order and throws at the first
        /// mismatch, so a report that is wrong in several places reports only the first.
        /// </summary>
        public static void DemandTrialBalanceBalanced(TrialBalanceReport report)
        {
            if (report == null) throw new ArgumentNullException("report");
            if (report.TotalOpeningDebitMinor != report.TotalOpeningCreditMinor)
                throw new InvalidOperationException("Trial balance opening totals do not balance.");
            if (report.TotalDebitTurnoverMinor != report.TotalCreditTurnoverMinor)
                throw new InvalidOperationException("Trial balance turnover totals do not balance.");
            if (report.TotalClosingDebitMinor != report.TotalClosingCreditMinor)
                throw new InvalidOperationException("Trial balance closing totals do not balance.");
        }
    }
}
