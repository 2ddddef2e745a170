/*
 * Compares the indirect-tax subledger, the sum of movement deltas, with general ledger balances on
 * the accounts bound to the input and output tax roles, and stores each comparison as a
 * reconciliation run. Run reads both sides inside one immediate transaction, so movement totals
 * and ledger totals come from the same state of the database. It then records the figures, their
 * differences, a status from IndirectTaxReconciliationPolicy, and the highest movement id and
 * journal line id that were counted.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
public sealed class SqliteIndirectTaxReconciliationService
{
 private readonly IAccountingConnectionFactory _c;
 public SqliteIndirectTaxReconciliationService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public IndirectTaxReconciliationResult Run(long org,string cur,DateTime asOf,long?user,DateTime utc){
 cur=IndirectTaxPolicy.Currency(cur);using(var c=_c.Open()){using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
 // Movements dated on or before the as-of date are summed for each side. COALESCE turns an empty
 // set into zeros, and MAX(id) acts as a watermark for the newest movement included.
 long inputSub,outputSub,maxMove;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COALESCE(SUM(input_delta_minor),0),COALESCE(SUM(output_delta_minor),0),COALESCE(MAX(id),0) FROM indirect_tax_movements WHERE organization_id=@o AND currency_code=@c AND date(movement_date_local)<=date(@d);";q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@c",cur);q.Parameters.AddWithValue("@d",asOf.ToString("yyyy-MM-dd"));using(var r=q.ExecuteReader()){r.Read();inputSub=r.GetInt64(0);outputSub=r.GetInt64(1);maxMove=r.GetInt64(2);}}
 // maxLine is passed by reference, so after both calls it holds the highest journal line id seen
 // across the input and output roles.
 long maxLine=0;var inputLedger=Ledger(c,tx,org,cur,asOf,"InputTaxRecoverable",false,ref maxLine);var outputLedger=Ledger(c,tx,org,cur,asOf,"OutputTaxLiability",true,ref maxLine);
 // Differences are stored as ledger minus subledger: a ledger of 1200 against a subledger of 1000
 // stores 200.
 var status=IndirectTaxReconciliationPolicy.Status(inputSub,inputLedger,outputSub,outputLedger);long runId;using(var ins=c.CreateCommand()){ins.Transaction=tx;ins.CommandText="INSERT INTO indirect_tax_reconciliation_runs(stable_uid,organization_id,currency_code,as_of_date_local,input_subledger_minor,input_ledger_minor,input_difference_minor,output_subledger_minor,output_ledger_minor,output_difference_minor,status,source_max_movement_id,source_max_journal_line_id,created_at_utc,created_by_user_id)VALUES(@u,@o,@c,@d,@si,@li,@di,@so,@lo,@do,@s,@m,@l,@n,@by);SELECT last_insert_rowid();";ins.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());ins.Parameters.AddWithValue("@o",org);ins.Parameters.AddWithValue("@c",cur);ins.Parameters.AddWithValue("@d",asOf.ToString("yyyy-MM-dd"));ins.Parameters.AddWithValue("@si",inputSub);ins.Parameters.AddWithValue("@li",inputLedger);ins.Parameters.AddWithValue("@di",inputLedger-inputSub);ins.Parameters.AddWithValue("@so",outputSub);ins.Parameters.AddWithValue("@lo",outputLedger);ins.Parameters.AddWithValue("@do",outputLedger-outputSub);ins.Parameters.AddWithValue("@s",status);ins.Parameters.AddWithValue("@m",maxMove);ins.Parameters.AddWithValue("@l",maxLine);ins.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));ins.Parameters.AddWithValue("@by",(object)user??DBNull.Value);runId=Convert.ToInt64(ins.ExecuteScalar());}tx.Commit();return new IndirectTaxReconciliationResult{RunId=runId,InputSubledgerMinor=inputSub,InputLedgerMinor=inputLedger,OutputSubledgerMinor=outputSub,OutputLedgerMinor=outputLedger,Status=status};}}}
 /// <summary>
 /// Input tax is read debit-normal and output tax credit-normal, so a line with credit 500 and
 /// debit 0 adds 500 to the output balance. A line counts only if its account was bound to the role
 /// on the entry date, and Reversed entries are included alongside Posted ones.
 /// </summary>
 private static long Ledger(SqliteConnection c,SqliteTransaction tx,long o,string cur,DateTime d,string role,bool creditNormal,ref long max){using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COALESCE(SUM(CASE WHEN @cr=1 THEN l.credit_minor-l.debit_minor ELSE l.debit_minor-l.credit_minor END),0),COALESCE(MAX(l.id),0) FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id JOIN account_role_bindings b ON b.organization_id=e.organization_id AND b.account_id=l.account_id AND b.role_code=@r AND date(b.effective_from)<=date(e.entry_date_local) AND (b.effective_to IS NULL OR date(b.effective_to)>=date(e.entry_date_local)) WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND l.currency_code=@c AND date(e.entry_date_local)<=date(@d);";q.Parameters.AddWithValue("@cr",creditNormal?1:0);q.Parameters.AddWithValue("@r",role);q.Parameters.AddWithValue("@o",o);q.Parameters.AddWithValue("@c",cur);q.Parameters.AddWithValue("@d",d.ToString("yyyy-MM-dd"));using(var r=q.ExecuteReader()){r.Read();max=Math.Max(max,r.GetInt64(1));return r.GetInt64(0);}}}
}
}
