/*
 * Records the tax movement produced by a posted settlement document for an indirect-tax settlement
 * run. Record checks, inside one immediate transaction, that the run, the document and the journal
 * entry belong together. It then maps the settlement kind to input and output deltas and inserts
 * the movement, returning its rowid.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
public sealed class SqliteIndirectTaxSettlementEvidenceService
{
 private readonly IAccountingConnectionFactory _c;
 public SqliteIndirectTaxSettlementEvidenceService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public long Record(long runId,long documentId,long journalId,string kind,long?user,DateTime utc){
 using(var c=_c.Open()){using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
 // A row comes back only when the document shares the run's organization and currency and is
 // Posted, and the journal entry is Posted and belongs to that document. Any mismatch throws
 // before anything is written.
 long org,amount;string cur,type,date;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT r.organization_id,r.currency_code,d.document_type,d.total_minor,d.accounting_date_local FROM indirect_tax_settlement_runs r JOIN accounting_documents d ON d.id=@d JOIN journal_entries j ON j.id=@j WHERE r.id=@r AND d.organization_id=r.organization_id AND d.currency_code=r.currency_code AND d.status='Posted' AND j.accounting_document_id=d.id AND j.state='Posted';";q.Parameters.AddWithValue("@r",runId);q.Parameters.AddWithValue("@d",documentId);q.Parameters.AddWithValue("@j",journalId);using(var r=q.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Indirect-tax settlement posted document mismatch.");org=r.GetInt64(0);cur=r.GetString(1);type=r.GetString(2);amount=r.GetInt64(3);date=r.GetString(4);}}
 // The kind must agree with the document type, and each delta is the negated document total. A
 // Netting document of 800 gives input -800 and output -800, a Payment gives only output -800, and
 // a Refund gives only input -800.
 long input=0,output=0;if(kind=="Netting"&&type=="IndirectTaxNetting"){input=-amount;output=-amount;}else if(kind=="Payment"&&type=="IndirectTaxPayment"){output=-amount;}else if(kind=="Refund"&&type=="IndirectTaxRefund"){input=-amount;}else throw new InvalidOperationException("Indirect-tax settlement kind/document mismatch.");
 // The movement takes the document's accounting date and uses the kind as its movement_kind. The
 // transaction commits before the id is returned.
 using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO indirect_tax_movements(stable_uid,organization_id,movement_date_local,movement_kind,input_delta_minor,output_delta_minor,currency_code,accounting_document_id,journal_entry_id,created_at_utc,created_by_user_id)VALUES(@u,@o,@date,@k,@i,@out,@c,@d,@j,@n,@by);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@date",date);q.Parameters.AddWithValue("@k",kind);q.Parameters.AddWithValue("@i",input);q.Parameters.AddWithValue("@out",output);q.Parameters.AddWithValue("@c",cur);q.Parameters.AddWithValue("@d",documentId);q.Parameters.AddWithValue("@j",journalId);q.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@by",(object)user??DBNull.Value);var id=Convert.ToInt64(q.ExecuteScalar());tx.Commit();return id;}}}}
}
}
