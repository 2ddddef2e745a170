/*
 * Checks, prepares and seals monthly financial statement packs in SQLite, and counts financing
 * issues that block a month-end close. The pack service captures a trial balance snapshot and
 * builds the statements. It then stores their totals and lines as one pack. The integrity service
 * re-reads those stored totals and counts accounts with no statement mapping, using the lines and
 * mappings that the mapping service writes. The seal service needs a passing integrity report,
 * hashes the stored pack and its items, and moves the pack from Prepared to Sealed in one
 * transaction. Each public method opens its own connection through the factory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data;
/// <summary>
/// Builds an integrity report for a stored pack, for use by the seal service. Its findings come
/// from the pack's stored totals and from the current journal and mapping data, so they are not
/// recomputed from the statements.
/// </summary>
public sealed class SqliteFinancialStatementIntegrityService
{ readonly IAccountingConnectionFactory _connections; public SqliteFinancialStatementIntegrityService(IAccountingConnectionFactory connections){_connections=connections??throw new ArgumentNullException(nameof(connections));}
 /// <summary>
 /// The balance difference is assets minus liabilities, equity and cumulative result. For example,
 /// 1000-400-500-100 gives 0. The checked block turns an Int64 overflow into an OverflowException
 /// instead of a wrapped value. Both items are added even when their difference is zero, and a
 /// missing pack throws before any item is added.
 /// </summary>
 public FinancialStatementIntegrityReport Check(long packId){var r=new FinancialStatementIntegrityReport{PackId=packId};using var c=_connections.Open();using(var z=c.CreateCommand()){z.CommandText="SELECT assets_minor,liabilities_minor,equity_minor,cumulative_result_minor,period_result_minor,cash_opening_minor,cash_closing_minor,cash_unclassified_net_minor FROM financial_statement_packs WHERE id=@p;";z.Parameters.AddWithValue("@p",packId);using var d=z.ExecuteReader();if(!d.Read())throw new InvalidOperationException("Financial statement pack was not found.");var balanceDelta=checked(d.GetInt64(0)-d.GetInt64(1)-d.GetInt64(2)-d.GetInt64(3));r.Items.Add(new FinancialStatementIntegrityItem{Code="BALANCE_SHEET",Severity="Blocker",DifferenceMinor=balanceDelta,Message="Assets must equal liabilities + equity + synthetic period result."});var unclassified=d.GetInt64(7);r.Items.Add(new FinancialStatementIntegrityItem{Code="CASH_FLOW_CLASSIFICATION",Severity="Warning",DifferenceMinor=unclassified,Message="Unclassified cash movement remains visible; it is not hidden."});}
 // The period runs from the first to the last calendar day of the pack's month. For example,
 // 2024/2 gives 2024-02-01 to 2024-02-29.
 using(var d2=c.CreateCommand()){d2.CommandText="SELECT organization_id,year,month FROM financial_statement_packs WHERE id=@p;";d2.Parameters.AddWithValue("@p",packId);using var rd=d2.ExecuteReader();if(!rd.Read())throw new InvalidOperationException("Financial statement pack was not found.");long org=rd.GetInt64(0);int y=rd.GetInt32(1),m=rd.GetInt32(2);var end=new DateTime(y,m,DateTime.DaysInMonth(y,m));var start=new DateTime(y,m,1);
 // Balance-sheet accounts are counted as Asset, Liability or Equity. The difference field holds a
 // count of accounts here, not an amount.
 var bs=CountUnmapped(c,org,"BalanceSheet",start,end,"Asset","Liability","Equity");r.Items.Add(new FinancialStatementIntegrityItem{Code="UNMAPPED_BALANCE_ACCOUNTS",Severity="Blocker",DifferenceMinor=bs,Message="Non-zero balance-sheet accounts must have one effective management statement mapping."});
 // A null third type makes the query's @t3 test false, so only Revenue and Expense accounts are
 // counted.
 var pl=CountUnmapped(c,org,"ProfitLoss",start,end,"Revenue","Expense",null);r.Items.Add(new FinancialStatementIntegrityItem{Code="UNMAPPED_PNL_ACCOUNTS",Severity="Blocker",DifferenceMinor=pl,Message="Non-zero period P&L accounts must have one effective management statement mapping."});}
 return r;
 }
 /// <summary>
 /// Counts accounts of up to three types that carry a non-zero net on Posted or Reversed entries
 /// and have no mapping to an active line of the given statement for this organization.
 /// </summary>
 static long CountUnmapped(SqliteConnection connection,long organizationId,string statementCode,DateTime periodStart,DateTime periodEnd,string accountType1,string accountType2,string? accountType3){using var c=connection.CreateCommand();
 // Balance-sheet balances are cumulative, so every entry up to period end counts. Profit and loss
 // balances use only entries dated inside the period.
 var mappingFilter=statementCode=="BalanceSheet"?"e.entry_date_local<=@end":"e.entry_date_local>=@start AND e.entry_date_local<=@end";
 // An account with activity whose debits equal its credits is dropped by HAVING even if it is
 // unmapped. A mapping counts only if its window overlaps the period: it starts on or before the
 // end day and has no end or ends on or after the start day.
 c.CommandText="SELECT COUNT(*) FROM(SELECT a.id FROM accounts a JOIN journal_entry_lines l ON l.account_id=a.id JOIN journal_entries e ON e.id=l.journal_entry_id WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND "+mappingFilter+" AND (a.account_type=@t1 OR a.account_type=@t2 OR (@t3 IS NOT NULL AND a.account_type=@t3)) GROUP BY a.id HAVING SUM(l.debit_minor)<>SUM(l.credit_minor) AND NOT EXISTS(SELECT 1 FROM financial_statement_account_mappings m JOIN financial_statement_lines sl ON sl.id=m.statement_line_id WHERE m.account_id=a.id AND sl.organization_id=@o AND sl.statement_code=@s AND sl.is_active=1 AND date(m.effective_from)<=date(@end) AND (m.effective_to IS NULL OR date(m.effective_to)>=date(@start))));";
 // The end format has a fixed 23:59:59.999 time, so text comparison still includes entries stamped
 // late on the last day. For example, '2024-02-29T18:00' is less than or equal to
 // '2024-02-29T23:59:59.999'. The mapping dates are compared through date(), which keeps only the
 // day.
 c.Parameters.AddWithValue("@o",organizationId);c.Parameters.AddWithValue("@s",statementCode);c.Parameters.AddWithValue("@start",periodStart.ToString("yyyy-MM-ddTHH:mm:ss.fff"));c.Parameters.AddWithValue("@end",periodEnd.ToString("yyyy-MM-ddT23:59:59.999"));c.Parameters.AddWithValue("@t1",accountType1);c.Parameters.AddWithValue("@t2",accountType2);c.Parameters.AddWithValue("@t3",accountType3??(object)DBNull.Value);return Convert.ToInt64(c.ExecuteScalar(),CultureInfo.InvariantCulture);}
}
/// <summary>
/// Writes the statement lines and the account-to-line mappings that CountUnmapped looks for.
/// </summary>
public sealed class SqliteFinancialStatementMappingService
{ private readonly IAccountingConnectionFactory _c; public SqliteFinancialStatementMappingService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 /// <summary>
 /// The identity checks and the statement-code policy both run before a connection is opened. A
 /// null section is stored as an empty string and a null side as Natural. The new row id comes from
 /// last_insert_rowid in the same command.
 /// </summary>
 public long CreateLine(long org,string uid,string statement,string code,string name,string section,string side,int order,DateTime utc,long? user){if(org<=0||string.IsNullOrWhiteSpace(uid)||string.IsNullOrWhiteSpace(code)||string.IsNullOrWhiteSpace(name))throw new InvalidOperationException("Financial statement line identity is incomplete.");FinancialStatementMappingPolicy.DemandStatementCode(statement);using var c=_c.Open();using var z=c.CreateCommand();z.CommandText="INSERT INTO financial_statement_lines(stable_uid,organization_id,statement_code,line_code,name,section_code,normal_side,sort_order,created_at_utc,created_by_user_id)VALUES(@u,@o,@s,@c,@n,@x,@side,@ord,@now,@by);SELECT last_insert_rowid();";z.Parameters.AddWithValue("@u",uid);z.Parameters.AddWithValue("@o",org);z.Parameters.AddWithValue("@s",statement);z.Parameters.AddWithValue("@c",code);z.Parameters.AddWithValue("@n",name);z.Parameters.AddWithValue("@x",section??"");z.Parameters.AddWithValue("@side",side??"Natural");z.Parameters.AddWithValue("@ord",order);z.Parameters.AddWithValue("@now",utc.ToString("o"));z.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);return Convert.ToInt64(z.ExecuteScalar(),CultureInfo.InvariantCulture);}
 /// <summary>
 /// Effective dates are stored as yyyy-MM-dd with no time part. A null end date means open-ended,
 /// which CountUnmapped treats as covering every later period. Only the sign is validated;
 /// overlapping mappings for the same account are not rejected here.
 /// </summary>
 public long AddMapping(long line,long account,DateTime from,DateTime? to,int sign,DateTime utc,long? user){FinancialStatementMappingPolicy.DemandSign(sign);using var c=_c.Open();using var z=c.CreateCommand();z.CommandText="INSERT INTO financial_statement_account_mappings(statement_line_id,account_id,effective_from,effective_to,sign_multiplier,created_at_utc,created_by_user_id)VALUES(@l,@a,@f,@t,@s,@now,@by);SELECT last_insert_rowid();";z.Parameters.AddWithValue("@l",line);z.Parameters.AddWithValue("@a",account);z.Parameters.AddWithValue("@f",from.ToString("yyyy-MM-dd"));z.Parameters.AddWithValue("@t",to.HasValue?to.Value.ToString("yyyy-MM-dd"):(object)DBNull.Value);z.Parameters.AddWithValue("@s",sign);z.Parameters.AddWithValue("@now",utc.ToString("o"));z.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);return Convert.ToInt64(z.ExecuteScalar(),CultureInfo.InvariantCulture);}}
/// <summary>
/// Assembles a monthly pack from the trial balance, balance sheet, profit and loss, cash-flow and
/// equity services, and stores it with its line items.
/// </summary>
public sealed class SqliteFinancialStatementPackService
{ readonly IAccountingConnectionFactory _c;readonly SqliteTrialBalanceSnapshotService _tb;readonly SqliteBalanceSheetReportService _bs;readonly SqliteFinancialProfitLossService _pl;readonly SqliteCashFlowStatementService _cf;readonly SqliteEquityStatementService _eq; public SqliteFinancialStatementPackService(IAccountingConnectionFactory c,SqliteTrialBalanceSnapshotService tb,SqliteBalanceSheetReportService bs,SqliteFinancialProfitLossService pl,SqliteCashFlowStatementService cf,SqliteEquityStatementService eq){_c=c;_tb=tb;_bs=bs;_pl=pl;_cf=cf;_eq=eq;}
 /// <summary>
 /// The snapshot is captured and all statements are built before the balance and reconciliation
 /// checks, and both checks run before any pack row is written. The uid joins the organization, the
 /// yyyyMM period and the snapshot id. For example, org 7, 2024/3 and snapshot 42 give
 /// FSP-7-202403-TB42. INSERT OR IGNORE skips a row that conflicts, so the trailing
 /// last_insert_rowid result is not used.
 /// </summary>
 public FinancialStatementPack Prepare(long org,int year,int month,long? user,DateTime utc){var tb=_tb.Capture(org,year,month,user,utc);var bs=_bs.Build(org,year,month);var pl=_pl.Build(org,year,month);var cf=_cf.Build(org,year,month);var eq=_eq.Build(org,year,month);if(!bs.IsBalanced)throw new InvalidOperationException("Balance sheet does not cross-foot with synthetic period result.");if(!cf.Reconciles)throw new InvalidOperationException("Cash-flow money movement does not reconcile.");var uid="FSP-"+org.ToString(CultureInfo.InvariantCulture)+"-"+year.ToString("D4")+month.ToString("D2")+"-TB"+tb.Id.ToString(CultureInfo.InvariantCulture);using var c=_c.Open();using var tx=SqliteAccountingConnectionFactory.BeginImmediate(c);long id;using(var z=c.CreateCommand()){z.Transaction=tx;z.CommandText="INSERT OR IGNORE INTO financial_statement_packs(stable_uid,organization_id,year,month,trial_balance_snapshot_id,state,source_max_journal_entry_id,source_max_journal_line_id,assets_minor,liabilities_minor,equity_minor,cumulative_result_minor,period_result_minor,cash_opening_minor,cash_closing_minor,cash_unclassified_net_minor,created_at_utc,created_by_user_id)VALUES(@u,@o,@y,@m,@tb,'Prepared',@e,@l,@a,@li,@eq,@cum,@r,@co,@cc,@un,@now,@by);SELECT last_insert_rowid();";z.Parameters.AddWithValue("@u",uid);z.Parameters.AddWithValue("@o",org);z.Parameters.AddWithValue("@y",year);z.Parameters.AddWithValue("@m",month);z.Parameters.AddWithValue("@tb",tb.Id);z.Parameters.AddWithValue("@e",tb.SourceMaxJournalEntryId);z.Parameters.AddWithValue("@l",tb.SourceMaxJournalLineId);z.Parameters.AddWithValue("@a",bs.AssetsMinor);z.Parameters.AddWithValue("@li",bs.LiabilitiesMinor);z.Parameters.AddWithValue("@eq",bs.EquityMinor);z.Parameters.AddWithValue("@cum",bs.SyntheticPeriodResultMinor);z.Parameters.AddWithValue("@r",pl.NetResultMinor);z.Parameters.AddWithValue("@co",cf.OpeningMoneyMinor);z.Parameters.AddWithValue("@cc",cf.ClosingMoneyMinor);z.Parameters.AddWithValue("@un",cf.UnclassifiedNetMinor);z.Parameters.AddWithValue("@now",utc.ToString("o"));z.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);z.ExecuteNonQuery();}
// The id is read back by organization, period and snapshot, so a pack that was already stored for
// the same snapshot is reused instead of duplicated.
using(var z=c.CreateCommand()){z.Transaction=tx;z.CommandText="SELECT id FROM financial_statement_packs WHERE organization_id=@o AND year=@y AND month=@m AND trial_balance_snapshot_id=@tb;";z.Parameters.AddWithValue("@o",org);z.Parameters.AddWithValue("@y",year);z.Parameters.AddWithValue("@m",month);z.Parameters.AddWithValue("@tb",tb.Id);id=Convert.ToInt64(z.ExecuteScalar(),CultureInfo.InvariantCulture);}
 // Balance-sheet and profit and loss items keep their own line codes and sort orders.
 foreach(var l in bs.Lines) Ins(c,tx,id,"BalanceSheet",l.LineCode,l.Name,l.SectionCode,l.SortOrder,l.AmountMinor);
 foreach(var l in pl.Lines) Ins(c,tx,id,"ProfitLoss",l.LineCode,l.Name,l.SectionCode,l.SortOrder,l.AmountMinor);
 // Cash-flow categories all get sort order 0, so the seal hash orders them by row id.
 foreach(var l in cf.Lines) Ins(c,tx,id,"CashFlow",l.CategoryCode,l.CategoryName,l.ActivityType,0,l.NetMinor);
 // The four equity items have fixed codes and orders from 10 to 40, which keeps them in a stable
 // sequence when the seal service reads them.
 Ins(c,tx,id,"Equity","OPENING","Opening equity including prior result","Equity",10,eq.OpeningEquityMinor);Ins(c,tx,id,"Equity","TRANSACTIONS","Equity transactions","Equity",20,eq.EquityTransactionsMinor);Ins(c,tx,id,"Equity","PERIOD_RESULT","Current period result","Equity",30,eq.CurrentPeriodResultMinor);Ins(c,tx,id,"Equity","CLOSING","Closing equity including result","Equity",40,eq.ClosingEquityIncludingResultMinor);
 // The header and items commit together. The returned object is filled from the freshly built
 // statements rather than read back from the stored row.
 tx.Commit();return new FinancialStatementPack{Id=id,StableUid=uid,OrganizationId=org,Year=year,Month=month,State="Prepared",AssetsMinor=bs.AssetsMinor,LiabilitiesMinor=bs.LiabilitiesMinor,EquityMinor=bs.EquityMinor,CumulativeResultMinor=bs.SyntheticPeriodResultMinor,PeriodResultMinor=pl.NetResultMinor,CashOpeningMinor=cf.OpeningMoneyMinor,CashClosingMinor=cf.ClosingMoneyMinor,CashUnclassifiedNetMinor=cf.UnclassifiedNetMinor}; }
 /// <summary>
 /// Null codes and names are stored as empty strings, while a null section is stored as NULL. The
 /// seal service later reads NULL sections as an empty string.
 /// </summary>
 static void Ins(SqliteConnection c,SqliteTransaction tx,long p,string sc,string? code,string? name,string? section,int order,long amount){using var z=c.CreateCommand();z.Transaction=tx;z.CommandText="INSERT OR IGNORE INTO financial_statement_pack_items(pack_id,statement_code,line_code,line_name,section_code,sort_order,amount_minor)VALUES(@p,@s,@c,@n,@x,@o,@a);";z.Parameters.AddWithValue("@p",p);z.Parameters.AddWithValue("@s",sc);z.Parameters.AddWithValue("@c",code??"");z.Parameters.AddWithValue("@n",name??"");z.Parameters.AddWithValue("@x",section??(object)DBNull.Value);z.Parameters.AddWithValue("@o",order);z.Parameters.AddWithValue("@a",amount);z.ExecuteNonQuery();}}
/// <summary>
/// Seals a Prepared pack by storing a SHA-256 digest of its header and items and then marking the
/// pack Sealed.
/// </summary>
public sealed class SqliteFinancialStatementSealService
{ readonly IAccountingConnectionFactory _c;readonly SqliteFinancialStatementIntegrityService _i; public SqliteFinancialStatementSealService(IAccountingConnectionFactory c,SqliteFinancialStatementIntegrityService i){_c=c;_i=i;}
 /// <summary>
 /// The integrity check runs on its own connection before the immediate transaction starts. The
 /// header fields are joined with the pipe character in a fixed order, using invariant formatting,
 /// so the same data always gives the same text. For example, the text starts
 /// FSP-7-202403-TB42|7|2024|3|... and is followed by the source ids and the eight totals.
 /// </summary>
 public FinancialStatementSeal Seal(long pack,long? user,DateTime utc){if(!_i.Check(pack).Passed)throw new InvalidOperationException("Financial statement integrity blockers prevent sealing.");using var c=_c.Open();using var tx=SqliteAccountingConnectionFactory.BeginImmediate(c);long e,l;string raw;using(var z=c.CreateCommand()){z.Transaction=tx;z.CommandText="SELECT stable_uid,organization_id,year,month,source_max_journal_entry_id,source_max_journal_line_id,assets_minor,liabilities_minor,equity_minor,cumulative_result_minor,period_result_minor,cash_opening_minor,cash_closing_minor,cash_unclassified_net_minor FROM financial_statement_packs WHERE id=@p AND state='Prepared';";z.Parameters.AddWithValue("@p",pack);using var r=z.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Only Prepared statement packs can be sealed.");e=r.GetInt64(4);l=r.GetInt64(5);raw=string.Join("|",new[]{r.GetString(0),r.GetInt64(1).ToString(CultureInfo.InvariantCulture),r.GetInt32(2).ToString(CultureInfo.InvariantCulture),r.GetInt32(3).ToString(CultureInfo.InvariantCulture),e.ToString(CultureInfo.InvariantCulture),l.ToString(CultureInfo.InvariantCulture),r.GetInt64(6).ToString(CultureInfo.InvariantCulture),r.GetInt64(7).ToString(CultureInfo.InvariantCulture),r.GetInt64(8).ToString(CultureInfo.InvariantCulture),r.GetInt64(9).ToString(CultureInfo.InvariantCulture),r.GetInt64(10).ToString(CultureInfo.InvariantCulture),r.GetInt64(11).ToString(CultureInfo.InvariantCulture),r.GetInt64(12).ToString(CultureInfo.InvariantCulture),r.GetInt64(13).ToString(CultureInfo.InvariantCulture)});}
// Each item is appended as its own newline-prefixed, pipe-joined record. The ordering by statement
// code, sort order and id keeps the hash input deterministic.
using(var z2=c.CreateCommand()){z2.Transaction=tx;z2.CommandText="SELECT statement_code,line_code,line_name,COALESCE(section_code,''),sort_order,amount_minor FROM financial_statement_pack_items WHERE pack_id=@p ORDER BY statement_code,sort_order,id;";z2.Parameters.AddWithValue("@p",pack);using var r2=z2.ExecuteReader();var b=new StringBuilder(raw);while(r2.Read())b.Append('\n').Append(r2.GetString(0)).Append('|').Append(r2.GetString(1)).Append('|').Append(r2.GetString(2)).Append('|').Append(r2.GetString(3)).Append('|').Append(r2.GetInt32(4)).Append('|').Append(r2.GetInt64(5));raw=b.ToString();}
 // The seal row is inserted before the state update, so if the update fails, disposing the
 // uncommitted transaction rolls the seal insert back too.
 var h=Sha(raw);long id;using(var z=c.CreateCommand()){z.Transaction=tx;z.CommandText="INSERT INTO financial_statement_seals(pack_id,content_sha256,source_max_journal_entry_id,source_max_journal_line_id,sealed_at_utc,sealed_by_user_id)VALUES(@p,@h,@e,@l,@now,@by);SELECT last_insert_rowid();";z.Parameters.AddWithValue("@p",pack);z.Parameters.AddWithValue("@h",h);z.Parameters.AddWithValue("@e",e);z.Parameters.AddWithValue("@l",l);z.Parameters.AddWithValue("@now",utc.ToString("o"));z.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);id=Convert.ToInt64(z.ExecuteScalar(),CultureInfo.InvariantCulture);}
 // The update only succeeds while the pack is still Prepared, so exactly one row must change. Zero
 // rows throws, and the seal is not committed.
 using(var z=c.CreateCommand()){z.Transaction=tx;z.CommandText="UPDATE financial_statement_packs SET state='Sealed',sealed_at_utc=@n,sealed_by_user_id=@b WHERE id=@p AND state='Prepared';";z.Parameters.AddWithValue("@n",utc.ToString("o"));z.Parameters.AddWithValue("@b",(object?)user??DBNull.Value);z.Parameters.AddWithValue("@p",pack);if(z.ExecuteNonQuery()!=1)throw new InvalidOperationException("Pack seal compare-and-set failed.");}
 tx.Commit();return new FinancialStatementSeal{Id=id,PackId=pack,ContentSha256=h,SourceMaxJournalEntryId=e,SourceMaxJournalLineId=l}; }
 /// <summary>
 /// Encodes the text as UTF-8 and returns the digest as 64 lowercase hex characters.
 /// </summary>
 static string Sha(string s){using var h=SHA256.Create();return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b=>b.ToString("x2")));}}
/// <summary>
/// Counts financing conditions that block or warn on a month-end close and adds them up into
/// blocker and warning totals.
/// </summary>
public sealed class SqliteFinancingHealthService
{ private readonly IAccountingConnectionFactory _c; public SqliteFinancingHealthService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 /// <summary>
 /// The as-of date is the last day of the close month. The reconciliation service shares the same
 /// connection factory and is used only after the counting connection is closed.
 /// </summary>
 public FinancingHealthReport Check(long org,int y,int m){var r=new FinancingHealthReport();var asOf=new DateTime(y,m,DateTime.DaysInMonth(y,m));var currencies=new List<Tuple<string,string>>();var reconService=new SqliteFinancingReconciliationService(_c);long missingFreshReconciliationCount=0;
 using(var c=_c.Open()){
 // Interest runs count if they belong to any month up to and including the close month and are
 // still in an unfinished state.
 Add(r,"INTEREST_RUN","Blocker",S(c,"SELECT COUNT(*) FROM financing_interest_runs WHERE organization_id=@o AND (year<@y OR(year=@y AND month<=@m)) AND state IN('Prepared','Applying','PartiallyApplied','NeedsReview');",org,y,m),"Interest runs through close month must be resolved.");
 // The month end is derived in SQL. For example, y=2024 and m=2 give '2024-02-01', then +1 month
 // -1 day gives '2024-02-29'. Principal deltas that have a reversal event are left out of the sum.
 Add(r,"NEGATIVE_PRINCIPAL","Blocker",S(c,"SELECT COUNT(*) FROM financing_instruments f WHERE f.organization_id=@o AND COALESCE((SELECT SUM(e.delta_minor) FROM financing_principal_evidence e WHERE e.instrument_id=f.id AND date(e.movement_date_local)<=date(printf('%04d-%02d-01',@y,@m),'start of month','+1 month','-1 day') AND NOT EXISTS(SELECT 1 FROM financing_principal_reversal_events rv WHERE rv.principal_evidence_id=e.id)),0)<0;",org,y,m),"No financing instrument may have negative outstanding principal.");
 // Gathers each distinct kind and currency pair of Active or Closed instruments that started on or
 // before the as-of date. Each pair later needs its own reconciliation.
 using(var stdCmd=c.CreateCommand()){stdCmd.CommandText="SELECT kind,currency_code FROM financing_instruments WHERE organization_id=@o AND state IN('Active','Closed') AND date(start_date_local)<=date(@d) GROUP BY kind,currency_code ORDER BY kind,currency_code;";stdCmd.Parameters.AddWithValue("@o",org);stdCmd.Parameters.AddWithValue("@d",asOf.ToString("yyyy-MM-dd"));using var std=stdCmd.ExecuteReader();while(std.Read())currencies.Add(Tuple.Create(std.GetString(0),std.GetString(1)));}
 // Counts active instruments that matured before month end and still have non-zero principal or
 // unsettled interest. Unsettled interest is non-reversed accrued interest minus non-reversed
 // settlements.
 Add(r,"OVERDUE","Warning",S(c,"SELECT COUNT(*) FROM financing_instruments f WHERE f.organization_id=@o AND f.state='Active' AND date(f.maturity_date_local)<date(printf('%04d-%02d-01',@y,@m),'start of month','+1 month','-1 day') AND (COALESCE((SELECT SUM(e.delta_minor) FROM financing_principal_evidence e WHERE e.instrument_id=f.id AND date(e.movement_date_local)<=date(printf('%04d-%02d-01',@y,@m),'start of month','+1 month','-1 day') AND NOT EXISTS(SELECT 1 FROM financing_principal_reversal_events rv WHERE rv.principal_evidence_id=e.id)),0)<>0 OR COALESCE((SELECT SUM(i.amount_minor) FROM financing_interest_evidence i JOIN accounting_documents d ON d.id=i.accounting_document_id WHERE i.instrument_id=f.id AND date(d.accounting_date_local)<=date(printf('%04d-%02d-01',@y,@m),'start of month','+1 month','-1 day') AND NOT EXISTS(SELECT 1 FROM financing_interest_reversal_events rv WHERE rv.interest_evidence_id=i.id)),0)-COALESCE((SELECT SUM(s.amount_minor) FROM financing_interest_settlement_evidence s WHERE s.instrument_id=f.id AND date(s.settlement_date_local)<=date(printf('%04d-%02d-01',@y,@m),'start of month','+1 month','-1 day') AND NOT EXISTS(SELECT 1 FROM financing_interest_settlement_reversal_events rv WHERE rv.settlement_evidence_id=s.id)),0)<>0);",org,y,m),"Overdue financing remains visible as warning.");}
 // Each pair whose reconciliation is missing or not a fresh match adds one to the blocker count.
 foreach(var ck in currencies){if(!reconService.IsFreshMatch(org,ck.Item1,ck.Item2,asOf))missingFreshReconciliationCount++;}
 // The item is added even when the count is zero.
 Add(r,"MISSING_OR_STALE_RECONCILIATION","Blocker",missingFreshReconciliationCount,"Every financing kind/currency needs a fresh matching month-end reconciliation.");return r;}
 static long S(SqliteConnection c,string sql,long o,int y,int m){using var z=c.CreateCommand();z.CommandText=sql;z.Parameters.AddWithValue("@o",o);z.Parameters.AddWithValue("@y",y);z.Parameters.AddWithValue("@m",m);return Convert.ToInt64(z.ExecuteScalar(),CultureInfo.InvariantCulture);}
 /// <summary>
 /// The totals grow by the count rather than by one, so five open interest runs add five blockers.
 /// Any severity other than Blocker counts as a warning.
 /// </summary>
 static void Add(FinancingHealthReport r,string code,string sev,long n,string msg){r.Items.Add(new FinancingHealthItem{Code=code,Severity=sev,Count=n,Message=msg});if(sev=="Blocker")r.Blockers+=n;else r.Warnings+=n;}}
