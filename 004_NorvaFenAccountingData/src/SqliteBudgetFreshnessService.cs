using System; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{
 /// <summary>
 /// Compares a forecast snapshot's stored ledger watermark with the current one and marks the
 /// snapshot Stale when they differ.
 /// </summary>
 public sealed class SqliteBudgetFreshnessService{private readonly IAccountingConnectionFactory _c;public SqliteBudgetFreshnessService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public BudgetFreshnessResult Check(long snapshot,long?user,DateTime utc){using var cn=_c.Open();long org;int year,month;long expEntry,expLine;string state,captured;using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT s.organization_id,s.fiscal_year,f.actual_through_month,f.source_max_journal_entry_id,f.source_max_journal_line_id,f.state,f.created_at_utc FROM budget_forecast_snapshots f JOIN budget_scenarios s ON s.id=f.scenario_id WHERE f.id=@id;";cmd.Parameters.AddWithValue("@id",snapshot);using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Budget forecast snapshot not found.");org=r.GetInt64(0);year=r.GetInt32(1);month=r.GetInt32(2);expEntry=r.GetInt64(3);expLine=r.GetInt64(4);state=r.GetString(5);captured=r.GetString(6);}
   // Uses the same window as the forecast capture; the two must stay identical, or a snapshot with
   // no ledger change would read as changed.
   var at=month==0?new DateTime(year,1,1).AddTicks(-1):new DateTime(year,month,DateTime.DaysInMonth(year,month),23,59,59);
   long e,l;bool later;using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT COALESCE(MAX(e.id),0),COALESCE(MAX(l.id),0),COALESCE(MAX(e.posted_at_utc)>@at,0) FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND e.entry_date_local>=@f AND e.entry_date_local<=@d;";cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@f",new DateTime(year,1,1).ToString("yyyy-MM-ddTHH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("@d",at.ToString("yyyy-MM-ddTHH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("@at",captured);using var r=cmd.ExecuteReader();r.Read();e=r.GetInt64(0);l=r.GetInt64(1);later=r.GetInt64(2)!=0;}
   // Any difference in either max id counts as a change, and so does an entry in the window posted
   // after the snapshot was captured, since an older draft posted later leaves both max ids as they
   // were. A staleness event is written only on the first transition to Stale; later checks report
   // the result without writing. Once a snapshot is Stale, a check that finds no change still
   // reports fresh, but its state is left as it is.
   bool fresh=e==expEntry&&l==expLine&&!later;string reason=fresh?null!:"LedgerChangedInActualWindow";if(!fresh&&state!="Stale")using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(cn)){
 using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO budget_staleness_events(stable_uid,forecast_snapshot_id,reason_code,observed_max_journal_entry_id,observed_max_journal_line_id,detected_at_utc,detected_by_user_id)VALUES(@u,@s,@r,@e,@l,@now,@by);";cmd.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@s",snapshot);cmd.Parameters.AddWithValue("@r",reason);cmd.Parameters.AddWithValue("@e",e);cmd.Parameters.AddWithValue("@l",l);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);cmd.ExecuteNonQuery();}
 using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE budget_forecast_snapshots SET state='Stale' WHERE id=@s;";cmd.Parameters.AddWithValue("@s",snapshot);cmd.ExecuteNonQuery();}
 tx.Commit();
}return new BudgetFreshnessResult{SnapshotId=snapshot,IsFresh=fresh,ExpectedMaxJournalEntryId=expEntry,ObservedMaxJournalEntryId=e,ExpectedMaxJournalLineId=expLine,ObservedMaxJournalLineId=l,ReasonCode=reason};}
}}
