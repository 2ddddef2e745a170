/*
 * Builds and stores one bank reconciliation run for an organization's bank account over a date
 * range. Run opens one connection and one transaction, then resolves the account's stable_uid. It
 * reads every statement line in range with any application evidence and sums a ledger total from
 * journal lines tagged with that uid. It then decides Match or Mismatch and inserts the run
 * followed by one item per line. The run insert has to come before the item inserts because each
 * item carries the new run id, and nothing is kept unless the Commit at the end is reached.
 */
using System; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteBankReconciliationRunService
    {
        /// <summary>
        /// A null factory fails at construction rather than on the first call to Run.
        /// </summary>
        private readonly IAccountingConnectionFactory _c; public SqliteBankReconciliationRunService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
        public BankReconciliationRunReport Run(long org,long bankAccountId,DateTime from,DateTime to,long? user,DateTime now)
        {
            // Ranges are compared by calendar date only, so equal from and to dates give a one-day
            // run. Non-positive ids or an inverted range throw before any connection is opened.
            if(org<=0||bankAccountId<=0||to.Date<from.Date)throw new InvalidOperationException("Bank reconciliation identity/range is invalid.");
            // Every command below is bound to tx, so the reads see one state and the writes are
            // kept together. If an exception escapes before Commit, the transaction is disposed
            // without committing, and no run or item rows remain.
            var r=new BankReconciliationRunReport{OrganizationId=org,BankAccountId=bankAccountId,FromLocal=from.Date,ToLocal=to.Date}; using SqliteConnection cn=_c.Open(); using var tx=SqliteAccountingConnectionFactory.BeginImmediate(cn);
            // ExecuteScalar yields null when no row matches, and Convert.ToString turns that into
            // an empty string, so a missing account or one in another organization throws here.
            // The uid is what the ledger query matches against the BankAccount dimension value.
            string uid; using(var q=cn.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT stable_uid FROM bank_accounts WHERE id=@b AND organization_id=@o LIMIT 1;";q.Parameters.AddWithValue("@b",bankAccountId);q.Parameters.AddWithValue("@o",org);uid=Convert.ToString(q.ExecuteScalar());if(string.IsNullOrWhiteSpace(uid))throw new InvalidOperationException("Bank account not found.");}
            // Income lines count as positive and any other direction as negative, so an Income
            // line of 1250 adds +1250 and another line of 400 adds -400 to the statement total.
            // With evidence the verified amount is bank debit minus bank credit, otherwise 0. The
            // checked block makes a long overflow in either total throw, which discards the whole
            // run. A line counts as unresolved unless it is Posted, has evidence and shows a zero
            // difference.
            using(var q=cn.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT l.id,l.state,l.direction,l.amount_minor,e.bank_debit_minor,e.bank_credit_minor,e.id FROM bank_statement_lines l JOIN bank_statement_imports i ON i.id=l.import_id LEFT JOIN bank_application_evidence e ON e.bank_statement_line_id=l.id WHERE i.organization_id=@o AND i.bank_account_id=@b AND date(l.transaction_date_local) BETWEEN date(@f) AND date(@t) ORDER BY l.transaction_date_local,l.id;";q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@b",bankAccountId);q.Parameters.AddWithValue("@f",from.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("@t",to.ToString("yyyy-MM-dd"));using var rd=q.ExecuteReader();while(rd.Read()){long sign=rd.GetString(2)=="Income"?rd.GetInt64(3):-rd.GetInt64(3);bool evidence=!rd.IsDBNull(6);long delta=evidence?(rd.GetInt64(4)-rd.GetInt64(5)):0;var item=new BankReconciliationItemRow{BankStatementLineId=rd.GetInt64(0),LineState=rd.GetString(1),ExpectedSignedMinor=sign,VerifiedSignedMinor=delta,EvidencePresent=evidence};r.Items.Add(item);checked{r.StatementSignedMinor+=sign;r.VerifiedSignedMinor+=delta;} if(item.LineState!="Posted"||!evidence||item.DifferenceMinor!=0)r.UnresolvedLineCount++;}}
            // The ledger side sums debit minus credit over journal lines in Posted or Reversed
            // entries dated in range and tagged with the BankAccount dimension value carrying the
            // account's uid. COALESCE gives 0 when no line matches.
            using(var q=cn.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COALESCE(SUM(jl.debit_minor-jl.credit_minor),0) FROM journal_entries j JOIN journal_entry_lines jl ON jl.journal_entry_id=j.id JOIN journal_line_dimensions jd ON jd.journal_entry_line_id=jl.id JOIN analytic_dimension_types dt ON dt.id=jd.dimension_type_id AND dt.code='BankAccount' JOIN analytic_dimension_values dv ON dv.id=jd.dimension_value_id AND dv.stable_uid=@uid WHERE j.organization_id=@o AND j.state IN('Posted','Reversed') AND date(j.entry_date_local) BETWEEN date(@f) AND date(@t);";q.Parameters.AddWithValue("@uid",uid);q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@f",from.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("@t",to.ToString("yyyy-MM-dd"));r.LedgerSignedMinor=Convert.ToInt64(q.ExecuteScalar());}
            // Match needs no unresolved line and all three totals equal. For example, statement,
            // verified and ledger totals of 850 each with one unposted line still give Mismatch.
            r.Status=r.UnresolvedLineCount==0&&r.StatementSignedMinor==r.VerifiedSignedMinor&&r.StatementSignedMinor==r.LedgerSignedMinor?"Match":"Mismatch";
            // The run gets a fresh upper-case GUID as its own stable_uid, separate from the
            // account uid read earlier. last_insert_rowid returns the new row id, which the item
            // inserts need. A missing user is stored as NULL.
            using(var q=cn.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO bank_reconciliation_runs(stable_uid,organization_id,bank_account_id,statement_from_local,statement_to_local,line_count,unresolved_line_count,statement_signed_minor,verified_signed_minor,ledger_signed_minor,difference_minor,status,created_at_utc,created_by_user_id) VALUES(@uid,@o,@b,@f,@t,@count,@unresolved,@statement,@verified,@ledger,@diff,@status,@now,@u);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@b",bankAccountId);q.Parameters.AddWithValue("@f",from.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("@t",to.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("@count",r.Items.Count);q.Parameters.AddWithValue("@unresolved",r.UnresolvedLineCount);q.Parameters.AddWithValue("@statement",r.StatementSignedMinor);q.Parameters.AddWithValue("@verified",r.VerifiedSignedMinor);q.Parameters.AddWithValue("@ledger",r.LedgerSignedMinor);q.Parameters.AddWithValue("@diff",r.DifferenceMinor);q.Parameters.AddWithValue("@status",r.Status);q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@u",user.HasValue?(object)user.Value:DBNull.Value);r.RunId=Convert.ToInt64(q.ExecuteScalar());}
            // Items are written in the order they were read, each tied to RunId, with evidence
            // stored as 1 or 0.
            foreach(var i in r.Items){using var q=cn.CreateCommand();q.Transaction=tx;q.CommandText="INSERT INTO bank_reconciliation_items(bank_reconciliation_run_id,bank_statement_line_id,line_state,expected_signed_minor,verified_signed_minor,difference_minor,evidence_present) VALUES(@run,@line,@state,@expected,@verified,@diff,@ev);";q.Parameters.AddWithValue("@run",r.RunId);q.Parameters.AddWithValue("@line",i.BankStatementLineId);q.Parameters.AddWithValue("@state",i.LineState);q.Parameters.AddWithValue("@expected",i.ExpectedSignedMinor);q.Parameters.AddWithValue("@verified",i.VerifiedSignedMinor);q.Parameters.AddWithValue("@diff",i.DifferenceMinor);q.Parameters.AddWithValue("@ev",i.EvidencePresent!=false?1:0);q.ExecuteNonQuery();}
            tx.Commit(); return r;
        }
    }}
