/*
 * Reconciles financing subledger evidence against general-ledger balances for one organization,
 * instrument kind and currency as of a day, and stores each run. Run does every read and the
 * insert in one transaction. It reads principal and net interest from the evidence tables, and
 * ledger balances for the kind's principal and accrued-interest roles. It also reads the highest
 * row id of each source table and stores these as watermarks. IsFreshMatch reads the newest stored
 * run for the same key together with its freshness row.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteFinancingReconciliationService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteFinancingReconciliationService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
        /// <summary>
        /// Any kind other than Borrowing maps to the loan roles, here and in IRole.
        /// </summary>
        static string PRole(string k){return k=="Borrowing"?"FinancingBorrowingPrincipal":"FinancingLoanReceivable";}
        static string IRole(string k){return k=="Borrowing"?"FinancingAccruedInterestPayable":"FinancingAccruedInterestReceivable";}
        public FinancingReconciliationResult Run(long org,string kind,string cur,DateTime asOf,long? user,DateTime utc){
            // The currency is trimmed and upper-cased before the length check, so " usd" passes as
            // USD and null fails. asOf keeps only its date part.
            kind=FinancingInstrumentKinds.Demand(kind);cur=(cur??"").Trim().ToUpperInvariant();if(cur.Length!=3)throw new InvalidOperationException("Financing reconciliation currency is invalid.");asOf=asOf.Date;
            using(var cn=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(cn)){
                // Principal subledger: the deltas of non-reversed evidence whose movement date is
                // on or before asOf.
                long principal=S(cn,tx,"SELECT COALESCE(SUM(e.delta_minor),0) FROM financing_principal_evidence e JOIN financing_instruments f ON f.id=e.instrument_id WHERE e.organization_id=@o AND f.kind=@k AND e.currency_code=@cur AND date(e.movement_date_local)<=date(@d) AND NOT EXISTS(SELECT 1 FROM financing_principal_reversal_events r WHERE r.principal_evidence_id=e.id);",org,kind,cur,asOf);
                // Net interest subledger: accrued interest dated by its accounting document, minus
                // settlements dated by settlement date, each counted only without reversal events.
                // Example: 12000 accrued and 5000 settled give 7000.
                long interest=S(cn,tx,"SELECT COALESCE(SUM(e.amount_minor),0) FROM financing_interest_evidence e JOIN financing_instruments f ON f.id=e.instrument_id JOIN accounting_documents d ON d.id=e.accounting_document_id WHERE e.organization_id=@o AND f.kind=@k AND e.currency_code=@cur AND date(d.accounting_date_local)<=date(@d) AND NOT EXISTS(SELECT 1 FROM financing_interest_reversal_events r WHERE r.interest_evidence_id=e.id);",org,kind,cur,asOf)
                 -S(cn,tx,"SELECT COALESCE(SUM(e.amount_minor),0) FROM financing_interest_settlement_evidence e JOIN financing_instruments f ON f.id=e.instrument_id WHERE e.organization_id=@o AND f.kind=@k AND e.currency_code=@cur AND date(e.settlement_date_local)<=date(@d) AND NOT EXISTS(SELECT 1 FROM financing_interest_settlement_reversal_events r WHERE r.settlement_evidence_id=e.id);",org,kind,cur,asOf);
                // Each ledger call also returns, through out, the highest journal line id it
                // summed.
                long pl,pmax,il,imax;pl=Ledger(cn,tx,org,kind,cur,asOf,PRole(kind),out pmax);il=Ledger(cn,tx,org,kind,cur,asOf,IRole(kind),out imax);
                // These maxima include evidence that has been reversed; each is 0 when no row
                // matches.
                long pevidence=MaxP(cn,tx,org,kind,cur,asOf),ievidence=MaxI(cn,tx,org,kind,cur,asOf),sevidence=MaxS(cn,tx,org,kind,cur,asOf);
                // Reversal maxima filter by the date of the reversed evidence, not by the
                // reversal's own date.
                long prev=MaxPR(cn,tx,org,kind,cur,asOf),irev=MaxIR(cn,tx,org,kind,cur,asOf),srev=MaxSR(cn,tx,org,kind,cur,asOf);
                // Differences are ledger minus subledger. Example: a principal ledger of 500000
                // and a subledger of 480000 give +20000 and status Difference even when interest
                // matches. maxLine keeps the larger of the two ledger line maxima.
                long maxLine=Math.Max(pmax,imax); long pdiff=pl-principal,idiff=il-interest; string status=pdiff==0&&idiff==0?"Match":"Difference"; long id;
                // last_insert_rowid() runs on the same connection right after the INSERT, so it
                // returns the new run's id.
                using(var m=cn.CreateCommand()){m.Transaction=tx;m.CommandText="INSERT INTO financing_reconciliation_runs(stable_uid,organization_id,kind,currency_code,as_of_date_local,principal_subledger_minor,principal_ledger_minor,principal_difference_minor,interest_subledger_minor,interest_ledger_minor,interest_difference_minor,status,source_max_principal_evidence_id,source_max_interest_evidence_id,source_max_settlement_evidence_id,source_max_principal_reversal_id,source_max_interest_reversal_id,source_max_settlement_reversal_id,source_max_journal_line_id,created_at_utc,created_by_user_id)VALUES(@u,@o,@k,@cur,@d,@ps,@pl,@pd,@is,@il,@idiff,@st,@mp,@mi,@ms,@mpr,@mir,@msr,@ml,@n,@by);SELECT last_insert_rowid();";m.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());m.Parameters.AddWithValue("@o",org);m.Parameters.AddWithValue("@k",kind);m.Parameters.AddWithValue("@cur",cur);m.Parameters.AddWithValue("@d",asOf.ToString("yyyy-MM-dd"));m.Parameters.AddWithValue("@ps",principal);m.Parameters.AddWithValue("@pl",pl);m.Parameters.AddWithValue("@pd",pdiff);m.Parameters.AddWithValue("@is",interest);m.Parameters.AddWithValue("@il",il);m.Parameters.AddWithValue("@idiff",idiff);m.Parameters.AddWithValue("@st",status);m.Parameters.AddWithValue("@mp",pevidence);m.Parameters.AddWithValue("@mi",ievidence);m.Parameters.AddWithValue("@ms",sevidence);m.Parameters.AddWithValue("@mpr",prev);m.Parameters.AddWithValue("@mir",irev);m.Parameters.AddWithValue("@msr",srev);m.Parameters.AddWithValue("@ml",maxLine);m.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));m.Parameters.AddWithValue("@by",(object)user??DBNull.Value);id=Convert.ToInt64(m.ExecuteScalar());}
                tx.Commit();return new FinancingReconciliationResult{RunId=id,Kind=kind,CurrencyCode=cur,PrincipalSubledgerMinor=principal,PrincipalLedgerMinor=pl,InterestSubledgerMinor=interest,InterestLedgerMinor=il,Status=status};
            }
        }
        /// <summary>
        /// Only the newest run (highest id) for the exact organization, kind, currency and day is
        /// read. The inner join passes over runs without a freshness row. No row at all, or a
        /// status other than Match, or a run not flagged fresh, gives false.
        /// </summary>
        public bool IsFreshMatch(long org,string kind,string cur,DateTime asOf){
            kind=FinancingInstrumentKinds.Demand(kind);cur=(cur??"").Trim().ToUpperInvariant();using(var cn=_c.Open())using(var m=cn.CreateCommand()){m.CommandText="SELECT CASE WHEN rr.status='Match' AND fr.is_fresh=1 THEN 1 ELSE 0 END FROM financing_reconciliation_runs rr JOIN financing_reconciliation_freshness fr ON fr.run_id=rr.id WHERE rr.organization_id=@o AND rr.kind=@k AND rr.currency_code=@cur AND date(rr.as_of_date_local)=date(@d) ORDER BY rr.id DESC LIMIT 1;";m.Parameters.AddWithValue("@o",org);m.Parameters.AddWithValue("@k",kind);m.Parameters.AddWithValue("@cur",cur);m.Parameters.AddWithValue("@d",asOf.Date.ToString("yyyy-MM-dd"));object x=m.ExecuteScalar();return x!=null&&x!=DBNull.Value&&Convert.ToInt64(x)==1;}
        }
        /// <summary>
        /// Sums debit minus credit for LoanReceivable and credit minus debit otherwise, so each
        /// role reads positive on its normal side. A line counts only when its account is bound to
        /// the role on the entry's own date, compared with the leading ten characters of
        /// entry_date_local. Both Posted and Reversed entries are included. The aggregate always
        /// yields one row, so Read is not checked.
        /// </summary>
        static long Ledger(SqliteConnection c,SqliteTransaction tx,long o,string k,string cur,DateTime d,string role,out long maxLine){using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="SELECT COALESCE(SUM(CASE WHEN @debit=1 THEN l.debit_minor-l.credit_minor ELSE l.credit_minor-l.debit_minor END),0),COALESCE(MAX(l.id),0) FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id JOIN account_role_bindings b ON b.organization_id=e.organization_id AND b.account_id=l.account_id AND b.role_code=@role AND b.effective_from<=substr(e.entry_date_local,1,10) AND (b.effective_to IS NULL OR b.effective_to>=substr(e.entry_date_local,1,10)) WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND l.currency_code=@cur AND date(e.entry_date_local)<=date(@d);";m.Parameters.AddWithValue("@debit",k=="LoanReceivable"?1:0);m.Parameters.AddWithValue("@role",role);m.Parameters.AddWithValue("@o",o);m.Parameters.AddWithValue("@cur",cur);m.Parameters.AddWithValue("@d",d.ToString("yyyy-MM-dd"));using(var r=m.ExecuteReader()){r.Read();maxLine=r.GetInt64(1);return r.GetInt64(0);}}}
        /// <summary>
        /// Binds the same four parameters for any query passed in. The query must return a non-null
        /// scalar, and each caller wraps its aggregate in COALESCE for that.
        /// </summary>
        static long S(SqliteConnection c,SqliteTransaction tx,string sql,long o,string k,string cur,DateTime d){using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText=sql;m.Parameters.AddWithValue("@o",o);m.Parameters.AddWithValue("@k",k);m.Parameters.AddWithValue("@cur",cur);m.Parameters.AddWithValue("@d",d.ToString("yyyy-MM-dd"));return Convert.ToInt64(m.ExecuteScalar());}}
        static long Q(SqliteConnection c,SqliteTransaction tx,string sql,long o,string k,string cur,DateTime d){return S(c,tx,sql,o,k,cur,d);}
        /// <summary>
        /// Each maximum query mirrors the matching subledger filter but without the reversal
        /// exclusion.
        /// </summary>
        static long MaxP(SqliteConnection c,SqliteTransaction tx,long o,string k,string cur,DateTime d){return Q(c,tx,"SELECT COALESCE(MAX(e.id),0) FROM financing_principal_evidence e JOIN financing_instruments f ON f.id=e.instrument_id WHERE e.organization_id=@o AND f.kind=@k AND e.currency_code=@cur AND date(e.movement_date_local)<=date(@d);",o,k,cur,d);}
        static long MaxI(SqliteConnection c,SqliteTransaction tx,long o,string k,string cur,DateTime d){return Q(c,tx,"SELECT COALESCE(MAX(e.id),0) FROM financing_interest_evidence e JOIN financing_instruments f ON f.id=e.instrument_id JOIN accounting_documents x ON x.id=e.accounting_document_id WHERE e.organization_id=@o AND f.kind=@k AND e.currency_code=@cur AND date(x.accounting_date_local)<=date(@d);",o,k,cur,d);}
        static long MaxS(SqliteConnection c,SqliteTransaction tx,long o,string k,string cur,DateTime d){return Q(c,tx,"SELECT COALESCE(MAX(e.id),0) FROM financing_interest_settlement_evidence e JOIN financing_instruments f ON f.id=e.instrument_id WHERE e.organization_id=@o AND f.kind=@k AND e.currency_code=@cur AND date(e.settlement_date_local)<=date(@d);",o,k,cur,d);}
        static long MaxPR(SqliteConnection c,SqliteTransaction tx,long o,string k,string cur,DateTime d){return Q(c,tx,"SELECT COALESCE(MAX(rv.id),0) FROM financing_principal_reversal_events rv JOIN financing_principal_evidence e ON e.id=rv.principal_evidence_id JOIN financing_instruments f ON f.id=e.instrument_id WHERE e.organization_id=@o AND f.kind=@k AND e.currency_code=@cur AND date(e.movement_date_local)<=date(@d);",o,k,cur,d);}
        static long MaxIR(SqliteConnection c,SqliteTransaction tx,long o,string k,string cur,DateTime d){return Q(c,tx,"SELECT COALESCE(MAX(rv.id),0) FROM financing_interest_reversal_events rv JOIN financing_interest_evidence e ON e.id=rv.interest_evidence_id JOIN financing_instruments f ON f.id=e.instrument_id JOIN accounting_documents x ON x.id=e.accounting_document_id WHERE e.organization_id=@o AND f.kind=@k AND e.currency_code=@cur AND date(x.accounting_date_local)<=date(@d);",o,k,cur,d);}
        static long MaxSR(SqliteConnection c,SqliteTransaction tx,long o,string k,string cur,DateTime d){return Q(c,tx,"SELECT COALESCE(MAX(rv.id),0) FROM financing_interest_settlement_reversal_events rv JOIN financing_interest_settlement_evidence e ON e.id=rv.settlement_evidence_id JOIN financing_instruments f ON f.id=e.instrument_id WHERE e.organization_id=@o AND f.kind=@k AND e.currency_code=@cur AND date(e.settlement_date_local)<=date(@d);",o,k,cur,d);}
    }
}
