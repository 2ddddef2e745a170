/*
 * Captures a forecast snapshot for one budget scenario that is Approved and has a content
 * fingerprint. It reads the scenario's organization, fiscal year and fingerprint, then records a
 * watermark: the highest journal entry and line ids posted in the fiscal year up to the end of the
 * actual-through month. Next it builds one row per budget line per month, taking actuals for
 * months up to that month and plan for the rest, and hashes the rows. Inside an immediate
 * transaction it either returns a matching earlier snapshot or inserts a new Prepared snapshot
 * with its rows. The reads before that transaction use their own connections.
 */
using System; using System.Collections.Generic; using System.Security.Cryptography; using System.Text; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{
 public sealed class SqliteBudgetForecastService{private readonly IAccountingConnectionFactory _c;private readonly SqliteBudgetActualService _actual;public SqliteBudgetForecastService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));_actual=new SqliteBudgetActualService(c);}
 /// <summary>
 /// A through value of 0 means no month uses actuals, so every row forecasts from plan. A scenario
 /// that is missing, not Approved or has no fingerprint throws.
 /// </summary>
 public BudgetForecastSnapshot Capture(long scenario,int through,long?user,DateTime utc){if(through<0||through>12)throw new InvalidOperationException("Actual-through month invalid.");long org;int year;string content;using(var cn=_c.Open())using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT organization_id,fiscal_year,content_sha256 FROM budget_scenarios WHERE id=@s AND state='Approved' AND content_sha256 IS NOT NULL;";cmd.Parameters.AddWithValue("@s",scenario);using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Approved sealed budget required.");org=r.GetInt64(0);year=r.GetInt32(1);content=r.GetString(2);}
    // The window end for year 2024 and through 3 is 2024-03-31 23:59:59. For through 0 it is one
    // tick before 1 January, so the window is empty.
    long sourceEntry=0,sourceLine=0;var observedAt=through==0?new DateTime(year,1,1).AddTicks(-1):new DateTime(year,through,DateTime.DaysInMonth(year,through),23,59,59);
    // The bounds are invariant-culture text compared against entry_date_local, in the same format
    // the freshness check uses, so both compute identical watermarks. With no matching entries,
    // COALESCE yields 0 for both ids.
    var rows=new List<BudgetForecastRow>();using(var cn=_c.Open()){using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT COALESCE(MAX(e.id),0),COALESCE(MAX(l.id),0) FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND e.entry_date_local>=@f AND e.entry_date_local<=@d;";cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@f",new DateTime(year,1,1).ToString("yyyy-MM-ddTHH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("@d",observedAt.ToString("yyyy-MM-ddTHH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture));using var r=cmd.ExecuteReader();r.Read();sourceEntry=r.GetInt64(0);sourceLine=r.GetInt64(1);}
     // Actuals are built only for months up to the through month. Later months get null, so their
     // actual stays 0.
     for(int m=1;m<=12;m++){var actual=m<=through?_actual.Build(scenario,m):null;
       // Ordering by stable_uid, then id, fixes the row order, and the hash depends on that order.
       using var cmd=cn.CreateCommand();cmd.CommandText="SELECT id,stable_uid,plan_minor FROM budget_lines WHERE scenario_id=@s AND month=@m ORDER BY stable_uid,id;";cmd.Parameters.AddWithValue("@s",scenario);cmd.Parameters.AddWithValue("@m",m);using var r=cmd.ExecuteReader();
       // A budget line with no matching actual line keeps an actual of 0.
       while(r.Read()){long id=r.GetInt64(0);string uid=r.GetString(1);long plan=r.GetInt64(2);long act=0;if(actual!=null)foreach(var a in actual!.Lines)if(a.BudgetLineId==id){act=a.ActualMinor;break;}
         // With through 3 and a plan of 500, a month-2 actual of 420 forecasts 420, while month 5
         // forecasts its plan of 500 with an actual of 0.
         rows.Add(new BudgetForecastRow{BudgetLineId=id,BudgetLineStableUid=uid,Month=m,PlanMinor=plan,ActualMinor=act,ForecastMinor=m<=through?act:plan});}
     }
    }
    string hash=Hash(rows); using(var cn=_c.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(cn)){
      // An existing snapshot with the same month, watermark and scenario fingerprint, and with no
      // entry in the window posted after it was captured, is reused instead of being inserted
      // again: the same test the freshness check makes, as the watermark alone misses an older
      // draft posted later. The returned hash comes from the rows just computed.
      using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT id FROM budget_forecast_snapshots WHERE scenario_id=@s AND actual_through_month=@m AND source_max_journal_entry_id=@e AND source_max_journal_line_id=@l AND scenario_content_sha256=@h AND NOT EXISTS(SELECT 1 FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND e.entry_date_local>=@f AND e.entry_date_local<=@d AND e.posted_at_utc>budget_forecast_snapshots.created_at_utc);";cmd.Parameters.AddWithValue("@s",scenario);cmd.Parameters.AddWithValue("@m",through);cmd.Parameters.AddWithValue("@e",sourceEntry);cmd.Parameters.AddWithValue("@l",sourceLine);cmd.Parameters.AddWithValue("@h",content);cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@f",new DateTime(year,1,1).ToString("yyyy-MM-ddTHH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("@d",observedAt.ToString("yyyy-MM-ddTHH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture));var id=cmd.ExecuteScalar();
       // The reused snapshot keeps its stored creator and time. The user and utc of this call are
       // not recorded.
       if(id!=null&&id!=DBNull.Value){var reloadedId=Convert.ToInt64(id);tx.Commit();return new BudgetForecastSnapshot{Id=reloadedId,ScenarioId=scenario,ActualThroughMonth=through,SourceMaxJournalEntryId=sourceEntry,SourceMaxJournalLineId=sourceLine,ContentSha256=hash,Rows=rows};}}
      // created_at_utc is written in round-trip "o" format because the reuse and freshness checks
      // compare posted_at_utc against it as text. A null user is stored as NULL.
      long sid;using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO budget_forecast_snapshots(stable_uid,scenario_id,actual_through_month,source_max_journal_entry_id,source_max_journal_line_id,scenario_content_sha256,state,content_sha256,created_at_utc,created_by_user_id)VALUES(@u,@s,@m,@e,@l,@sh,'Prepared',@h,@now,@by);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@s",scenario);cmd.Parameters.AddWithValue("@m",through);cmd.Parameters.AddWithValue("@e",sourceEntry);cmd.Parameters.AddWithValue("@l",sourceLine);cmd.Parameters.AddWithValue("@sh",content);cmd.Parameters.AddWithValue("@h",hash);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);sid=Convert.ToInt64(cmd.ExecuteScalar());}
      // Rows are inserted in the same transaction as their snapshot, so an exception before Commit
      // leaves neither in the table.
      foreach(var row in rows){using var cmd=cn.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO budget_forecast_rows(snapshot_id,budget_line_id,month,plan_minor,actual_minor,forecast_minor)VALUES(@s,@b,@m,@p,@a,@f);";cmd.Parameters.AddWithValue("@s",sid);cmd.Parameters.AddWithValue("@b",row.BudgetLineId);cmd.Parameters.AddWithValue("@m",row.Month);cmd.Parameters.AddWithValue("@p",row.PlanMinor);cmd.Parameters.AddWithValue("@a",row.ActualMinor);cmd.Parameters.AddWithValue("@f",row.ForecastMinor);cmd.ExecuteNonQuery();}
      tx.Commit();return new BudgetForecastSnapshot{Id=sid,ScenarioId=scenario,ActualThroughMonth=through,SourceMaxJournalEntryId=sourceEntry,SourceMaxJournalLineId=sourceLine,ContentSha256=hash,Rows=rows};}}
 /// <summary>
 /// Each row becomes "uid|month|plan|actual|forecast" plus a newline, for example
 /// "A|2|500|420|420". The joined text is hashed as UTF-8 with SHA-256 and returned as 64 lowercase
 /// hex characters. The stable uid is used instead of the database id.
 /// </summary>
 private static string Hash(List<BudgetForecastRow> rows){var b=new StringBuilder();foreach(var r in rows)b.Append(r.BudgetLineStableUid).Append('|').Append(r.Month).Append('|').Append(r.PlanMinor).Append('|').Append(r.ActualMinor).Append('|').Append(r.ForecastMinor).Append('\n');using var s=SHA256.Create();var h=s.ComputeHash(Encoding.UTF8.GetBytes(b.ToString()));var o=new StringBuilder();foreach(var x in h)o.Append(x.ToString("x2"));return o.ToString();}
}}
