/*
 * Builds a readiness report for financing postings on a given date. It runs one count query per
 * required item, each on its own connection, and adds one pass or fail item per count. The six
 * account role bindings for the organization come first, then ten document types checked against
 * their expected posting rule handler keys. Every item passes only when its count is exactly one.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteFinancingReadinessService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteFinancingReadinessService(IAccountingConnectionFactory c){_c=c;}
        public FinancingReadinessReport Check(long org,DateTime d){
            var r=new FinancingReadinessReport();
            foreach(var role in new[]{"FinancingBorrowingPrincipal","FinancingLoanReceivable","FinancingAccruedInterestPayable","FinancingAccruedInterestReceivable","FinancingInterestExpense","FinancingInterestIncome"}) Role(r,org,d,role);
            // Each pair is a document type and the handler key its approved rule revision must
            // carry.
            foreach(var rule in new[]{
                new[]{"BorrowingDrawdown","BorrowingDrawdownV1"},new[]{"LoanDisbursement","LoanDisbursementV1"},
                new[]{"BorrowingPrincipalPayment","BorrowingPrincipalPaymentV1"},new[]{"LoanPrincipalReceipt","LoanPrincipalReceiptV1"},
                new[]{"BorrowingInterestAccrual","BorrowingInterestAccrualV1"},new[]{"LoanInterestAccrual","LoanInterestAccrualV1"},
                new[]{"BorrowingInterestPayment","BorrowingInterestPaymentV1"},new[]{"LoanInterestReceipt","LoanInterestReceiptV1"},
                new[]{"BorrowingFinancingOpeningBalance","BorrowingFinancingOpeningBalanceV1"},
                new[]{"LoanFinancingOpeningBalance","LoanFinancingOpeningBalanceV1"}}) Rule(r,d,rule[0],rule[1]);
            return r;
        }
        /// <summary>
        /// Counts the role's bindings effective on d whose account is active. The dates compare as
        /// text against the yyyy-MM-dd string. Zero bindings fail, and so do two overlapping ones.
        /// </summary>
        private void Role(FinancingReadinessReport r,long o,DateTime d,string role){using(var cn=_c.Open())using(var m=cn.CreateCommand()){m.CommandText="SELECT COUNT(*) FROM account_role_bindings b JOIN accounts a ON a.id=b.account_id WHERE b.organization_id=@o AND b.role_code=@r AND b.effective_from<=@d AND (b.effective_to IS NULL OR b.effective_to>=@d) AND a.is_active=1;";m.Parameters.AddWithValue("@o",o);m.Parameters.AddWithValue("@r",role);m.Parameters.AddWithValue("@d",d.ToString("yyyy-MM-dd"));long c=Convert.ToInt64(m.ExecuteScalar());r.Items.Add(new FinancingReadinessItem{Code="ROLE:"+role,Passed=c==1,Message=c==1?"Role binding ready.":"Role binding must resolve exactly once."});}}
        /// <summary>
        /// Counts approved revisions of active rules for the type that carry this handler key and
        /// are effective on d. Two active rules for the type, or two overlapping approved
        /// revisions, give a count above one and fail.
        /// </summary>
        private void Rule(FinancingReadinessReport r,DateTime d,string type,string key){using(var cn=_c.Open())using(var m=cn.CreateCommand()){m.CommandText="SELECT COUNT(*) FROM posting_rules p JOIN posting_rule_revisions x ON x.posting_rule_id=p.id WHERE p.document_type=@t AND p.is_active=1 AND x.is_approved=1 AND x.handler_key=@k AND x.effective_from<=@d AND (x.effective_to IS NULL OR x.effective_to>=@d);";m.Parameters.AddWithValue("@t",type);m.Parameters.AddWithValue("@k",key);m.Parameters.AddWithValue("@d",d.ToString("yyyy-MM-dd"));long c=Convert.ToInt64(m.ExecuteScalar());r.Items.Add(new FinancingReadinessItem{Code="RULE:"+type,Passed=c==1,Message=c==1?"Posting rule ready.":"Approved posting rule must resolve exactly once."});}}
    }
}
