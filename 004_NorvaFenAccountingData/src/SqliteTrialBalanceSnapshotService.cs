/*
 * Captures a sealed, balanced trial balance for one organization and month inside a single SQLite
 * transaction. Capture records the highest journal entry and line ids before the month's end and
 * sums each account over the same filter. It nets each account, demands the totals balance, and
 * hashes the result into a stable uid. It then inserts the header and rows with INSERT OR IGNORE
 * and reads the header id back, so these steps must run in this order on one transaction.
 */
using System; using System.Collections.Generic; using System.IO; using System.Security.Cryptography; using System.Text; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{public sealed class SqliteTrialBalanceSnapshotService{private readonly IAccountingConnectionFactory _c;
/// <summary>
/// A null connection factory fails here rather than at the first capture.
/// </summary>
public SqliteTrialBalanceSnapshotService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
/// <summary>
/// Year is not checked here, but a year out of DateTime's range makes the constructor below throw
/// ArgumentOutOfRangeException.
/// </summary>
public TrialBalanceSnapshot Capture(long org,int year,int month,long?user,DateTime utc){if(org<=0||month<1||month>12)throw new InvalidOperationException("Snapshot identity is invalid.");
// The cut-off is the month's last local second, and only the resulting EndExclusiveUtc is used, as
// a strict upper bound on resolved_relational_date_utc in both queries.
var rs=RelationalDateRangePolicy.ToRelationalHalfOpenUtc(new DateTime(year,month,DateTime.DaysInMonth(year,month),23,59,59,DateTimeKind.Unspecified));
var rows=new List<TrialBalanceSnapshotRow>();long se=0,sl=0,maxE=0,maxL=0;using(var x=_c.Open()){using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(x)){
// An aggregate with no GROUP BY always yields one row, so Read succeeds, and COALESCE turns an
// empty ledger into ids of zero.
using(var cmd=x.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(MAX(e.id),0),COALESCE(MAX(l.id),0) FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND e.resolved_relational_date_utc<@e;";
cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@e",rs.EndExclusiveUtc);using(var r=cmd.ExecuteReader()){r.Read();maxE=r.GetInt64(0);maxL=r.GetInt64(1);}}
// HAVING drops accounts whose debit and credit sums are both zero, and ordering by code then id
// fixes the row order the hash depends on.
using(var cmd=x.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT a.id,a.code,a.name,a.account_type,COALESCE(SUM(l.debit_minor),0),COALESCE(SUM(l.credit_minor),0) FROM accounts a JOIN journal_entry_lines l ON l.account_id=a.id JOIN journal_entries e ON e.id=l.journal_entry_id WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND e.resolved_relational_date_utc<@e GROUP BY a.id,a.code,a.name,a.account_type HAVING SUM(l.debit_minor)<>0 OR SUM(l.credit_minor)<>0 ORDER BY a.code,a.id;";
cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@e",rs.EndExclusiveUtc);using(var r=cmd.ExecuteReader())while(r.Read()){long dr=r.GetInt64(4),cr=r.GetInt64(5);LedgerReportPolicy.SplitNet(dr,cr,out var nd,out var nc);
// checked makes a running total that overflows long throw before anything is written, leaving the
// transaction uncommitted.
rows.Add(new TrialBalanceSnapshotRow{AccountId=r.GetInt64(0),AccountCode=r.GetString(1),AccountName=r.GetString(2),AccountType=r.GetString(3),ClosingDebitMinor=nd,ClosingCreditMinor=nc});se=checked(se+nd);sl=checked(sl+nc);}}
// The uid joins TB-, the organization id, the four-digit year with two-digit month (month 3 gives
// 03), and the hash's first 16 hex characters.
TrialBalanceSnapshotPolicy.DemandBalanced(se,sl);string h=Sha(BuildPayload(org,year,month,maxE,maxL,rows));string stable="TB-"+org+"-"+year.ToString("D4")+month.ToString("D2")+"-"+h.Substring(0,16);
using(var cmd=x.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT OR IGNORE INTO trial_balance_snapshots(stable_uid,organization_id,year,month,as_of_local,source_max_journal_entry_id,source_max_journal_line_id,total_debit_minor,total_credit_minor,state,content_sha256,created_at_utc,created_by_user_id)VALUES(@u,@o,@y,@m,@e,@me,@ml,@db,@cr,'Sealed',@h,@utc,@by);";
cmd.Parameters.AddWithValue("@u",stable);cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@y",year);cmd.Parameters.AddWithValue("@m",month);cmd.Parameters.AddWithValue("@e",new DateTime(year,month,DateTime.DaysInMonth(year,month),23,59,59,DateTimeKind.Unspecified).ToString("yyyy-MM-ddTHH:mm:ss.fff"));cmd.Parameters.AddWithValue("@me",maxE);cmd.Parameters.AddWithValue("@ml",maxL);cmd.Parameters.AddWithValue("@db",se);cmd.Parameters.AddWithValue("@cr",sl);cmd.Parameters.AddWithValue("@h",h);cmd.Parameters.AddWithValue("@utc",utc.ToString("o"));cmd.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);cmd.ExecuteNonQuery();}
// Matching on organization, period and both source max ids finds the existing header even when the
// insert above was ignored.
long sid;using(var cmd=x.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT id FROM trial_balance_snapshots WHERE organization_id=@o AND year=@y AND month=@m AND source_max_journal_entry_id=@me AND source_max_journal_line_id=@ml;";cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@y",year);cmd.Parameters.AddWithValue("@m",month);cmd.Parameters.AddWithValue("@me",maxE);cmd.Parameters.AddWithValue("@ml",maxL);sid=Convert.ToInt64(cmd.ExecuteScalar());}
foreach(var r in rows){using(var cmd=x.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT OR IGNORE INTO trial_balance_snapshot_rows(snapshot_id,account_id,account_code,account_name,account_type,closing_debit_minor,closing_credit_minor)VALUES(@s,@a,@c,@n,@t,@db,@cr);";cmd.Parameters.AddWithValue("@s",sid);cmd.Parameters.AddWithValue("@a",r.AccountId);cmd.Parameters.AddWithValue("@c",r.AccountCode);cmd.Parameters.AddWithValue("@n",r.AccountName);cmd.Parameters.AddWithValue("@t",r.AccountType);cmd.Parameters.AddWithValue("@db",r.ClosingDebitMinor);cmd.Parameters.AddWithValue("@cr",r.ClosingCreditMinor);cmd.ExecuteNonQuery();}}
tx.Commit();return new TrialBalanceSnapshot{Id=sid,StableUid=stable,OrganizationId=org,Year=year,Month=month,SourceMaxJournalEntryId=maxE,SourceMaxJournalLineId=maxL,TotalDebitMinor=se,TotalCreditMinor=sl,ContentSha256=h,Rows=rows};}}}
/// <summary>
/// Account name stays out of the payload: a header line, then one line per row holding id, code,
/// type and the two net amounts.
/// </summary>
private static string BuildPayload(long o,int y,int m,long e,long l,List<TrialBalanceSnapshotRow> rows){var b=new StringBuilder();b.Append(o).Append('|').Append(y).Append('|').Append(m).Append('|').Append(e).Append('|').Append(l);foreach(var r in rows)b.Append('\n').Append(r.AccountId).Append('|').Append(r.AccountCode).Append('|').Append(r.AccountType).Append('|').Append(r.ClosingDebitMinor).Append('|').Append(r.ClosingCreditMinor);return b.ToString();}
/// <summary>
/// Yields 64 lowercase hex characters from the SHA-256 of the payload's UTF-8 bytes.
/// </summary>
private static string Sha(string v){using(var s=SHA256.Create()){byte[] h=s.ComputeHash(Encoding.UTF8.GetBytes(v));var b=new StringBuilder();foreach(var x in h)b.Append(x.ToString("x2"));return b.ToString();}}}}
