/*
 * Defines read models for opening-balance batches: the batch with its lines, documents and events,
 * list rows, and apply, reconciliation and recovery results. It also defines a status policy.
 * OpeningBalanceBatchStatusPolicy derives a batch status only from its documents' states. No
 * documents gives Creating, all Posted gives Applied and all Draft gives Prepared. A mix of only
 * Draft and Posted gives PartiallyPosted, and anything else gives NeedsReview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace NorvaFen.Accounting.Core
{
    public sealed class OpeningBalanceBatchDocumentSnapshot
    {
        public long Id { get; set; }
        public string Role { get; set; }
        public string GroupKey { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Null when no accounting document is linked.
        /// </summary>
        public long? AccountingDocumentId { get; set; }
        public string DocumentNumber { get; set; }
        public string DocumentType { get; set; }
        public string DocumentStatus { get; set; }
    }

    public sealed class OpeningBalanceBatchEventSnapshot
    {
        public long Id { get; set; }
        public int EventNo { get; set; }
        public string EventKind { get; set; }
        public string PreviousState { get; set; }
        public string NewState { get; set; }
        public string Message { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }

    public sealed class OpeningBalanceBatchSnapshot
    {
        public long Id { get; set; }
        public Guid StableUid { get; set; }
        public long OrganizationId { get; set; }
        public DateTime AsOfDateLocal { get; set; }
        public string CurrencyCode { get; set; }
        public string Status { get; set; }
        public string Memo { get; set; }
        public long EnteredDebitMinor { get; set; }
        public long EnteredCreditMinor { get; set; }
        public long InventoryTotalMinor { get; set; }
        public long BalancingDebitMinor { get; set; }
        public long BalancingCreditMinor { get; set; }
        public string PlanSha256 { get; set; }
        public string LastError { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? AppliedAtUtc { get; set; }
        public List<OpeningBalanceFinancialInput> FinancialLines { get; private set; } = new List<OpeningBalanceFinancialInput>();
        public List<OpeningBalanceStockInput> StockLines { get; private set; } = new List<OpeningBalanceStockInput>();
        public List<OpeningBalanceBatchDocumentSnapshot> Documents { get; private set; } = new List<OpeningBalanceBatchDocumentSnapshot>();
        public List<OpeningBalanceBatchEventSnapshot> Events { get; private set; } = new List<OpeningBalanceBatchEventSnapshot>();
    }

    public sealed class OpeningBalanceBatchListRow
    {
        public long Id { get; set; }
        public DateTime AsOfDateLocal { get; set; }
        public string Status { get; set; }
        public int FinancialLineCount { get; set; }
        public int StockLineCount { get; set; }
        public int DocumentCount { get; set; }
        public long InventoryTotalMinor { get; set; }
        public string PlanSha256 { get; set; }
        public string LastError { get; set; }
    }

    public sealed class OpeningBalanceApplyResult
    {
        public long BatchId { get; set; }
        public string Status { get; set; }
        public int PostedDocumentCount { get; set; }
        public int SettlementEvidenceCount { get; set; }
        public long ReconciliationRunId { get; set; }
        public string ReconciliationStatus { get; set; }
        public string Message { get; set; }
    }

    public sealed class OpeningBalanceReconciliationResult
    {
        public long RunId { get; set; }
        public long BatchId { get; set; }
        public string Status { get; set; }
        public int ExpectedDocumentCount { get; set; }
        public int PostedDocumentCount { get; set; }
        /// <summary>
        /// Expected and actual values sit side by side for journal debits, journal credits, stock
        /// quantity and stock cost, so a mismatch shows which total diverged.
        /// </summary>
        public long ExpectedJournalDebitMinor { get; set; }
        public long ActualJournalDebitMinor { get; set; }
        public long ExpectedJournalCreditMinor { get; set; }
        public long ActualJournalCreditMinor { get; set; }
        /// <summary>
        /// Quantities are whole microunits, so a decimal quantity of 1.5 is stored as 1500000.
        /// </summary>
        public long ExpectedStockQuantityMicrounits { get; set; }
        public long ActualStockQuantityMicrounits { get; set; }
        public long ExpectedStockCostMinor { get; set; }
        public long ActualStockCostMinor { get; set; }
        public int SettlementEvidenceGapCount { get; set; }
    }

    public sealed class OpeningBalanceRecoveryItem
    {
        public long BatchId { get; set; }
        public bool Recovered { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }

    public sealed class OpeningBalanceRecoveryReport
    {
        /// <summary>
        /// The private setter and initial list mean callers add items rather than replacing the
        /// list.
        /// </summary>
        public List<OpeningBalanceRecoveryItem> Items { get; private set; } = new List<OpeningBalanceRecoveryItem>();
    }

    public static class OpeningBalanceBatchStatusPolicy
    {
        public static string Resolve(IEnumerable<string> documentStates)
        {
            // Null input is treated as an empty sequence, and ToList materializes it once so the
            // later counts do not re-enumerate it.
            var states = (documentStates ?? Array.Empty<string>()).ToList();
            // Checked first because with zero states the all-Posted test below would also succeed,
            // since 0 equals 0.
            if (states.Count == 0) return "Creating";
            // Matching is exact and case-sensitive; null, or a state such as "posted", counts as
            // neither Draft nor Posted.
            int draft = states.Count(x => x == "Draft");
            int posted = states.Count(x => x == "Posted");
            if (posted == states.Count) return "Applied";
            if (draft == states.Count) return "Prepared";
            // Example: [Draft, Posted, Posted] has draft 1 + posted 2 = 3, which equals Count, so
            // the result is PartiallyPosted; [Draft, Voided] has 1 + 0 ≠ 2.
            if (draft + posted == states.Count) return "PartiallyPosted";
            // A single state other than Draft or Posted yields NeedsReview, however many documents
            // are posted.
            return "NeedsReview";
        }
    }
}
