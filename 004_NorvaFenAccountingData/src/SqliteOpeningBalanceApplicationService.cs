/*
 * Applies an opening-balance batch. It posts the batch's linked documents, projects counterparty
 * settlement evidence, and then demands an Applied batch status and a matching reconciliation run.
 * The injected collaborators do the work; this class orders the calls and checks their outcomes.
 * Any failure is recorded on the batch through RefreshStatus before the exception is rethrown.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteOpeningBalanceApplicationService
    {
        private readonly SqliteOpeningBalanceBatchService _batches;
        private readonly SqliteAccountingPostingService _posting;
        private readonly IAccountingDocumentRepository _documents;
        private readonly SqliteCounterpartySettlementProjectionService _settlements;
        private readonly SqliteOpeningBalanceReconciliationService _reconciliation;
        public SqliteOpeningBalanceApplicationService(
            SqliteOpeningBalanceBatchService batches,
            SqliteAccountingPostingService posting,
            IAccountingDocumentRepository documents,
            SqliteCounterpartySettlementProjectionService settlements,
            SqliteOpeningBalanceReconciliationService reconciliation)
        {
            _batches = batches ?? throw new ArgumentNullException(nameof(batches));
            _posting = posting ?? throw new ArgumentNullException(nameof(posting));
            _documents = documents ?? throw new ArgumentNullException(nameof(documents));
            _settlements = settlements ?? throw new ArgumentNullException(nameof(settlements));
            _reconciliation = reconciliation ?? throw new ArgumentNullException(nameof(reconciliation));
        }

        /// <summary>
        /// Steps run in a fixed order: the external-business check, resuming the batch,
        /// per-document posting and projection, then the Applied check and reconciliation. Draft
        /// documents are posted and reread, while documents already Posted are left alone. A
        /// repeated call after a partial failure therefore counts only the documents it posts
        /// itself.
        /// </summary>
        public OpeningBalanceApplyResult Apply(long batchId, long? userId, DateTime utcNow)
        {
            int postedCount = 0;
            int evidenceCount = 0;
            try
            {
                _batches.EnsureNoExternalPostedBusiness(batchId);
                var batch = _batches.Resume(batchId, userId, utcNow);
                if (batch.Status == "Cancelled") throw new InvalidOperationException("Cancelled opening-balance batch cannot be applied.");
                foreach (var document in batch.Documents)
                {
                    if (!document.AccountingDocumentId.HasValue) throw new InvalidOperationException("Opening-balance document link is missing.");
                    var source = _documents.Get(document.AccountingDocumentId.Value);
                    if (source.Status == "Draft")
                    {
                        _posting.Post(source.Id, userId, utcNow);
                        postedCount++;
                        source = _documents.Get(source.Id);
                    }
                    // A document whose starting status is neither Draft nor Posted stops the whole
                    // apply here.
                    if (source.Status != "Posted") throw new InvalidOperationException("Opening-balance document is not Draft/Posted: " + source.Status + ".");
                    // Only documents whose role is exactly Counterparty get settlement
                    // projections, and both projection counts add to SettlementEvidenceCount.
                    if (string.Equals(document.Role, "Counterparty", StringComparison.Ordinal))
                    {
                        evidenceCount += _settlements.ProjectObligations(source.Id, utcNow);
                        evidenceCount += _settlements.ProjectSources(source.Id, utcNow);
                    }
                    // Status is refreshed with no error after each document, so the batch status
                    // reflects every processed document before the Applied check below.
                    _batches.RefreshStatus(batchId, null, userId, utcNow);
                }
                var applied = _batches.Get(batchId);
                if (applied.Status != "Applied") throw new InvalidOperationException("Opening-balance batch did not reach Applied state.");
                var reconciliation = _reconciliation.Run(batchId, userId, utcNow);
                // A non-Match reconciliation fails the apply, even though the posting and
                // projection calls above have already run.
                if (reconciliation.Status != "Match") throw new InvalidOperationException("Opening-balance reconciliation did not match posted journal/subledgers.");
                return new OpeningBalanceApplyResult
                {
                    BatchId = batchId,
                    Status = applied.Status,
                    PostedDocumentCount = postedCount,
                    SettlementEvidenceCount = evidenceCount,
                    ReconciliationRunId = reconciliation.RunId,
                    ReconciliationStatus = reconciliation.Status,
                    Message = "Financial and stock opening balances are applied and reconciled."
                };
            }
            catch (Exception ex)
            {
                // The failure message is stored on the batch status, and the bare throw then
                // passes the original exception on to the caller.
                _batches.RefreshStatus(batchId, ex.Message, userId, utcNow);
                throw;
            }
        }
    }
}
