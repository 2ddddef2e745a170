/*
 * Records hashed execution evidence for fiscal jobs in SQLite and lists it newest first for each
 * store. AppendIfChanged adds a row only when the job has no earlier row with the same evidence
 * hash. GetHistory returns summaries without the canonical evidence text. Both call EnsureSchema
 * first, which also runs PrroExecutionPlanRepository's schema setup before creating this table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
 public sealed class PrroExecutionEvidenceRepository
 {
  public void EnsureSchema()
  {
   new PrroExecutionPlanRepository().EnsureSchema();
   // AppendIfChanged depends on the UNIQUE(fiscal_job_id,evidence_sha256) pair to skip repeats.
   // The CHECK clause lists the only evidence states the table accepts.
   using(var conn=Database.OpenConnection()) using(var cmd=conn.CreateCommand())
   { cmd.CommandText="\r\nCREATE TABLE IF NOT EXISTS prro_native_execution_evidence(\r\n id INTEGER PRIMARY KEY AUTOINCREMENT,\r\n store_id INTEGER NOT NULL,\r\n fiscal_job_id INTEGER NOT NULL,\r\n fiscal_profile_id INTEGER NOT NULL,\r\n evidence_state TEXT NOT NULL,\r\n evidence_sha256 TEXT NOT NULL,\r\n plan_sha256 TEXT NOT NULL,\r\n contract_fingerprint TEXT NOT NULL,\r\n canonical_evidence TEXT NOT NULL,\r\n block_reason TEXT NULL,\r\n captured_at TEXT NOT NULL,\r\n CHECK(evidence_state IN ('Blocked','DryRunReady','ExecutionReady','NeedsReview')),\r\n UNIQUE(fiscal_job_id,evidence_sha256)\r\n);\r\nCREATE INDEX IF NOT EXISTS ix_prro_native_execution_evidence_store ON prro_native_execution_evidence(store_id,fiscal_profile_id,fiscal_job_id,id);\r\n"; cmd.ExecuteNonQuery(); }
  }
  public void AppendIfChanged(PrroExecutionEvidenceRow row)
  {
   if(row==null) throw new ArgumentNullException("row"); EnsureSchema();
   using(var conn=Database.OpenConnection()) using(var tx=Database.BeginWriteTransaction(conn))
   {
    // INSERT OR IGNORE skips a repeated job and hash pair without error, so hashes arriving as A,
    // B, A leave two rows, A and B. Null fields fall back to "Blocked" or empty strings to meet
    // NOT NULL, and captured_at comes from the row, not the clock.
    using(var cmd=conn.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="INSERT OR IGNORE INTO prro_native_execution_evidence(store_id,fiscal_job_id,fiscal_profile_id,evidence_state,evidence_sha256,plan_sha256,contract_fingerprint,canonical_evidence,block_reason,captured_at)\r\nVALUES(@store,@job,@profile,@state,@evidence,@plan,@contract,@canonical,@reason,@now);"; cmd.Parameters.AddWithValue("@store",row.StoreId); cmd.Parameters.AddWithValue("@job",row.FiscalJobId); cmd.Parameters.AddWithValue("@profile",row.FiscalProfileId); cmd.Parameters.AddWithValue("@state",row.EvidenceState??"Blocked"); cmd.Parameters.AddWithValue("@evidence",row.EvidenceSha256??string.Empty); cmd.Parameters.AddWithValue("@plan",row.PlanSha256??string.Empty); cmd.Parameters.AddWithValue("@contract",row.ContractFingerprint??string.Empty); cmd.Parameters.AddWithValue("@canonical",row.CanonicalEvidence??string.Empty); cmd.Parameters.AddWithValue("@reason",string.IsNullOrWhiteSpace(row.BlockReason)?(object)DBNull.Value:row.BlockReason); cmd.Parameters.AddWithValue("@now",row.CapturedAt.ToString("o")); cmd.ExecuteNonQuery(); }
    tx.Commit();
   }
  }
  public List<PrroExecutionEvidenceHistoryRow> GetHistory(long storeId,int limit=100)
  {
   EnsureSchema(); var result=new List<PrroExecutionEvidenceHistoryRow>();
   // limit is clamped to the range 1 to 1000, so 0 gives 1 and 5000 gives 1000. A NULL
   // block_reason reads as an empty string.
   using(var conn=Database.OpenConnection()) using(var cmd=conn.CreateCommand())
   { cmd.CommandText="SELECT id,fiscal_job_id,fiscal_profile_id,evidence_state,evidence_sha256,plan_sha256,contract_fingerprint,COALESCE(block_reason,''),captured_at\r\nFROM prro_native_execution_evidence WHERE store_id=@store ORDER BY id DESC LIMIT @limit;"; cmd.Parameters.AddWithValue("@store",storeId); cmd.Parameters.AddWithValue("@limit",Math.Max(1,Math.Min(1000,limit))); using(var r=cmd.ExecuteReader()) while(r.Read()) result.Add(new PrroExecutionEvidenceHistoryRow{Id=r.GetInt64(0),FiscalJobId=r.GetInt64(1),FiscalProfileId=r.GetInt64(2),EvidenceState=r.GetString(3),EvidenceSha256=r.GetString(4),PlanSha256=r.GetString(5),ContractFingerprint=r.GetString(6),BlockReason=r.GetString(7),CapturedAt=ReadDate(r.GetString(8))}); }
   return result;
  }
  /// <summary>
  /// Parses with the current culture and round-trip kind. An unparsable value becomes
  /// DateTime.MinValue.
  /// </summary>
  private static DateTime ReadDate(string value) { DateTime result; return DateTime.TryParse(value,null,DateTimeStyles.RoundtripKind,out result)?result:DateTime.MinValue; }
 }
}
