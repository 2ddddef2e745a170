/*
 * Computes one month's interest forecast for an Active or Closed instrument by walking each day
 * that falls inside both the month and the instrument's start and maturity dates. Build loads
 * principal movements and terms revisions, keeps a running balance and the terms in force, and
 * merges consecutive days sharing balance, rate and basis into segments, whose interest Finalize
 * adds to the total.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data
{
public sealed class SqliteFinancingInterestForecastService
{
    // Pure read-only projection over recorded evidence. It is not accounting evidence and
    // authorizes no document. Each day uses only balances already in force and rates known at
    // that day; future principal evidence is never credited early and stale rates are not carried.
    private readonly IAccountingConnectionFactory _c;
    public SqliteFinancingInterestForecastService(IAccountingConnectionFactory c)
    { _c=c??throw new ArgumentNullException(nameof(c)); }
    public FinancingInterestForecast Build(long instrumentId,int year,int month)
    { var start=new DateTime(year,month,1); var end=new DateTime(year,month,DateTime.DaysInMonth(year,month)); string cur;DateTime f,t;
      var p=new List<E>();var term=new List<T>();
      using(var c=_c.Open()){
        using(var z=c.CreateCommand()){z.CommandText="SELECT currency_code,start_date_local,maturity_date_local FROM financing_instruments WHERE id=@i AND state IN('Active','Closed');";z.Parameters.AddWithValue("@i",instrumentId);using var r=z.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Active financing instrument not found.");cur=r.GetString(0);f=DateTime.Parse(r.GetString(1)).Date;t=DateTime.Parse(r.GetString(2)).Date;}
        // Reversed principal evidence is excluded only when the reversal table exists, so the
        // query also runs on a database without it.
        using(var z=c.CreateCommand()){z.CommandText="SELECT movement_date_local,delta_minor FROM financing_principal_evidence e WHERE e.instrument_id=@i"+(HasReversalTable(c)?" AND NOT EXISTS(SELECT 1 FROM financing_principal_reversal_events rv WHERE rv.principal_evidence_id=e.id)":"")+" ORDER BY movement_date_local,id;";z.Parameters.AddWithValue("@i",instrumentId);using var r=z.ExecuteReader();while(r.Read())p.Add(new E{D=DateTime.Parse(r.GetString(0)).Date,V=r.GetInt64(1)});}
        using(var z=c.CreateCommand()){z.CommandText="SELECT effective_from_local,effective_to_local,annual_rate_bps,day_count_basis FROM financing_terms_revisions WHERE instrument_id=@i ORDER BY effective_from_local,id;";z.Parameters.AddWithValue("@i",instrumentId);using var r=z.ExecuteReader();while(r.Read())term.Add(new T{F=DateTime.Parse(r.GetString(0)).Date,To=r.IsDBNull(1)?null:DateTime.Parse(r.GetString(1)).Date,Bps=r.GetInt32(2),Basis=r.GetString(3)});}
      }
      var fr=new FinancingInterestForecast{InstrumentId=instrumentId,Year=year,Month=month,CurrencyCode=cur};
      // A month lying wholly before the start date or after maturity returns the header with no
      // segments.
      if(end<f||start>t)return fr;
      // Clamps to the instrument's dates: starting 2024-03-10 and maturing 2024-03-20, a March
      // forecast covers the 10th to the 20th.
      DateTime s=start<f?f:start,e=end>t?t:end;
      long bal=0;int i=0;
      // Movements dated before the first day form the opening balance; movements dated on a given
      // day count from that same day.
      for(;i<p.Count&&p[i].D<s;i++)bal=checked(bal+p[i].V);
      FinancingInterestForecastSegment g=null;
      for(var d=s;d<=e;d=d.AddDays(1))
      { while(i<p.Count&&p[i].D<=d){bal=checked(bal+p[i].V);i++;}
        if(bal<0)throw new InvalidOperationException("Financing principal evidence produces negative outstanding balance.");
        // Among revisions covering the day, the last in from-date then id order wins; end dates
        // are inclusive and null means no end. Missing terms throw even on a zero-balance day.
        T tm=null;foreach(var x in term){if(x.F<=d&&(!x.To.HasValue||x.To.Value>=d))tm=x;}
        if(tm==null)throw new InvalidOperationException("No effective financing terms for interest-bearing day "+d.ToString("yyyy-MM-dd")+".");
        // A zero balance or zero rate closes the open segment, and the day adds nothing to the
        // totals.
        if(bal==0||tm.Bps==0){Finalize(fr,ref g);continue;}
        // PrincipalDayMinorSum adds the balance once per interest-bearing day, so 1,000
        // outstanding for 3 days adds 3,000; checked arithmetic throws on overflow.
        fr.PrincipalDayMinorSum=checked(fr.PrincipalDayMinorSum+bal);fr.InterestBearingDays++;
        // A day extends the open segment only if it directly follows it with an equal balance,
        // rate and basis.
        if(g!=null&&g.ToLocal.AddDays(1)==d&&g.PrincipalMinor==bal&&g.AnnualRateBps==tm.Bps&&g.DayCountBasis==tm.Basis){g.ToLocal=d;g.Days++;continue;}
        Finalize(fr,ref g);g=new FinancingInterestForecastSegment{FromLocal=d,ToLocal=d,PrincipalMinor=bal,AnnualRateBps=tm.Bps,DayCountBasis=tm.Basis,Days=1};
      }Finalize(fr,ref g);return fr; }
    /// <summary>
    /// Interest is computed per segment over its whole day count, and the month total is the
    /// checked sum of those segment results; s is reset so a new segment starts next.
    /// </summary>
    private static void Finalize(FinancingInterestForecast r,ref FinancingInterestForecastSegment? s){if(s==null)return;s.InterestMinor=FinancingTermsPolicy.InterestMinor(s.PrincipalMinor,s.AnnualRateBps,s.Days,s.DayCountBasis);r.InterestMinor=checked(r.InterestMinor+s.InterestMinor);r.Segments.Add(s);s=null;}
    private static bool HasReversalTable(Microsoft.Data.Sqlite.SqliteConnection c){using(var z=c.CreateCommand()){z.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='financing_principal_reversal_events';";return Convert.ToInt64(z.ExecuteScalar())==1L;}}
    /// <summary>
    /// E holds a dated principal delta; T holds a terms revision whose dates are inclusive, with a
    /// null To meaning no end.
    /// </summary>
    private sealed class E{public DateTime D;public long V;}private sealed class T{public DateTime F;public DateTime? To;public int Bps;public string Basis=null!;}
} }
