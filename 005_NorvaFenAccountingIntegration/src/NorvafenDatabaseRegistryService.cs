/*
 * Declares the result and summary types for registering, importing and processing source
 * databases, plus source counterparty rows with their accounting mapping. Each of these types that
 * holds a list creates that list empty in its constructor.
 */
using System.Collections.Generic;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Integration
{
    public sealed class NorvafenDatabaseRegistrationResult
    {
        public long ConnectionId { get; set; }
        public bool Inserted { get; set; }
        public bool ReboundExistingSource { get; set; }
        public NorvafenDatabaseProbeResult Probe { get; set; }
    }

    public sealed class NorvafenDatabaseSourceSummary
    {
        public long ConnectionId { get; set; }
        public string DisplayName { get; set; }
        public string DatabasePath { get; set; }
        public long PostedSales { get; set; }
        public long PostedReturns { get; set; }
        public long PostedPurchaseSessions { get; set; }
        public long SupplierPayments { get; set; }
        public long CustomerDebtPayments { get; set; }
        public long ManualCashMovements { get; set; }
        public long OutboxMaxId { get; set; }
        /// <summary>
        /// Warnings starts empty.
        /// </summary>
        public IList<string> Warnings { get; set; }

        public NorvafenDatabaseSourceSummary()
        {
            Warnings = new List<string>();
        }
    }

    /// <summary>
    /// Result of importing one batch. Its cursors and counts must satisfy the checks in
    /// NorvafenAutomaticImport, or the automatic run stops.
    /// </summary>
    public sealed class NorvafenDatabaseImportBatchResult
    {
        /// <summary>
        /// WaitingForSource lets a batch make no progress without failing the automatic run. The
        /// loop then waits the poll interval between batches and counts the time toward its idle
        /// limit.
        /// </summary>
        public bool WaitingForSource { get; set; }
        public long ConnectionId { get; set; }
        public long CursorBefore { get; set; }
        /// <summary>
        /// CursorAfter may equal CursorBefore but must not be lower, and it must not exceed
        /// SourceOutboxMaxId.
        /// </summary>
        public long CursorAfter { get; set; }
        public long SourceOutboxMaxId { get; set; }
        /// <summary>
        /// ReadCount must equal ReceivedCount + DuplicateCount + SkippedCount, e.g. 12 = 9 + 2 + 1,
        /// and all four must be non-negative.
        /// </summary>
        public int ReadCount { get; set; }
        public int ReceivedCount { get; set; }
        public int DuplicateCount { get; set; }
        public int SkippedCount { get; set; }
        /// <summary>
        /// Ends an automatic run only when WaitingForSource is false and the cursor has reached the
        /// highest outbox id seen.
        /// </summary>
        public bool ReachedEnd { get; set; }
        public IList<long> InboxIds { get; set; }
        public IList<string> Warnings { get; set; }

        public NorvafenDatabaseImportBatchResult()
        {
            InboxIds = new List<long>();
            Warnings = new List<string>();
        }
    }

    public sealed class NorvafenDatabaseProcessBatchResult
    {
        public long ConnectionId { get; set; }
        public int ConsideredCount { get; set; }
        public int AppliedCount { get; set; }
        public int NeedsReviewCount { get; set; }
        /// <summary>
        /// Messages starts empty.
        /// </summary>
        public IList<string> Messages { get; set; }

        public NorvafenDatabaseProcessBatchResult()
        {
            Messages = new List<string>();
        }
    }

    public sealed class NorvafenSourceCounterpartyRow
    {
        public string SourceEntityType { get; set; }
        public long SourceEntityId { get; set; }
        public string DisplayName { get; set; }
        public string TaxId { get; set; }
        public bool IsActive { get; set; }
        public long? CounterpartyId { get; set; }
        public string CounterpartyName { get; set; }
        /// <summary>
        /// IsMapped is true whenever CounterpartyId has a value, whatever CounterpartyName holds.
        /// </summary>
        public bool IsMapped { get { return CounterpartyId.HasValue; } }
    }
}
