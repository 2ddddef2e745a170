/*
 * Captures the expense pool for one approved rule revision and month as a sealed source snapshot.
 * Prepare works inside one transaction. It loads the revision's organization, source account,
 * target dimension type and currency, then gathers the matching journal lines, totals them and
 * hashes the result. It writes the snapshot header as Draft plus one row per line, and flips the
 * header to Sealed just before committing. An exception at any step leaves nothing committed.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data;
public sealed class SqliteManagementAllocationSourceSnapshotService
{
 private readonly IAccountingConnectionFactory _c;
 public SqliteManagementAllocationSourceSnapshotService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public long Prepare(long revision,int year,int month,long? user,DateTime utc)
 {
  // from is the first day of the month, and to is its last day, found as the next month's first
  // day minus one.
  string p=ManagementAllocationPolicy.Period(year,month);var from=new DateTime(year,month,1);var to=from.AddMonths(1).AddDays(-1);
  using var c=_c.Open();using var t=SqliteAccountingConnectionFactory.BeginImmediate(c);
  // The revision must be Approved and its effective range must overlap the month, otherwise the
  // method throws before writing anything.
  long org,account,dim;string currency;using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="SELECT organization_id,source_account_id,target_dimension_type_id,currency_code FROM management_allocation_rule_revisions WHERE id=@i AND state='Approved' AND date(effective_from)<=date(@to) AND (effective_to IS NULL OR date(effective_to)>=date(@from));";q.Parameters.AddWithValue("@i",revision);q.Parameters.AddWithValue("@from",from.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("@to",to.ToString("yyyy-MM-dd"));using var r=q.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Approved allocation rule is not effective for period.");org=r.GetInt64(0);account=r.GetInt64(1);dim=r.GetInt64(2);currency=r.GetString(3);}
  var lines=new List<SourceLine>();
  // Selects lines on the source account and currency from Posted or Reversed entries dated within
  // the month. It leaves out lines that already carry a value of the target dimension type. Each
  // signed amount is debit minus credit. Ordering by entry id, then line id, fixes the order of
  // the payload and the line numbers.
  using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText=@"SELECT l.id,e.id,l.debit_minor-l.credit_minor FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND date(e.entry_date_local)>=date(@f) AND date(e.entry_date_local)<=date(@t) AND l.account_id=@a AND l.currency_code=@c AND NOT EXISTS(SELECT 1 FROM journal_line_dimensions d WHERE d.journal_entry_line_id=l.id AND d.dimension_type_id=@dim) ORDER BY e.id,l.id;";q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@f",from.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("@t",to.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("@a",account);q.Parameters.AddWithValue("@c",currency);q.Parameters.AddWithValue("@dim",dim);using var r=q.ExecuteReader();while(r.Read())lines.Add(new SourceLine{LineId=r.GetInt64(0),EntryId=r.GetInt64(1),Signed=r.GetInt64(2)});}
  // The pool is a checked sum, so overflow throws. The watermark is the highest entry id seen, or
  // 0 when there are no lines. Lines of +500 and -200 give a pool of 300 and a payload of the form
  // id=500;id=-200;.
  long source=0,wm=0;StringBuilder payload=new();foreach(var x in lines){source=checked(source+x.Signed);if(x.EntryId>wm)wm=x.EntryId;payload.Append(x.LineId).Append('=').Append(x.Signed).Append(';');}
  // A zero pool, including one with no lines at all, passes this check.
  if(source<0)throw new InvalidOperationException("Allocation source expense pool cannot be negative.");
  // The hash input joins revision, period, currency, pool, watermark, line count and the per-line
  // payload with '|'.
  string hash=Sha(revision+"|"+p+"|"+currency+"|"+source+"|"+wm+"|"+lines.Count+"|"+payload);
  long snapshot;using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="INSERT INTO management_allocation_source_snapshots(stable_uid,rule_revision_id,period_ym,currency_code,source_minor,journal_watermark_entry_id,source_line_count,state,source_sha256,created_at_utc,created_by_user_id)VALUES(@u,@r,@p,@c,@a,@w,@l,'Draft',@s,@n,@by);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@r",revision);q.Parameters.AddWithValue("@p",p);q.Parameters.AddWithValue("@c",currency);q.Parameters.AddWithValue("@a",source);q.Parameters.AddWithValue("@w",wm);q.Parameters.AddWithValue("@l",lines.Count);q.Parameters.AddWithValue("@s",hash);q.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);snapshot=Convert.ToInt64(q.ExecuteScalar());}
  // line_no starts at 1 and follows the query order.
  for(int i=0;i<lines.Count;i++){using var q=c.CreateCommand();q.Transaction=t;q.CommandText="INSERT INTO management_allocation_source_snapshot_lines(snapshot_id,line_no,journal_entry_line_id,signed_minor)VALUES(@s,@n,@l,@a);";q.Parameters.AddWithValue("@s",snapshot);q.Parameters.AddWithValue("@n",i+1);q.Parameters.AddWithValue("@l",lines[i].LineId);q.Parameters.AddWithValue("@a",lines[i].Signed);q.ExecuteNonQuery();}
  // The row must still be Draft, so exactly one changed row proves the seal.
  using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="UPDATE management_allocation_source_snapshots SET state='Sealed' WHERE id=@i AND state='Draft';";q.Parameters.AddWithValue("@i",snapshot);if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("Allocation source seal failed.");}
  t.Commit();return snapshot;
 }
 /// <summary>
 /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters.
 /// </summary>
 private static string Sha(string s){using var h=SHA256.Create();return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","").ToLowerInvariant();}
 private sealed class SourceLine{public long LineId;public long EntryId;public long Signed;}
}
