/*
 * Backfills missing cash ledger evidence for one organization and records the run. On one
 * transaction it finds Posted or Reversed journal entries that have a CashAccount-tagged line
 * without evidence. It passes each entry to SqliteCashLedgerEvidenceWriter, inserts a recovery-run
 * row with the counts, and commits. A throw from the writer rolls back everything, including the
 * run row.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data;

public sealed class SqliteCashEvidenceRecoveryService
{
private readonly IAccountingConnectionFactory _c;
private readonly SqliteCashLedgerEvidenceWriter _w=new();
public SqliteCashEvidenceRecoveryService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
public CashEvidenceRecoveryReport Recover(long org,long? user,DateTime now)
{
if(org<=0)throw new InvalidOperationException("Organization required.");
using SqliteConnection cn=_c.Open();using SqliteTransaction tx=SqliteAccountingConnectionFactory.BeginImmediate(cn);
List<long> ids=[];using(SqliteCommand q=cn.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT DISTINCT j.id FROM journal_entries j JOIN journal_entry_lines l ON l.journal_entry_id=j.id JOIN journal_line_dimensions ld ON ld.journal_entry_line_id=l.id JOIN analytic_dimension_types dt ON dt.id=ld.dimension_type_id AND dt.code='CashAccount' WHERE j.organization_id=@o AND j.state IN('Posted','Reversed') AND NOT EXISTS(SELECT 1 FROM cash_ledger_evidence e WHERE e.journal_entry_line_id=l.id) ORDER BY j.id;";q.Parameters.AddWithValue("@o",org);using SqliteDataReader r=q.ExecuteReader();while(r.Read())ids.Add(r.GetInt64(0));}
// MissingEntryCount counts entries, while InsertedEvidenceCount counts lines. An entry with three
// cash lines, one already evidenced, adds 1 and 2 respectively.
var rep=new CashEvidenceRecoveryReport{MissingEntryCount=ids.Count};
// The writer skips lines that already carry evidence and only covers lines whose dimension value
// matches a cash account of the organization.
foreach(long id in ids)rep.InsertedEvidenceCount+=_w.InsertForPostedEntry(cn,tx,id,now);
// The run row is written even when nothing was missing, so every call leaves a record.
using(SqliteCommand q=cn.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO cash_evidence_recovery_runs(stable_uid,organization_id,missing_entry_count,inserted_evidence_count,created_at_utc,created_by_user_id) VALUES(@uid,@o,@missing,@inserted,@now,@u);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@missing",rep.MissingEntryCount);q.Parameters.AddWithValue("@inserted",rep.InsertedEvidenceCount);q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@u",user.HasValue?user.Value:(object)DBNull.Value);rep.RunId=Convert.ToInt64(q.ExecuteScalar());}
tx.Commit();return rep;
}
}
