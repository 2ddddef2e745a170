/*
 * Turns a posted opening-balance document for an Active financing instrument into evidence rows.
 * The document's FinancingPrincipal component amount becomes an Opening principal row. A positive
 * FinancingAccruedInterest amount also becomes an Opening interest row. The instrument is found
 * through the principal component's dimension stable uid. Both inserts use INSERT OR IGNORE in one
 * transaction, and the count of rows actually inserted is returned.
 */
using System;
using Microsoft.Data.Sqlite;
namespace NorvaFen.Accounting.Data {
/// <summary>Captures a fully-posted financing opening balance as exact immutable evidence.</summary>
public sealed class SqliteFinancingOpeningBalanceEvidenceService {
 private readonly IAccountingConnectionFactory _c;
 public SqliteFinancingOpeningBalanceEvidenceService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public int Capture(long documentId,long? user,DateTime utc){
  using(var connection=_c.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(connection)){
   long instrumentId,org,principal,accrued;string currency,date,docType,kind;
   // The join requires a FinancingPrincipal component. A document without a
   // FinancingAccruedInterest component reads NULL in column 7, which is taken as 0.
   using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT f.id,d.organization_id,d.currency_code,d.accounting_date_local,d.document_type,f.kind,(SELECT amount_minor FROM accounting_document_components WHERE accounting_document_id=d.id AND component_code='FinancingPrincipal'),(SELECT amount_minor FROM accounting_document_components WHERE accounting_document_id=d.id AND component_code='FinancingAccruedInterest') FROM accounting_documents d JOIN accounting_document_components x ON x.accounting_document_id=d.id AND x.component_code='FinancingPrincipal' JOIN financing_instruments f ON f.stable_uid=x.dimension_value_stable_uid AND f.organization_id=d.organization_id WHERE d.id=@d AND d.status='Posted' AND f.state='Active';";cmd.Parameters.AddWithValue("@d",documentId);using(var r=cmd.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Posted financing opening document not found.");instrumentId=r.GetInt64(0);org=r.GetInt64(1);currency=r.GetString(2);date=r.GetString(3);docType=r.GetString(4);kind=r.GetString(5);principal=r.GetInt64(6);accrued=r.IsDBNull(7)?0:r.GetInt64(7);}}
   // Any kind other than Borrowing expects the Loan document type. The principal must be positive,
   // and accrued interest may be zero but not negative.
   string expected=kind=="Borrowing"?"BorrowingFinancingOpeningBalance":"LoanFinancingOpeningBalance";if(docType!=expected||principal<=0||accrued<0)throw new InvalidOperationException("Financing opening document kind/components are invalid.");
   int inserted=0;
   // The principal amount is stored as a positive delta with evidence_kind Opening and the
   // document's accounting date as the movement date.
   using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT OR IGNORE INTO financing_principal_evidence(stable_uid,organization_id,instrument_id,accounting_document_id,movement_date_local,delta_minor,currency_code,evidence_kind,created_at_utc,created_by_user_id)VALUES(@u,@o,@i,@d,@date,@p,@cur,'Opening',@n,@by);";cmd.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@i",instrumentId);cmd.Parameters.AddWithValue("@d",documentId);cmd.Parameters.AddWithValue("@date",date);cmd.Parameters.AddWithValue("@p",principal);cmd.Parameters.AddWithValue("@cur",currency);cmd.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value);inserted+=cmd.ExecuteNonQuery();}
   // Year and month come from characters 1–4 and 6–7 of the yyyy-MM-dd accounting date. Both
   // source watermark ids are 0 because this evidence comes from no interest run.
   if(accrued>0)using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT OR IGNORE INTO financing_interest_evidence(stable_uid,organization_id,instrument_id,accounting_document_id,year,month,amount_minor,currency_code,source_max_principal_evidence_id,source_max_terms_revision_id,created_at_utc,created_by_user_id,evidence_kind) VALUES(@u,@o,@i,@d,CAST(substr(@date,1,4) AS INTEGER),CAST(substr(@date,6,2) AS INTEGER),@a,@cur,0,0,@n,@by,'Opening');";cmd.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@i",instrumentId);cmd.Parameters.AddWithValue("@d",documentId);cmd.Parameters.AddWithValue("@date",date);cmd.Parameters.AddWithValue("@a",accrued);cmd.Parameters.AddWithValue("@cur",currency);cmd.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value);inserted+=cmd.ExecuteNonQuery();}
   // Returns 0, 1 or 2. Example: a first capture with accrued interest above zero returns 2. Rows
   // skipped by INSERT OR IGNORE add nothing.
   tx.Commit();return inserted;}
 }
}}
