/*
 * Prepares a monthly interest run for one organization: it returns an existing run for that year
 * and month or creates one, then writes one item per qualifying instrument. All reads and writes
 * share one connection and the transaction from BeginImmediate. The run row stores the highest
 * principal-evidence and terms-revision ids dated by month end. Each item records the forecast
 * interest, the non-reversed accruals already held for the month, and the remainder still to
 * accrue. Any failure before Commit leaves no run and no items.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data {
public sealed class SqliteFinancingInterestRunService {
 private readonly IAccountingConnectionFactory _c; private readonly SqliteFinancingInterestForecastService _forecast;
 public SqliteFinancingInterestRunService(IAccountingConnectionFactory c,SqliteFinancingInterestForecastService f){_c=c;_forecast=f;}
 /// <summary>
 /// Returns the run id. Calling it twice for the same organization, year and month returns the
 /// first run's id, not a second run.
 /// </summary>
 public long Prepare(long org,int y,int m,long? user,DateTime utc){
  using(var connection=_c.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(connection)){
   // An existing run short-circuits everything after it. The transaction is committed only to end
   // it cleanly.
   using(var check=connection.CreateCommand()){check.Transaction=tx;check.CommandText="SELECT id FROM financing_interest_runs WHERE organization_id=@o AND year=@y AND month=@m;";check.Parameters.AddWithValue("@o",org);check.Parameters.AddWithValue("@y",y);check.Parameters.AddWithValue("@m",m);var id=check.ExecuteScalar();if(id!=null && id!=DBNull.Value){tx.Commit();return Convert.ToInt64(id);}}
   long maxPrincipal,maxTerms,runId;
   // The SQL builds the first of the month from @y and @m, then moves to the last day. For month 2
   // in a leap year that is the 29th. Evidence dated after that day is left out of the watermark.
   using(var mp=connection.CreateCommand()){mp.Transaction=tx;mp.CommandText="SELECT COALESCE(MAX(id),0) FROM financing_principal_evidence WHERE organization_id=@o AND date(movement_date_local)<=date(printf('%04d-%02d-01',@y,@m),'start of month','+1 month','-1 day');";mp.Parameters.AddWithValue("@o",org);mp.Parameters.AddWithValue("@y",y);mp.Parameters.AddWithValue("@m",m);maxPrincipal=Convert.ToInt64(mp.ExecuteScalar());}
   using(var mt=connection.CreateCommand()){mt.Transaction=tx;mt.CommandText="SELECT COALESCE(MAX(t.id),0) FROM financing_terms_revisions t JOIN financing_instruments f ON f.id=t.instrument_id WHERE f.organization_id=@o AND date(t.effective_from_local)<=date(printf('%04d-%02d-01',@y,@m),'start of month','+1 month','-1 day');";mt.Parameters.AddWithValue("@o",org);mt.Parameters.AddWithValue("@y",y);mt.Parameters.AddWithValue("@m",m);maxTerms=Convert.ToInt64(mt.ExecuteScalar());}
   // The run row is written before any item because every item needs its id. A null user is stored
   // as SQL NULL.
   using(var run=connection.CreateCommand()){run.Transaction=tx;run.CommandText="INSERT INTO financing_interest_runs(stable_uid,organization_id,year,month,state,source_max_principal_evidence_id,source_max_terms_revision_id,prepared_at_utc,created_by_user_id)VALUES(@u,@o,@y,@m,'Prepared',@mp,@mt,@n,@by);SELECT last_insert_rowid();";run.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());run.Parameters.AddWithValue("@o",org);run.Parameters.AddWithValue("@y",y);run.Parameters.AddWithValue("@m",m);run.Parameters.AddWithValue("@mp",maxPrincipal);run.Parameters.AddWithValue("@mt",maxTerms);run.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));run.Parameters.AddWithValue("@by",(object)user??DBNull.Value);runId=Convert.ToInt64(run.ExecuteScalar());}
   // An instrument qualifies when it is Active and its start-to-maturity span overlaps the month
   // by at least one day. Instruments are handled in id order.
   var ids=new List<long>();using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT id FROM financing_instruments WHERE organization_id=@o AND state='Active' AND date(start_date_local)<=date(@end) AND date(maturity_date_local)>=date(@start) ORDER BY id;";cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@start",new DateTime(y,m,1).ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@end",new DateTime(y,m,DateTime.DaysInMonth(y,m)).ToString("yyyy-MM-dd"));using(var r=cmd.ExecuteReader()) while(r.Read()) ids.Add(r.GetInt64(0));}
   foreach(long id in ids){
    FinancingInterestForecast f=_forecast.Build(id,y,m);
    // Sums this month's Accrual evidence that has no reversal event. Reversed accruals therefore
    // count as not yet accrued.
    long alreadyAccrued;using(var a=connection.CreateCommand()){a.Transaction=tx;a.CommandText="SELECT COALESCE(SUM(e.amount_minor),0) FROM financing_interest_evidence e WHERE e.instrument_id=@i AND e.year=@y AND e.month=@m AND e.evidence_kind='Accrual' AND NOT EXISTS(SELECT 1 FROM financing_interest_reversal_events rv WHERE rv.interest_evidence_id=e.id);";a.Parameters.AddWithValue("@i",id);a.Parameters.AddWithValue("@y",y);a.Parameters.AddWithValue("@m",m);alreadyAccrued=Convert.ToInt64(a.ExecuteScalar());}
    long remaining=f.InterestMinor-alreadyAccrued;
    // Example: a forecast of 1200 with 1300 already accrued gives -100 and throws. Nothing is
    // committed, so the run row written above is discarded too.
    if(remaining<0)throw new InvalidOperationException("Financing interest evidence exceeds deterministic forecast.");
    // Example: 1200 forecast less 500 accrued stores 700 as Pending. When 1200 is already accrued,
    // the stored amount is 0 and the state is Skipped.
    using(var item=connection.CreateCommand()){item.Transaction=tx;item.CommandText="INSERT INTO financing_interest_run_items(run_id,instrument_id,planned_minor,already_accrued_minor,amount_minor,state,created_at_utc)VALUES(@r,@i,@p,@a,@rem,@s,@n);";item.Parameters.AddWithValue("@r",runId);item.Parameters.AddWithValue("@i",id);item.Parameters.AddWithValue("@p",f.InterestMinor);item.Parameters.AddWithValue("@a",alreadyAccrued);item.Parameters.AddWithValue("@rem",remaining);item.Parameters.AddWithValue("@s",remaining==0?"Skipped":"Pending");item.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));item.ExecuteNonQuery();}
   }
   tx.Commit();return runId;}
 }
}}
