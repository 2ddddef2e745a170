/*
 * Builds a report of outstanding principal and accrued interest for each Active or Closed
 * instrument of an organization, as of a given date. The work is one read-only query with no
 * explicit transaction. Instruments are ordered by maturity date, then code. Each row also gets
 * days to maturity plus overdue and within-twelve-months flags.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data {
/// <summary>Read-only outstanding stock view; never posts or synchronises accounting state.</summary>
public sealed class SqliteFinancingOutstandingService {
 private readonly IAccountingConnectionFactory _c; public SqliteFinancingOutstandingService(IAccountingConnectionFactory c){_c=c;}
 public FinancingOutstandingReport Build(long org,DateTime asOf){
  var report=new FinancingOutstandingReport{AsOfDateLocal=asOf.Date};
  using(var connection=_c.Open())using(var cmd=connection.CreateCommand()){
   // Principal sums non-reversed deltas dated on or before @d. Interest is non-reversed evidence
   // whose document is dated on or before @d, less non-reversed settlements dated on or before @d.
   // Each sum falls back to 0 when there are no rows.
   cmd.CommandText="SELECT f.id,f.code,f.name,f.kind,cp.display_name,f.currency_code,f.maturity_date_local,COALESCE((SELECT SUM(e.delta_minor) FROM financing_principal_evidence e WHERE e.instrument_id=f.id AND date(e.movement_date_local)<=date(@d) AND NOT EXISTS(SELECT 1 FROM financing_principal_reversal_events r WHERE r.principal_evidence_id=e.id)),0),COALESCE((SELECT SUM(e.amount_minor) FROM financing_interest_evidence e JOIN accounting_documents d ON d.id=e.accounting_document_id WHERE e.instrument_id=f.id AND date(d.accounting_date_local)<=date(@d) AND NOT EXISTS(SELECT 1 FROM financing_interest_reversal_events r WHERE r.interest_evidence_id=e.id)),0)-COALESCE((SELECT SUM(s.amount_minor) FROM financing_interest_settlement_evidence s WHERE s.instrument_id=f.id AND date(s.settlement_date_local)<=date(@d) AND NOT EXISTS(SELECT 1 FROM financing_interest_settlement_reversal_events r WHERE r.settlement_evidence_id=s.id)),0) FROM financing_instruments f JOIN counterparties cp ON cp.id=f.counterparty_id WHERE f.organization_id=@o AND f.state IN('Active','Closed') ORDER BY f.maturity_date_local,f.code;";
   cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@d",asOf.ToString("yyyy-MM-dd"));
   // days is maturity minus the as-of date. A row is Overdue only when days is negative and
   // principal or interest is above zero. CurrentWithin12Months is true at 366 days or fewer,
   // which includes overdue rows. Example: maturity ten days ahead gives 10, not overdue, current.
   using(var r=cmd.ExecuteReader())while(r.Read()){var m=DateTime.Parse(r.GetString(6)).Date;int days=(m-asOf.Date).Days;report.Rows.Add(new FinancingOutstandingRow{InstrumentId=r.GetInt64(0),Code=r.GetString(1),Name=r.GetString(2),Kind=r.GetString(3),CounterpartyName=r.GetString(4),CurrencyCode=r.GetString(5),MaturityDateLocal=m,PrincipalOutstandingMinor=r.GetInt64(7),AccruedInterestOutstandingMinor=r.GetInt64(8),DaysToMaturity=days,Overdue=days<0&&(r.GetInt64(7)>0||r.GetInt64(8)>0),CurrentWithin12Months=days<=366});}
  }
  return report;
 }
}}
