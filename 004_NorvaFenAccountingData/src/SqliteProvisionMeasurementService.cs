/*
 * Seals provision measurement snapshots for a policy revision as of a date. A manual target
 * becomes one line at 10000 bps, while aging measurement builds one line per open receivable,
 * priced by its days-past-due bucket. Both paths end in Seal, which re-checks the revision and
 * inserts a Draft snapshot with its lines in one immediate transaction. It then hashes the inputs
 * and flips the snapshot to Sealed before committing. The returned value is the snapshot id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
 public sealed class SqliteProvisionMeasurementService
 {
  private readonly IAccountingConnectionFactory _c;
  public SqliteProvisionMeasurementService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
  /// <summary>
  /// A zero target is allowed and seals a zero snapshot. The single line has no obligation,
  /// counterparty, bucket or due date, so those columns are stored as NULL.
  /// </summary>
  public long SealManual(long revisionId,DateTime asOf,long target,long? user,DateTime utc){if(target<0)throw new InvalidOperationException("Manual provision target cannot be negative.");var lines=new List<ProvisionMeasurementLine>{new ProvisionMeasurementLine{ExposureMinor=target,RateBps=10000,ProvisionMinor=target}};return Seal(revisionId,asOf,lines,user,utc);}
  /// <summary>
  /// The first query checks only that the revision is approved and uses AgingPercent, and Seal
  /// later checks its effective dates. Exposure is the obligation amount minus non-reversed
  /// allocations, and only positive balances are kept. Days past due are whole days from the due
  /// date to asOf. For example, with a due date of 2024-01-31 and asOf 2024-03-31, an obligation is
  /// 60 days past due and falls in a bucket with min 31 and max 60. A NULL max_days is open-ended.
  /// Obligations from source documents dated after asOf, reversed obligations, and other currencies
  /// are excluded. With no qualifying obligations, a single zero line is added so a snapshot is
  /// still sealed.
  /// </summary>
  public long SealAging(long revisionId,DateTime asOf,long? user,DateTime utc){var lines=new List<ProvisionMeasurementLine>();using(var c=_c.Open()){using(var m=c.CreateCommand()){m.CommandText="SELECT p.currency_code FROM provision_policy_revisions r JOIN provision_policies p ON p.id=r.policy_id WHERE r.id=@r AND r.state='Approved' AND r.measurement_method='AgingPercent';";m.Parameters.AddWithValue("@r",revisionId);if(string.IsNullOrWhiteSpace(Convert.ToString(m.ExecuteScalar())))throw new InvalidOperationException("Approved aging provision revision not found.");}using(var m=c.CreateCommand()){m.CommandText=@"WITH al AS(SELECT obligation_id,SUM(a.amount_minor) v FROM counterparty_settlement_allocations a WHERE NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals rv WHERE rv.allocation_id=a.id) GROUP BY obligation_id)
SELECT o.id,o.counterparty_id,o.due_date_local,o.amount_minor-COALESCE(al.v,0),b.id,b.rate_bps
FROM counterparty_settlement_obligations o LEFT JOIN al ON al.obligation_id=o.id
JOIN provision_policy_revisions r ON r.id=@r JOIN provision_policies p ON p.id=r.policy_id
JOIN provision_aging_buckets b ON b.revision_id=r.id AND (CAST(julianday(@asof)-julianday(o.due_date_local) AS INTEGER))>=b.min_days AND (b.max_days IS NULL OR (CAST(julianday(@asof)-julianday(o.due_date_local) AS INTEGER))<=b.max_days)
WHERE o.organization_id=p.organization_id AND o.obligation_kind='Receivable' AND o.currency_code=p.currency_code
AND date((SELECT accounting_date_local FROM accounting_documents WHERE id=o.source_document_id))<=date(@asof) AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_obligation_reversals rv WHERE rv.obligation_id=o.id)
AND o.amount_minor-COALESCE(al.v,0)>0 ORDER BY o.id;";m.Parameters.AddWithValue("@r",revisionId);m.Parameters.AddWithValue("@asof",asOf.ToString("yyyy-MM-dd"));using(var r=m.ExecuteReader()){while(r.Read()){long exp=r.GetInt64(3);int rate=r.GetInt32(5);lines.Add(new ProvisionMeasurementLine{ObligationId=r.GetInt64(0),CounterpartyId=r.GetInt64(1),DueDateLocal=DateTime.Parse(r.GetString(2)),ExposureMinor=exp,AgingBucketId=r.GetInt64(4),RateBps=rate,ProvisionMinor=ProvisionMeasurementMath.AtRate(exp,rate)});}}}}if(lines.Count==0)lines.Add(new ProvisionMeasurementLine{ExposureMinor=0,RateBps=0,ProvisionMinor=0});return Seal(revisionId,asOf,lines,user,utc);}
  /// <summary>
  /// Totals are summed with checked arithmetic, so an overflow throws before any database work.
  /// Inside the transaction, the revision must be approved and effective on asOf. The current
  /// maximum obligation and allocation ids are stored with the snapshot. Lines are numbered from 1.
  /// Each line adds "no|obligation|exposure|rate|provision;" to the hash input, and a missing
  /// obligation adds nothing, giving "1||5000|10000|5000;" for a manual target of 5000. The final
  /// update must change exactly one Draft row. Otherwise it throws, and the uncommitted transaction
  /// is discarded.
  /// </summary>
  private long Seal(long revisionId,DateTime asOf,IList<ProvisionMeasurementLine> lines,long? user,DateTime utc){long basis=0,target=0;foreach(var x in lines){basis=checked(basis+x.ExposureMinor);target=checked(target+x.ProvisionMinor);}using(var c=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){string currency;using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="SELECT p.currency_code FROM provision_policy_revisions r JOIN provision_policies p ON p.id=r.policy_id WHERE r.id=@r AND r.state='Approved' AND date(r.effective_from)<=date(@d) AND (r.effective_to IS NULL OR date(r.effective_to)>=date(@d));";m.Parameters.AddWithValue("@r",revisionId);m.Parameters.AddWithValue("@d",asOf.ToString("yyyy-MM-dd"));currency=Convert.ToString(m.ExecuteScalar());if(string.IsNullOrWhiteSpace(currency))throw new InvalidOperationException("No effective approved provision revision.");}long maxObl=0,maxAll=0;using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="SELECT COALESCE(MAX(id),0) FROM counterparty_settlement_obligations;";maxObl=Convert.ToInt64(m.ExecuteScalar());m.CommandText="SELECT COALESCE(MAX(id),0) FROM counterparty_settlement_allocations;";maxAll=Convert.ToInt64(m.ExecuteScalar());}long snapshot;using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="INSERT INTO provision_measurement_snapshots(stable_uid,policy_revision_id,as_of_date_local,currency_code,basis_minor,target_minor,state,source_max_obligation_id,source_max_allocation_id,created_at_utc,created_by_user_id)VALUES(@u,@r,@d,@c,@b,@t,'Draft',@mo,@ma,@n,@by);SELECT last_insert_rowid();";m.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());m.Parameters.AddWithValue("@r",revisionId);m.Parameters.AddWithValue("@d",asOf.ToString("yyyy-MM-dd"));m.Parameters.AddWithValue("@c",currency);m.Parameters.AddWithValue("@b",basis);m.Parameters.AddWithValue("@t",target);m.Parameters.AddWithValue("@mo",maxObl);m.Parameters.AddWithValue("@ma",maxAll);m.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));m.Parameters.AddWithValue("@by",(object)user??DBNull.Value);snapshot=Convert.ToInt64(m.ExecuteScalar());}var input=new StringBuilder();for(int i=0;i<lines.Count;i++){var x=lines[i];input.Append(i+1).Append('|').Append(x.ObligationId).Append('|').Append(x.ExposureMinor).Append('|').Append(x.RateBps).Append('|').Append(x.ProvisionMinor).Append(';');using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="INSERT INTO provision_measurement_lines(snapshot_id,line_no,counterparty_id,obligation_id,aging_bucket_id,exposure_minor,rate_bps,provision_minor,due_date_local)VALUES(@s,@no,@cp,@ob,@b,@e,@r,@p,@d);";m.Parameters.AddWithValue("@s",snapshot);m.Parameters.AddWithValue("@no",i+1);m.Parameters.AddWithValue("@cp",x.CounterpartyId.HasValue?(object)x.CounterpartyId.Value:DBNull.Value);m.Parameters.AddWithValue("@ob",x.ObligationId.HasValue?(object)x.ObligationId.Value:DBNull.Value);m.Parameters.AddWithValue("@b",x.AgingBucketId.HasValue?(object)x.AgingBucketId.Value:DBNull.Value);m.Parameters.AddWithValue("@e",x.ExposureMinor);m.Parameters.AddWithValue("@r",x.RateBps);m.Parameters.AddWithValue("@p",x.ProvisionMinor);m.Parameters.AddWithValue("@d",x.DueDateLocal.HasValue?(object)x.DueDateLocal.Value.ToString("yyyy-MM-dd"):DBNull.Value);m.ExecuteNonQuery();}}string sha=Sha(revisionId+"|"+asOf.ToString("yyyy-MM-dd")+"|"+basis+"|"+target+"|"+input);using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="UPDATE provision_measurement_snapshots SET snapshot_sha256=@s,state='Sealed',sealed_at_utc=@n WHERE id=@id AND state='Draft';";m.Parameters.AddWithValue("@s",sha);m.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));m.Parameters.AddWithValue("@id",snapshot);if(m.ExecuteNonQuery()!=1)throw new InvalidOperationException("Provision snapshot seal failed.");}tx.Commit();return snapshot;}}
  /// <summary>
  /// Produces the same lowercase 64-character hex SHA-256 of UTF-8 text as the recovery service's
  /// hash.
  /// </summary>
  static string Sha(string s){using(var a=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(a.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","").ToLowerInvariant();}
 }
}
