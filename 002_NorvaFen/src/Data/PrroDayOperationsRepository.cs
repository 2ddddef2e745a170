/*
 * Builds a per-fiscal-profile status summary for one store's PRRO working day. GetProfiles takes
 * each profile's shift and active service job from the execution readiness repository and maps
 * them into PrroDayProfileRow objects. It then opens one SQLite connection and fills each row with
 * twelve counters from a single aggregate query. Schema checks on five repositories run before any
 * reading. Rows come back in the order the execution repository returns them.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    public sealed class PrroDayOperationsRepository
    {
        /// <summary>
        /// Shared by EnsurePrerequisites, for its schema check, and by GetProfiles, for the profile
        /// list.
        /// </summary>
        private readonly PrroExecutionReadinessRepository _execution = new PrroExecutionReadinessRepository();

        public List<PrroDayProfileRow> GetProfiles(long storeId)
        {
            // Zero or negative store ids throw here, before any schema work or database access.
            if (storeId <= 0)
                throw new ArgumentOutOfRangeException(nameof(storeId));

            EnsurePrerequisites();

            // When a profile has no active service job, ActiveServiceJobId is null and the
            // operation and status are empty strings rather than null.
            var rows = _execution.GetProfiles(storeId)
                .Select(x => new PrroDayProfileRow
                {
                    StoreId = storeId,
                    FiscalProfileId = x.Shift.FiscalProfileId,
                    FiscalProfileName = x.Shift.FiscalProfileName,
                    FiscalNumber = x.Shift.FiscalNumber,
                    LegalEntityId = x.Shift.LegalEntityId,
                    LegalEntityName = x.Shift.LegalEntityName,
                    ShiftStatus = x.Shift.Status,
                    OpenedAt = x.Shift.OpenedAt,
                    LastXReportAt = x.Shift.LastXReportAt,
                    ActiveServiceJobId = x.ServiceJob == null ? default(long?) : x.ServiceJob.Id,
                    ActiveServiceOperation = x.ServiceJob == null ? string.Empty : x.ServiceJob.OperationType,
                    ActiveServiceStatus = x.ServiceJob == null ? string.Empty : x.ServiceJob.Status
                })
                .ToList();

            // ToList has already run the execution repository's read. This one connection is then
            // reused for every row's metrics query and is disposed once the loop ends.
            using (var connection = Database.OpenConnection())
            {
                foreach (var row in rows)
                    LoadMetrics(connection, row);
            }

            return rows;
        }
        /// <summary>
        /// Runs one query per row and writes the twelve counters straight into that row. Each
        /// counter is a scalar subquery wrapped in COALESCE, so a missing count reads as 0.
        /// </summary>
        private static void LoadMetrics(SqliteConnection connection, PrroDayProfileRow row)
        {
            using (var command = connection.CreateCommand())
            {
                // Column 0 counts Pending jobs that have a Frozen snapshot with a non-empty hash
                // and a Ready envelope. That envelope's previous hash must match the Trusted chain
                // state, and its payload hash must match the snapshot; both checks ignore case.
                // Column 2 counts Pending jobs with no such snapshot. Column 3 counts Pending jobs
                // with a snapshot but no Ready envelope. A Pending job with a snapshot and a Ready
                // envelope whose hashes do not match falls into none of columns 0, 2 and 3.
                // Columns 7 to 10 count distinct sagas, and column 11 counts distinct acquiring
                // jobs.
                command.CommandText = @"
SELECT
 COALESCE((SELECT COUNT(*) FROM prro_fiscal_jobs j
           WHERE j.fiscal_profile_id=@profile AND j.provider_type='NorvaFenPRRO'
             AND j.status='Pending'
             AND EXISTS(SELECT 1 FROM prro_fiscal_payload_snapshots ps WHERE ps.fiscal_job_id=j.id AND ps.status='Frozen' AND COALESCE(ps.canonical_sha256,'')<>'')
             AND EXISTS(SELECT 1 FROM prro_native_check_envelopes ce JOIN prro_native_chain_state cs ON cs.fiscal_profile_id=ce.fiscal_profile_id AND cs.trust_state='Trusted' WHERE ce.fiscal_job_id=j.id AND ce.state='Ready' AND lower(ce.previous_xml_sha256)=lower(cs.previous_xml_sha256) AND lower(ce.payload_sha256)=(SELECT lower(psx.canonical_sha256) FROM prro_fiscal_payload_snapshots psx WHERE psx.fiscal_job_id=j.id AND psx.status='Frozen' LIMIT 1))),0),
 COALESCE((SELECT COUNT(*) FROM prro_fiscal_jobs j
           WHERE j.fiscal_profile_id=@profile AND j.provider_type='NorvaFenPRRO'
             AND j.status IN ('Pending','Preparing','Sending','Error','NeedsReview')),0),
 COALESCE((SELECT COUNT(*) FROM prro_fiscal_jobs j
           WHERE j.fiscal_profile_id=@profile AND j.provider_type='NorvaFenPRRO' AND j.status='Pending'
             AND NOT EXISTS(SELECT 1 FROM prro_fiscal_payload_snapshots ps WHERE ps.fiscal_job_id=j.id AND ps.status='Frozen' AND COALESCE(ps.canonical_sha256,'')<>'')),0),
 COALESCE((SELECT COUNT(*) FROM prro_fiscal_jobs j
           WHERE j.fiscal_profile_id=@profile AND j.provider_type='NorvaFenPRRO' AND j.status='Pending'
             AND EXISTS(SELECT 1 FROM prro_fiscal_payload_snapshots ps WHERE ps.fiscal_job_id=j.id AND ps.status='Frozen' AND COALESCE(ps.canonical_sha256,'')<>'')
             AND NOT EXISTS(SELECT 1 FROM prro_native_check_envelopes ce WHERE ce.fiscal_job_id=j.id AND ce.state='Ready')),0),
 COALESCE((SELECT COUNT(*) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=@profile AND j.provider_type='NorvaFenPRRO' AND j.status='Sending'),0),
 COALESCE((SELECT COUNT(*) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=@profile AND j.provider_type='NorvaFenPRRO' AND j.status='Error'),0),
 COALESCE((SELECT COUNT(*) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=@profile AND j.provider_type='NorvaFenPRRO' AND j.status='NeedsReview'),0),
 COALESCE((SELECT COUNT(DISTINCT s.id)
           FROM prro_payment_fiscal_sagas s
           JOIN prro_payment_fiscal_saga_jobs l ON l.saga_id=s.id AND l.job_kind='Fiscal'
           JOIN prro_fiscal_jobs j ON j.id=l.job_id
           WHERE s.store_id=@store AND j.fiscal_profile_id=@profile
             AND s.status NOT IN ('Completed','Compensated','Cancelled')),0),
 COALESCE((SELECT COUNT(DISTINCT r.saga_id)
           FROM prro_fiscal_preparation_runs r
           JOIN prro_payment_fiscal_saga_jobs l ON l.saga_id=r.saga_id AND l.job_kind='Fiscal'
           JOIN prro_fiscal_jobs j ON j.id=l.job_id
           WHERE r.store_id=@store AND j.fiscal_profile_id=@profile AND r.status IN ('WaitingForFiscalJobs','Preparing')),0),
 COALESCE((SELECT COUNT(DISTINCT r.saga_id)
           FROM prro_fiscal_preparation_runs r
           JOIN prro_payment_fiscal_saga_jobs l ON l.saga_id=r.saga_id AND l.job_kind='Fiscal'
           JOIN prro_fiscal_jobs j ON j.id=l.job_id
           WHERE r.store_id=@store AND j.fiscal_profile_id=@profile AND r.status='Blocked'),0),
 COALESCE((SELECT COUNT(DISTINCT r.saga_id)
           FROM prro_fiscal_preparation_runs r
           JOIN prro_payment_fiscal_saga_jobs l ON l.saga_id=r.saga_id AND l.job_kind='Fiscal'
           JOIN prro_fiscal_jobs j ON j.id=l.job_id
           WHERE r.store_id=@store AND j.fiscal_profile_id=@profile AND r.status='NeedsReview'),0),
 COALESCE((SELECT COUNT(DISTINCT aj.id)
           FROM prro_payment_fiscal_saga_jobs lf
           JOIN prro_fiscal_jobs fj ON fj.id=lf.job_id AND lf.job_kind='Fiscal'
           JOIN prro_payment_fiscal_saga_jobs la ON la.saga_id=lf.saga_id AND la.job_kind='Acquiring'
           JOIN prro_acquiring_jobs aj ON aj.id=la.job_id
           WHERE fj.fiscal_profile_id=@profile AND aj.status IN ('Pending','Preparing','Sending','Declined','Error','NeedsReview')),0);";
                // @profile filters every column. @store is used only by the saga and
                // preparation-run counts (columns 7 to 10). The acquiring count is not limited by
                // store.
                command.Parameters.AddWithValue("@profile", row.FiscalProfileId);
                command.Parameters.AddWithValue("@store", row.StoreId);
                using (var reader = command.ExecuteReader())
                {
                    // If no result row is read, the method returns early and the counters keep the
                    // values they already had.
                    if (!reader.Read()) return;
                    // The ordinals follow the column order of the SELECT above, so reordering the
                    // subqueries means remapping these assignments.
                    row.RunnableFiscalJobs = ToInt(reader, 0);
                    row.UnfinishedFiscalJobs = ToInt(reader, 1);
                    row.PendingWithoutFrozenPayload = ToInt(reader, 2);
                    row.PendingWithoutReadyEnvelope = ToInt(reader, 3);
                    row.SendingFiscalJobs = ToInt(reader, 4);
                    row.ErrorFiscalJobs = ToInt(reader, 5);
                    row.NeedsReviewFiscalJobs = ToInt(reader, 6);
                    row.OpenSagas = ToInt(reader, 7);
                    row.PreparationWaiting = ToInt(reader, 8);
                    row.PreparationBlocked = ToInt(reader, 9);
                    row.PreparationNeedsReview = ToInt(reader, 10);
                    row.AcquiringAttention = ToInt(reader, 11);
                }
            }
        }

        /// <summary>
        /// COALESCE keeps these values non-null, so GetInt64 reads them directly. Convert.ToInt32
        /// throws OverflowException for a count above int.MaxValue.
        /// </summary>
        private static int ToInt(SqliteDataReader reader, int ordinal)
        {
            return Convert.ToInt32(reader.GetInt64(ordinal), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs on every GetProfiles call. It checks the execution schema through the shared field
        /// and the other four repositories through new instances created for this call.
        /// </summary>
        private void EnsurePrerequisites()
        {
            _execution.EnsureSchema();
            new PrroPaymentFiscalSagaRepository().EnsureSchema();
            new PrroFiscalDataRepository().EnsureSchema();
            new PrroFiscalPostCommitRepository().EnsureSchema();
            new PrroFiscalChainRepository().EnsureSchema();
        }
    }
}
