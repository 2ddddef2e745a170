/*
 * Prepares and freezes the fiscal payloads of every fiscal job in a saga, recording a per-job
 * outcome in a post-commit run. Jobs are handled one by one in JobId order. Already frozen jobs
 * are recorded as they are, blocked jobs are recorded with their error, and the rest are prepared,
 * frozen and rechecked. Any exception marks only that job for review, so the loop continues. The
 * batch result is always re-read from the run repository.
 */
using System;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class PrroFiscalPostCommitPreparationService
    {
        private readonly PrroPaymentFiscalSagaRepository _sagas = new PrroPaymentFiscalSagaRepository();
        private readonly PrroFiscalPostCommitRepository _runs = new PrroFiscalPostCommitRepository();
        private readonly PrroFiscalDataRepository _data = new PrroFiscalDataRepository();
        private readonly PrroFiscalPayloadPreparationService _payload = new PrroFiscalPayloadPreparationService();

        public PrroFiscalPreparationBatchResult PrepareSaga(long sagaId)
        {
            if (sagaId <= 0) throw new ArgumentOutOfRangeException(nameof(sagaId));
            var snapshot = _sagas.GetSnapshot(sagaId);
            // Only links whose JobKind is exactly "Fiscal" take part. The JobId order fixes the
            // processing sequence.
            var links = snapshot.Links.Where(x => x.JobKind == "Fiscal").OrderBy(x => x.JobId).ToList();
            // The run is started with the job count before any work. With zero jobs the method
            // returns without calling Finish.
            _runs.Begin(sagaId, snapshot.Saga.StoreId, snapshot.Saga.OperationType, snapshot.Saga.SourceDocumentId, links.Count);
            if (links.Count == 0) return Read(sagaId);
            foreach (var link in links)
            {
                try
                {
                    var existing=_data.GetSnapshotForJob(link.JobId);
                    // A frozen payload is never prepared again. It is recorded as frozen only if
                    // it carries a hash; otherwise the throw turns it into NeedsReview.
                    if(existing!=null&&string.Equals(existing.Status,"Frozen",StringComparison.Ordinal)){ if(string.IsNullOrWhiteSpace(existing.CanonicalSha256)) throw new InvalidOperationException("Frozen payload не має canonical SHA-256."); _runs.RecordJob(sagaId,link.JobId,existing.Id,existing.CanonicalSha256,"Frozen",null);continue;}
                    var preparation = _payload.PrepareJob(link.JobId);
                    if (!preparation.IsValid)
                    {
                        // The snapshot's LastError is preferred over the result message, and both
                        // go through Safe for null and length handling.
                        _runs.RecordJob(sagaId, link.JobId, preparation.Snapshot?.Id, preparation.Snapshot?.CanonicalSha256, "Blocked",
                            Safe(preparation.Snapshot?.LastError ?? preparation.Message));
                        continue;
                    }
                    // FreezePreparedJob prepares the job again, so the hash taken here is compared
                    // with the one stored after freezing. Any difference, a missing snapshot, or a
                    // status other than Frozen sends the job to NeedsReview instead of recording
                    // it frozen.
                    var prepared=preparation.Snapshot.CanonicalSha256; if(string.IsNullOrWhiteSpace(prepared)) throw new InvalidOperationException("Prepared payload не має canonical SHA-256."); _payload.FreezePreparedJob(link.JobId); var frozen=_data.GetSnapshotForJob(link.JobId)??throw new InvalidOperationException("Payload зник після freeze."); if(!string.Equals(frozen.Status,"Frozen",StringComparison.Ordinal)) throw new InvalidOperationException("Payload не перейшов у Frozen."); if(!string.Equals(prepared,frozen.CanonicalSha256,StringComparison.Ordinal)) throw new InvalidOperationException("Canonical SHA-256 змінився між Prepare і Freeze. Автоматичне виконання заборонено."); _runs.RecordJob(sagaId,link.JobId,frozen.Id,frozen.CanonicalSha256,"Frozen",null);
                }
                catch (Exception exception)
                {
                    // Snapshot id and hash are not recorded for failed jobs.
                    _runs.RecordJob(sagaId, link.JobId, null, null, "NeedsReview", Safe(exception.Message));
                }
            }
            _runs.Finish(sagaId);
            return Read(sagaId);
        }
        public PrroFiscalPreparationBatchResult Get(long sagaId) { return Read(sagaId); }
        private PrroFiscalPreparationBatchResult Read(long sagaId)
        {
            return new PrroFiscalPreparationBatchResult { Run = _runs.GetRun(sagaId), Jobs = _runs.GetJobs(sagaId) };
        }
        /// <summary>
        /// Null becomes a fixed fallback message. Longer text is cut to its first 1000 characters,
        /// so a 1500-character error keeps characters 0 to 999.
        /// </summary>
        private static string Safe(string value)
        {
            value = value ?? "Невідома помилка fiscal preparation.";
            return value.Length <= 1000 ? value : value.Substring(0, 1000);
        }
    }
}
