/*
 * Records the payment amount of a posted interest settlement document against the financing
 * instrument named by its FinancingInstrument component. It first checks that the document type
 * suits the instrument kind. It also checks that interest settled up to the document's accounting
 * date, plus this amount, stays within interest accrued up to that date. Every read and the insert
 * run in one transaction, and the method returns the evidence row id.
 */
using System;
using Microsoft.Data.Sqlite;
namespace NorvaFen.Accounting.Data {
/// <summary>Captures a fully-posted borrowing/receivable interest payment as exact settlement evidence.</summary>
public sealed class SqliteFinancingInterestSettlementEvidenceService {
 private readonly IAccountingConnectionFactory _c;
 public SqliteFinancingInterestSettlementEvidenceService(IAccountingConnectionFactory c){_c=c;}
 public long Capture(long documentId,long? user,DateTime utc){
  using(var connection=_c.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(connection)){
   long id,org,amount;string type,currency,date,kind;
   // The joins find the instrument by matching the component's dimension stable uid within the
   // document's organization. A document that is not Posted, or that has no matching instrument,
   // reads no row and throws.
   using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT f.id,d.organization_id,d.document_type,d.total_minor,d.currency_code,d.accounting_date_local,f.kind FROM accounting_documents d JOIN accounting_document_components x ON x.accounting_document_id=d.id AND x.component_code='FinancingInstrument' JOIN financing_instruments f ON f.stable_uid=x.dimension_value_stable_uid AND f.organization_id=d.organization_id WHERE d.id=@d AND d.status='Posted';";cmd.Parameters.AddWithValue("@d",documentId);using(var r=cmd.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Posted financing interest settlement document not found.");id=r.GetInt64(0);org=r.GetInt64(1);type=r.GetString(2);amount=r.GetInt64(3);currency=r.GetString(4);date=r.GetString(5);kind=r.GetString(6);}}
   // Borrowing instruments need BorrowingInterestPayment, and LoanReceivable instruments need
   // LoanInterestReceipt. The condition tests only these two kinds.
   if((kind=="Borrowing"&&type!="BorrowingInterestPayment")||(kind=="LoanReceivable"&&type!="LoanInterestReceipt"))throw new InvalidOperationException("Interest settlement document type does not match financing instrument kind.");
   long accrued,alreadyPaid;
   // Counts every non-reversed interest evidence row, of any evidence_kind, whose document is
   // dated on or before the settlement date.
   using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(SUM(e.amount_minor),0) FROM financing_interest_evidence e JOIN accounting_documents d ON d.id=e.accounting_document_id WHERE e.instrument_id=@i AND date(d.accounting_date_local)<=date(@date) AND NOT EXISTS(SELECT 1 FROM financing_interest_reversal_events rv WHERE rv.interest_evidence_id=e.id);";cmd.Parameters.AddWithValue("@i",id);cmd.Parameters.AddWithValue("@date",date);accrued=Convert.ToInt64(cmd.ExecuteScalar());}
   // Rows for this same document are excluded, so capturing a document again does not count its
   // own earlier evidence against it.
   using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(SUM(e.amount_minor),0) FROM financing_interest_settlement_evidence e WHERE e.instrument_id=@i AND e.accounting_document_id<>@d AND date(e.settlement_date_local)<=date(@date) AND NOT EXISTS(SELECT 1 FROM financing_interest_settlement_reversal_events rv WHERE rv.settlement_evidence_id=e.id);";cmd.Parameters.AddWithValue("@i",id);cmd.Parameters.AddWithValue("@d",documentId);cmd.Parameters.AddWithValue("@date",date);alreadyPaid=Convert.ToInt64(cmd.ExecuteScalar());}
   // Example: 1000 accrued and 600 already paid means a 500 payment throws, while a payment of 400
   // or less passes.
   if(alreadyPaid+amount>accrued)throw new InvalidOperationException("Interest settlement exceeds accrued interest.");
   long evidenceId;
   // INSERT OR IGNORE followed by a SELECT on accounting_document_id returns the stored evidence
   // row's id. That holds whether this call inserted the row or the insert was ignored.
   using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT OR IGNORE INTO financing_interest_settlement_evidence(stable_uid,organization_id,instrument_id,accounting_document_id,settlement_date_local,amount_minor,currency_code,created_at_utc,created_by_user_id)VALUES(@u,@o,@i,@d,@date,@a,@cur,@n,@by);SELECT id FROM financing_interest_settlement_evidence WHERE accounting_document_id=@d;";cmd.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@i",id);cmd.Parameters.AddWithValue("@d",documentId);cmd.Parameters.AddWithValue("@date",date);cmd.Parameters.AddWithValue("@a",amount);cmd.Parameters.AddWithValue("@cur",currency);cmd.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value);evidenceId=Convert.ToInt64(cmd.ExecuteScalar());}
   tx.Commit();return evidenceId;}
 }
}}
