/*
 * Reads fiscal jobs attached to a payment-fiscal saga from SQLite for an inspector view.
 * GetFiscalJobs lists a saga's Fiscal-kind jobs with their payload snapshot status and total, and
 * FillRuntime loads one chosen job's saga and job state into an existing document. Each call opens
 * its own connection via Database.OpenConnection, so the methods share no state and can be called
 * in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    public sealed class PrroFiscalInspectorRepository
    {
        public List<PrroFiscalInspectorJobRow> GetFiscalJobs(long sagaId)
        {
            var result = new List<PrroFiscalInspectorJobRow>();
            using (var con = Database.OpenConnection())
            using (var cmd = con.CreateCommand())
            {
                // The LEFT JOIN keeps jobs without a payload snapshot, whose payload status and
                // total then come back as NULL. Rows follow link insertion order, then job id.
                cmd.CommandText = @"
SELECT j.id,j.operation_type,j.sale_leg_id,j.return_leg_id,j.fiscal_profile_id,j.legal_entity_id,COALESCE(j.fiscal_number,''),j.status,
       ps.status,ps.total_amount
FROM prro_payment_fiscal_saga_jobs l
JOIN prro_fiscal_jobs j ON j.id=l.job_id
LEFT JOIN prro_fiscal_payload_snapshots ps ON ps.fiscal_job_id=j.id
WHERE l.saga_id=@saga AND l.job_kind='Fiscal'
ORDER BY l.id,j.id;";
                cmd.Parameters.AddWithValue("@saga", sagaId);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        result.Add(new PrroFiscalInspectorJobRow { FiscalJobId=r.GetInt64(0), OperationType=r.GetString(1), FiscalLegId=r.IsDBNull(2)?(r.IsDBNull(3)?(long?)null:r.GetInt64(3)):r.GetInt64(2), FiscalProfileId=r.GetInt64(4), LegalEntityId=r.GetInt64(5), FiscalNumber=r.GetString(6), JobStatus=r.GetString(7), PayloadStatus=r.IsDBNull(8)?null:r.GetString(8), TotalAmount=r.IsDBNull(9)?(decimal?)null:ToDecimal(r.GetValue(9)) });
            }
            return result;
        }

        public void FillRuntime(long sagaId, long fiscalJobId, PrroFiscalInspectorDocument doc)
        {
            using (var con = Database.OpenConnection())
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"
SELECT s.status,s.operation_type,s.source_document_id,
       j.operation_type,j.sale_leg_id,j.return_leg_id,j.fiscal_profile_id,j.legal_entity_id,COALESCE(j.fiscal_number,''),j.status,j.attempt_count,COALESCE(j.last_error,''),j.idempotency_key
FROM prro_payment_fiscal_sagas s
JOIN prro_payment_fiscal_saga_jobs l ON l.saga_id=s.id AND l.job_kind='Fiscal'
JOIN prro_fiscal_jobs j ON j.id=l.job_id
WHERE s.id=@saga AND j.id=@job;";
                cmd.Parameters.AddWithValue("@saga", sagaId);
                cmd.Parameters.AddWithValue("@job", fiscalJobId);
                using (var r = cmd.ExecuteReader())
                {
                    // The join demands a Fiscal-kind link between this saga and job, so a job id
                    // from another saga or kind fails here instead of filling a mixed document.
                    if (!r.Read()) throw new InvalidOperationException("Fiscal job #" + fiscalJobId + " не належить saga #" + sagaId + ".");
                    // OperationType is taken from the job row (index 3), not the saga row.
                    doc.SagaId=sagaId; doc.SagaStatus=r.GetString(0); doc.OperationType=r.GetString(3); doc.SourceDocumentId=r.GetInt64(2);
                    doc.FiscalJobId=fiscalJobId; doc.FiscalLegId=r.IsDBNull(4)?(r.IsDBNull(5)?(long?)null:r.GetInt64(5)):r.GetInt64(4);
                    doc.FiscalProfileId=r.GetInt64(6); doc.LegalEntityId=r.GetInt64(7); doc.FiscalNumber=r.GetString(8);
                    // Convert.ToInt32 throws OverflowException if attempt_count exceeds the int
                    // range.
                    doc.JobStatus=r.GetString(9); doc.JobAttemptCount=Convert.ToInt32(r.GetInt64(10),CultureInfo.InvariantCulture); doc.JobLastError=r.GetString(11); doc.IdempotencyKey=r.GetString(12);
                }
                // Any exception from the preparation-state lookup is swallowed. When it fails or
                // finds no row, PreparationStatus and PreparationLastError keep whatever the
                // document already held.
                try
                {
                    using (var c = con.CreateCommand())
                    {
                        c.CommandText = "SELECT status,COALESCE(last_error,'') FROM prro_fiscal_preparation_job_state WHERE saga_id=@saga AND fiscal_job_id=@job;";
                        c.Parameters.AddWithValue("@saga", sagaId); c.Parameters.AddWithValue("@job", fiscalJobId);
                        using (var r = c.ExecuteReader()) if (r.Read()) { doc.PreparationStatus=r.GetString(0); doc.PreparationLastError=r.GetString(1); }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Goes through an invariant-culture string so that SQLite REAL, INTEGER and TEXT values
        /// parse the same way. For example, 12.5 becomes "12.5" and then 12.5m. Text using a comma
        /// separator would throw FormatException.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            string txt = Convert.ToString(value,CultureInfo.InvariantCulture);
            return Convert.ToDecimal(txt,CultureInfo.InvariantCulture);
        }
    }
}
