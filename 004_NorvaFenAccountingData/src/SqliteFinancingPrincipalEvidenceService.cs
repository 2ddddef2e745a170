/*
 * Records principal movement evidence for a posted financing document and reports an instrument's
 * outstanding principal as of a date. Capture does all of its reads and its single insert inside
 * one transaction on one connection. It resolves the document's active instrument and checks that
 * the document type fits the instrument kind. If evidence already exists for the document, it
 * returns that; otherwise it inserts a new row, provided the resulting balance stays between zero
 * and the committed principal. Position sums the same non-reversed evidence up to a given day.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteFinancingPrincipalEvidenceService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteFinancingPrincipalEvidenceService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
        /// <summary>
        /// Repeated calls for the same document return the same evidence id, and nothing is written
        /// when evidence for the document already exists.
        /// </summary>
        public long Capture(long documentId,long? user,DateTime utc){
            using(var cn=_c.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(cn)){
                // The document must be Posted and carry a FinancingInstrument component whose
                // dimension value matches the stable uid of an Active instrument in the same
                // organization. Any miss ends in the not-found exception.
                const string source=
                "SELECT d.organization_id,d.document_type,d.total_minor,d.currency_code,d.accounting_date_local,f.id,f.kind FROM accounting_documents d JOIN accounting_document_components x ON x.accounting_document_id=d.id AND x.component_code='FinancingInstrument' AND x.dimension_type_code='FinancingInstrument' JOIN financing_instruments f ON f.stable_uid=x.dimension_value_stable_uid AND f.organization_id=d.organization_id WHERE d.id=@d AND d.status='Posted' AND f.state='Active';";
                long org,instrument,amount;string docType,cur,date,kind;
                using(var m=cn.CreateCommand()){m.Transaction=tx;m.CommandText=source;m.Parameters.AddWithValue("@d",documentId);using(var r=m.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Posted financing principal document/instrument not found.");org=r.GetInt64(0);docType=r.GetString(1);amount=r.GetInt64(2);cur=r.GetString(3);date=r.GetString(4);instrument=r.GetInt64(5);kind=r.GetString(6);}}
                // A Borrowing instrument accepts only drawdown and principal payment documents,
                // and a LoanReceivable instrument only disbursement and principal receipt
                // documents.
                if((kind=="Borrowing" && docType!="BorrowingDrawdown" && docType!="BorrowingPrincipalPayment") || (kind=="LoanReceivable" && docType!="LoanDisbursement" && docType!="LoanPrincipalReceipt")) throw new InvalidOperationException("Principal document type does not match financing instrument kind.");
                // Returning here disposes the transaction without a commit, and no row has been
                // written at this point.
                using(var m=cn.CreateCommand()){m.Transaction=tx;m.CommandText="SELECT id FROM financing_principal_evidence WHERE accounting_document_id=@d;";m.Parameters.AddWithValue("@d",documentId);var existing=m.ExecuteScalar();if(existing!=null&&existing!=DBNull.Value)return Convert.ToInt64(existing);}
                // Outstanding principal counts every evidence row of the instrument that has no
                // reversal event, with no date limit.
                long delta=FinancingPrincipalPolicy.DeltaFor(docType,amount); long current; using(var m=cn.CreateCommand()){m.Transaction=tx;m.CommandText="SELECT COALESCE(SUM(e.delta_minor),0) FROM financing_principal_evidence e WHERE e.instrument_id=@i AND NOT EXISTS(SELECT 1 FROM financing_principal_reversal_events rv WHERE rv.principal_evidence_id=e.id);";m.Parameters.AddWithValue("@i",instrument);current=Convert.ToInt64(m.ExecuteScalar());}
                long committed; using(var m=cn.CreateCommand()){m.Transaction=tx;m.CommandText="SELECT committed_principal_minor FROM financing_instruments WHERE id=@i;";m.Parameters.AddWithValue("@i",instrument);committed=Convert.ToInt64(m.ExecuteScalar());}
                // Both bounds apply to any delta. Example: committed 100000 and current 60000; a
                // delta of -70000 gives -10000 and fails here, while +50000 gives 110000 and fails
                // the next check.
                if(current+delta<0) throw new InvalidOperationException("Principal settlement exceeds outstanding principal.");
                if(current+delta>committed) throw new InvalidOperationException("Principal drawdown exceeds committed principal.");
                // A zero delta is labelled PrincipalSettlement. The trailing SELECT reads the id
                // by document, so a row kept by INSERT OR IGNORE still yields an id.
                long id; using(var m=cn.CreateCommand()){m.Transaction=tx;m.CommandText="INSERT OR IGNORE INTO financing_principal_evidence(stable_uid,organization_id,instrument_id,accounting_document_id,movement_date_local,delta_minor,currency_code,evidence_kind,created_at_utc,created_by_user_id)VALUES(@u,@o,@i,@d,@date,@delta,@cur,@k,@now,@by);SELECT id FROM financing_principal_evidence WHERE accounting_document_id=@d;";m.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());m.Parameters.AddWithValue("@o",org);m.Parameters.AddWithValue("@i",instrument);m.Parameters.AddWithValue("@d",documentId);m.Parameters.AddWithValue("@date",date);m.Parameters.AddWithValue("@delta",delta);m.Parameters.AddWithValue("@cur",cur);m.Parameters.AddWithValue("@k",delta>0?"Drawdown":"PrincipalSettlement");m.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));m.Parameters.AddWithValue("@by",(object)user??DBNull.Value);id=Convert.ToInt64(m.ExecuteScalar());}
                tx.Commit();return id;
            }
        }
        public FinancingPrincipalPosition Position(long instrumentId,DateTime asOf){
            using(var cn=_c.Open())using(var m=cn.CreateCommand()){
                // The LEFT JOIN keeps an instrument with no evidence, which yields 0. Evidence
                // with any reversal event is left out whatever the reversal's date, and date() on
                // both sides compares by day even when a stored value carries a time part.
                m.CommandText="SELECT f.kind,f.currency_code,COALESCE(SUM(CASE WHEN date(e.movement_date_local)<=date(@d) AND NOT EXISTS(SELECT 1 FROM financing_principal_reversal_events rv WHERE rv.principal_evidence_id=e.id) THEN e.delta_minor ELSE 0 END),0) FROM financing_instruments f LEFT JOIN financing_principal_evidence e ON e.instrument_id=f.id WHERE f.id=@i GROUP BY f.id,f.kind,f.currency_code;";
                m.Parameters.AddWithValue("@i",instrumentId);m.Parameters.AddWithValue("@d",asOf.ToString("yyyy-MM-dd"));
                using(var r=m.ExecuteReader()){
                    if(!r.Read())throw new InvalidOperationException("Financing instrument not found.");
                    return new FinancingPrincipalPosition{InstrumentId=instrumentId,Kind=r.GetString(0),CurrencyCode=r.GetString(1),OutstandingPrincipalMinor=r.GetInt64(2),AsOfDateLocal=asOf.Date};
                }
            }
        }
    }
}
