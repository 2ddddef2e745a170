/*
 * Checks and records payroll state in SQLite for one organization and currency. The health service
 * runs four blocker queries up to the end of a month and reports one count per check. The
 * opening-balance service inserts opening liability evidence. The policy service takes a revision
 * through its workflow: CreateDraft, then AddRule while the revision is still Draft, then Approve,
 * which seals it with a SHA-256 of its content, then Bind to attach it to employees. The
 * reconciliation service compares subledger evidence totals with ledger role balances. It stores
 * the result together with the highest source ids it read, and the health check and IsFreshMatch
 * both read those stored runs.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;
namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Builds a PayrollHealthReport from four SQL checks. A returned report always holds exactly
    /// four items, one per check, including checks whose count is 0.
    /// </summary>
    public sealed class SqlitePayrollHealthService
    {
        /// <summary>
        /// Connection factory. Each public method in these services opens its own connection and
        /// disposes it before returning.
        /// </summary>
        readonly IAccountingConnectionFactory _c;
        public SqlitePayrollHealthService(IAccountingConnectionFactory c)
        { _c = c ?? throw new ArgumentNullException(nameof(c)); }
        public PayrollHealthReport Check(long org,int year,int month,string cur)
        {
            // The cutoff is the last day of the requested month as yyyy-MM-dd. For example, year
            // 2024 and month 2 give "2024-02-29".
            var report=new PayrollHealthReport(); var through=new DateTime(year,month,DateTime.DaysInMonth(year,month)).ToString("yyyy-MM-dd");
            using(var c=_c.Open()){
                // Counts runs still in Draft, Calculated, Applying or NeedsReview in any period up
                // to and including the month. With y=2024 and m=3, runs for 2023-12 and 2024-03
                // are counted, but not 2024-04.
                Add(c,report,"RUNS","Blocker","SELECT COUNT(*) FROM payroll_runs WHERE organization_id=@o AND currency_code=@c AND (year<@y OR (year=@y AND month<=@m)) AND state IN('Draft','Calculated','Applying','NeedsReview');",org,year,month,cur,through,"Unresolved payroll run exists.");
                // Counts calculation evidence in periods up to the month that has no posting
                // evidence row referencing it through calculation_id.
                Add(c,report,"POSTING_EVIDENCE","Blocker","SELECT COUNT(*) FROM payroll_calculation_evidence e JOIN payroll_runs r ON r.id=e.run_id WHERE r.organization_id=@o AND r.currency_code=@c AND (r.year<@y OR (r.year=@y AND r.month<=@m)) AND NOT EXISTS(SELECT 1 FROM payroll_posting_evidence p WHERE p.calculation_id=e.id);",org,year,month,cur,through,"Payroll calculation lacks posting evidence.");
                // Net payable is posted net pay plus opening net payable minus NetPay settlements,
                // each limited to dates on or before the cutoff. A run's date is the last day of
                // its period: printf builds '2024-02-01', and 'start of month' +1 month -1 day
                // turns it into 2024-02-29. The CASE yields 1 when the total is below zero,
                // otherwise 0.
                Add(c,report,"NEGATIVE_LIABILITY","Blocker","SELECT CASE WHEN (COALESCE((SELECT SUM(p.net_pay_minor) FROM payroll_posting_evidence p JOIN payroll_calculation_evidence ce ON ce.id=p.calculation_id JOIN payroll_runs rr ON rr.id=ce.run_id WHERE rr.organization_id=@o AND p.currency_code=@c AND date(printf('%04d-%02d-01',rr.year,rr.month),'start of month','+1 month','-1 day')<=date(@end)),0)+COALESCE((SELECT SUM(net_payable_minor) FROM payroll_opening_balance_evidence WHERE organization_id=@o AND currency_code=@c AND date(as_of_date_local)<=date(@end)),0)-COALESCE((SELECT SUM(amount_minor) FROM payroll_settlement_evidence WHERE organization_id=@o AND currency_code=@c AND settlement_kind='NetPay' AND date(settlement_date_local)<=date(@end)),0))<0 THEN 1 ELSE 0 END;",org,year,month,cur,through,"Payroll net liability cannot be negative.");
                // Yields 1 only when runs exist up to the month and no reconciliation run with
                // status Match, flagged fresh and dated on or after the cutoff exists. With no
                // payroll runs at all, this check yields 0.
                Add(c,report,"RECONCILIATION","Blocker","SELECT CASE WHEN EXISTS(SELECT 1 FROM payroll_runs WHERE organization_id=@o AND currency_code=@c AND (year<@y OR (year=@y AND month<=@m))) AND NOT EXISTS(SELECT 1 FROM payroll_reconciliation_runs rr JOIN payroll_reconciliation_freshness f ON f.run_id=rr.id WHERE rr.organization_id=@o AND rr.currency_code=@c AND rr.status='Match' AND f.is_fresh=1 AND date(rr.as_of_date_local)>=date(@end)) THEN 1 ELSE 0 END;",org,year,month,cur,through,"Payroll reconciliation is missing or stale.");
            }return report;
        }
        /// <summary>
        /// Binds the same five parameters to every check and stores the scalar as Count. For the
        /// CASE-based checks, Count is therefore 0 or 1.
        /// </summary>
        static void Add(SqliteConnection c,PayrollHealthReport r,string code,string severity,string sql,long org,int y,int m,string cur,string end,string message)
        { using(var k=c.CreateCommand()){ k.CommandText=sql;k.Parameters.AddWithValue("@o",org);k.Parameters.AddWithValue("@y",y);k.Parameters.AddWithValue("@m",m);k.Parameters.AddWithValue("@c",cur);k.Parameters.AddWithValue("@end",end);r.Items.Add(new PayrollHealthItem{Code=code,Severity=severity,Count=Convert.ToInt64(k.ExecuteScalar()),Message=message});}}
    }
    /// <summary>
    /// Inserts one opening-balance evidence row. The negative-liability check and reconciliation
    /// both add these rows to their sums.
    /// </summary>
    public sealed class SqlitePayrollOpeningBalanceEvidenceService
    {
        readonly IAccountingConnectionFactory _c;
        public SqlitePayrollOpeningBalanceEvidenceService(IAccountingConnectionFactory c)
        { _c=c??throw new ArgumentNullException(nameof(c)); }
        public long Record(long org,long doc,long journal,long net,long ded,long employer,string cur,DateTime asOf,long? user,DateTime utc)
        {
            // All ids must be positive and every amount non-negative, with at least one amount
            // above zero. So amounts (0, 500, 0) pass, while (0, 0, 0) or any negative amount
            // throws before a connection opens.
            if(org<=0||doc<=0||journal<=0||net<0||ded<0||employer<0||net+ded+employer<=0)throw new InvalidOperationException("Payroll opening evidence invalid.");
            // The stable uid is a new upper-case GUID. asOf is stored as a date only, and utc is
            // stored as an ISO round-trip string. The method returns the new row id from
            // last_insert_rowid.
            using(var c=_c.Open()) using(var k=c.CreateCommand()){k.CommandText="INSERT INTO payroll_opening_balance_evidence(stable_uid,organization_id,accounting_document_id,journal_entry_id,net_payable_minor,deduction_liability_minor,employer_liability_minor,currency_code,as_of_date_local,created_at_utc,created_by_user_id)VALUES(@u,@o,@d,@j,@n,@de,@e,@c,@dt,@now,@by);SELECT last_insert_rowid();";k.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());k.Parameters.AddWithValue("@o",org);k.Parameters.AddWithValue("@d",doc);k.Parameters.AddWithValue("@j",journal);k.Parameters.AddWithValue("@n",net);k.Parameters.AddWithValue("@de",ded);k.Parameters.AddWithValue("@e",employer);k.Parameters.AddWithValue("@c",cur);k.Parameters.AddWithValue("@dt",asOf.Date.ToString("yyyy-MM-dd"));k.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));k.Parameters.AddWithValue("@by",(object)user??DBNull.Value);return Convert.ToInt64(k.ExecuteScalar());}
        }
    }
    /// <summary>
    /// Manages policy revisions and their rules. A revision takes rules only while in Draft, and
    /// Approve moves it to Approved while stamping a content hash.
    /// </summary>
    public sealed class SqlitePayrollPolicyService
    {
        readonly IAccountingConnectionFactory _c;
        public SqlitePayrollPolicyService(IAccountingConnectionFactory c)
        { _c=c??throw new ArgumentNullException(nameof(c)); }
        public long CreateDraft(long org,string code,int revision,DateTime from,long? user,DateTime utc)
        {
            // Rejects a non-positive organization or revision number and a blank code. The code is
            // trimmed before it is stored, and the row always starts in state Draft.
            if(org<=0||string.IsNullOrWhiteSpace(code)||revision<=0)throw new InvalidOperationException("Payroll policy identity invalid.");
            using(var c=_c.Open()) using(var k=c.CreateCommand()){k.CommandText="INSERT INTO payroll_policy_revisions(stable_uid,organization_id,code,revision_no,effective_from,state,created_at_utc,created_by_user_id)VALUES(@u,@o,@c,@r,@f,'Draft',@n,@by);SELECT last_insert_rowid();";k.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());k.Parameters.AddWithValue("@o",org);k.Parameters.AddWithValue("@c",code.Trim());k.Parameters.AddWithValue("@r",revision);k.Parameters.AddWithValue("@f",from.Date.ToString("yyyy-MM-dd"));k.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));k.Parameters.AddWithValue("@by",(object)user??DBNull.Value);return Convert.ToInt64(k.ExecuteScalar());}
        }
        /// <summary>
        /// Checks the snapshot with PayrollPolicyRulePolicy.Demand before opening a connection,
        /// then inserts the rule. The rule code is trimmed before it is stored.
        /// </summary>
        public long AddRule(long revision,PayrollRuleSnapshot r)
        {
            PayrollPolicyRulePolicy.Demand(r);
            // The INSERT only takes rows from a revision still in Draft; for any other revision
            // nothing is inserted, changes() is 0 and the query returns 0, not a new rule id.
            using(var c=_c.Open()) using(var k=c.CreateCommand()){k.CommandText="INSERT INTO payroll_policy_rules(stable_uid,policy_revision_id,rule_code,rule_kind,basis_kind,rate_numerator,rate_denominator,fixed_minor,sort_order) SELECT @u,@p,@c,@k,@b,@n,@d,@f,@s FROM payroll_policy_revisions p WHERE p.id=@p AND p.state='Draft';SELECT CASE WHEN changes()=1 THEN last_insert_rowid() ELSE 0 END;";k.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());k.Parameters.AddWithValue("@p",revision);k.Parameters.AddWithValue("@c",r.RuleCode.Trim());k.Parameters.AddWithValue("@k",r.RuleKind);k.Parameters.AddWithValue("@b",r.BasisKind);k.Parameters.AddWithValue("@n",r.RateNumerator);k.Parameters.AddWithValue("@d",r.RateDenominator);k.Parameters.AddWithValue("@f",r.FixedMinor);k.Parameters.AddWithValue("@s",r.SortOrder);return Convert.ToInt64(k.ExecuteScalar());}
        }
        /// <summary>
        /// Reads the draft header and rules, hashes them, and flips the state inside one
        /// transaction. Any throw before Commit leaves the revision in Draft, and the method
        /// returns the hash it stored.
        /// </summary>
        public string Approve(long revision,long? user,DateTime utc)
        {
            using(var c=_c.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){var h='|';string head;var rules=new List<string>();string sha;
            // The header line is organization, code, revision, effective_from and effective_to
            // joined by '|', with a null effective_to written as an empty string. For example:
            // "7|STD|3|2024-01-01|". A revision that is missing or not in Draft throws here.
            using(var k=c.CreateCommand()){k.Transaction=tx;k.CommandText="SELECT organization_id,code,revision_no,effective_from,COALESCE(effective_to,'') FROM payroll_policy_revisions WHERE id=@p AND state='Draft';";k.Parameters.AddWithValue("@p",revision);using(var r=k.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Draft payroll policy not found.");head=r.GetInt64(0)+"|"+r.GetString(1)+"|"+r.GetInt32(2)+"|"+r.GetString(3)+"|"+r.GetString(4);}}
            // Rules are ordered by sort_order and then rule_code, so the same rule set always
            // yields the same text and hash whatever order the rules were inserted in.
            using(var k=c.CreateCommand()){k.Transaction=tx;k.CommandText="SELECT rule_code,rule_kind,basis_kind,rate_numerator,rate_denominator,fixed_minor,sort_order FROM payroll_policy_rules WHERE policy_revision_id=@p ORDER BY sort_order,rule_code;";k.Parameters.AddWithValue("@p",revision);using(var r=k.ExecuteReader()) while(r.Read())rules.Add(r.GetString(0)+h+r.GetString(1)+h+r.GetString(2)+h+r.GetInt64(3)+h+r.GetInt64(4)+h+r.GetInt64(5)+h+r.GetInt32(6));}
            // Hashes the header, a newline, and the rule lines joined by newlines. A revision with
            // no rules hashes the header followed by a lone "\n".
            sha=Sha((head??"")+"\n"+string.Join("\n",rules));
            // The state='Draft' guard makes the UPDATE touch exactly one row. Any other count
            // throws, and the transaction is then never committed.
            using(var k=c.CreateCommand()){k.Transaction=tx;k.CommandText="UPDATE payroll_policy_revisions SET state='Approved',content_sha256=@s,approved_at_utc=@n,approved_by_user_id=@by WHERE id=@p AND state='Draft';";k.Parameters.AddWithValue("@s",sha);k.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));k.Parameters.AddWithValue("@by",(object)user??DBNull.Value);k.Parameters.AddWithValue("@p",revision);if(k.ExecuteNonQuery()!=1)throw new InvalidOperationException("Payroll policy approval failed.");}
            tx.Commit();return sha;}
        }
        /// <summary>
        /// Inserts a binding without checking the revision's state. A null end date is stored as
        /// NULL, and both dates are reduced to yyyy-MM-dd.
        /// </summary>
        public void Bind(long employee,long revision,DateTime from,DateTime? to,long? user,DateTime utc)
        { using(var c=_c.Open()) using(var k=c.CreateCommand()){k.CommandText="INSERT INTO payroll_employee_policy_bindings(employee_id,policy_revision_id,effective_from,effective_to,created_at_utc,created_by_user_id)VALUES(@e,@p,@f,@t,@n,@by);";k.Parameters.AddWithValue("@e",employee);k.Parameters.AddWithValue("@p",revision);k.Parameters.AddWithValue("@f",from.Date.ToString("yyyy-MM-dd"));k.Parameters.AddWithValue("@t",(object)(to?.Date.ToString("yyyy-MM-dd"))??DBNull.Value);k.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));k.Parameters.AddWithValue("@by",(object)user??DBNull.Value);k.ExecuteNonQuery();}}
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 text as 64 lower-case hex characters.
        /// </summary>
        static string Sha(string s){using(var a=System.Security.Cryptography.SHA256.Create()){var h=a.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));var b=new System.Text.StringBuilder(64);foreach(var x in h)b.Append(x.ToString("x2"));return b.ToString();}}
    }
    /// <summary>
    /// Reconciles three payroll liabilities, namely net pay, employee deductions and employer
    /// contributions. Subledger totals come from evidence and ledger totals from journal lines, up
    /// to an as-of date.
    /// </summary>
    public sealed class SqlitePayrollReconciliationService
    {
        readonly IAccountingConnectionFactory _c;
        public SqlitePayrollReconciliationService(IAccountingConnectionFactory c)
        { _c=c??throw new ArgumentNullException(nameof(c)); }
        public PayrollReconciliationResult Run(long org,string cur,DateTime asOf,long? user,DateTime utc)
        {
            // Normalizes the currency before any query, so " usd " becomes "USD". After trimming
            // the code must be exactly three characters.
            cur=(cur??"").Trim().ToUpperInvariant();if(org<=0||cur.Length!=3)throw new InvalidOperationException("Payroll reconciliation identity invalid.");
            using(var c=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
            // Records high-water ids of the rows visible at the as-of date, and the run row stores
            // them. Every query here is bound to tx, so the sums, the ids and the insert all come
            // from one transaction.
            long src=Max(c,tx,"payroll_posting_evidence",org,cur,asOf), srco=MaxOpening(c,tx,org,cur,asOf), srs=Max(c,tx,"payroll_settlement_evidence",org,cur,asOf), srr=MaxReversal(c,tx,org,asOf);
            // Each subledger figure is opening plus posted minus settled. For example, opening
            // 2000, posted 10000 and settled 9000 give netS = 3000. The other two lines apply the
            // same formula with their own columns and settlement kinds.
            var netS=Opening(c,tx,org,cur,asOf,"net_payable_minor")+Posting(c,tx,org,cur,asOf,"net_pay_minor")-Settlement(c,tx,org,cur,asOf,"NetPay");
            var decS=Opening(c,tx,org,cur,asOf,"deduction_liability_minor")+Posting(c,tx,org,cur,asOf,"employee_deductions_minor")-Settlement(c,tx,org,cur,asOf,"EmployeeDeduction");
            var empS=Opening(c,tx,org,cur,asOf,"employer_liability_minor")+Posting(c,tx,org,cur,asOf,"employer_contributions_minor")-Settlement(c,tx,org,cur,asOf,"EmployerContribution");
            // srl ends as the largest journal line id across the three roles, taken by folding
            // each call's out value through Math.Max.
            long srl,max;var netL=Ledger(c,tx,org,cur,asOf,"PayrollEmployeePayable",out srl);
            var decL=Ledger(c,tx,org,cur,asOf,"PayrollEmployeeDeductionLiability",out max);srl=Math.Max(srl,max);
            var empL=Ledger(c,tx,org,cur,asOf,"PayrollEmployerContributionLiability",out max);srl=Math.Max(srl,max);
            // PayrollReconciliationPolicy.Status turns the three subledger/ledger pairs into the
            // stored status. The health check and IsFreshMatch look for the value 'Match'.
            string status=PayrollReconciliationPolicy.Status(netS,netL,decS,decL,empS,empL);long id;
            // Each difference is stored as ledger minus subledger. For example, netS 3000 and netL
            // 2500 store -500.
            using(var k=c.CreateCommand()){k.Transaction=tx;k.CommandText="INSERT INTO payroll_reconciliation_runs(stable_uid,organization_id,currency_code,as_of_date_local,net_subledger_minor,net_ledger_minor,net_difference_minor,deduction_subledger_minor,deduction_ledger_minor,deduction_difference_minor,employer_subledger_minor,employer_ledger_minor,employer_difference_minor,status,source_max_posting_evidence_id,source_max_opening_evidence_id,source_max_settlement_evidence_id,source_max_reversal_event_id,source_max_journal_line_id,created_at_utc,created_by_user_id)VALUES(@u,@o,@c,@d,@ns,@nl,@nd,@ds,@dl,@dd,@es,@el,@ed,@st,@p,@op,@s,@r,@l,@n,@by);SELECT last_insert_rowid();";k.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());k.Parameters.AddWithValue("@o",org);k.Parameters.AddWithValue("@c",cur);k.Parameters.AddWithValue("@d",asOf.Date.ToString("yyyy-MM-dd"));k.Parameters.AddWithValue("@ns",netS);k.Parameters.AddWithValue("@nl",netL);k.Parameters.AddWithValue("@nd",netL-netS);k.Parameters.AddWithValue("@ds",decS);k.Parameters.AddWithValue("@dl",decL);k.Parameters.AddWithValue("@dd",decL-decS);k.Parameters.AddWithValue("@es",empS);k.Parameters.AddWithValue("@el",empL);k.Parameters.AddWithValue("@ed",empL-empS);k.Parameters.AddWithValue("@st",status);k.Parameters.AddWithValue("@p",src);k.Parameters.AddWithValue("@op",srco);k.Parameters.AddWithValue("@s",srs);k.Parameters.AddWithValue("@r",srr);k.Parameters.AddWithValue("@l",srl);k.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));k.Parameters.AddWithValue("@by",(object)user??DBNull.Value);id=Convert.ToInt64(k.ExecuteScalar());}
            // Commit happens only after the insert succeeds. The returned result echoes the
            // normalized currency and all six totals.
            tx.Commit();return new PayrollReconciliationResult{RunId=id,CurrencyCode=cur,NetSubledgerMinor=netS,NetLedgerMinor=netL,DeductionSubledgerMinor=decS,DeductionLedgerMinor=decL,EmployerSubledgerMinor=empS,EmployerLedgerMinor=empL,Status=status};}
        }
        /// <summary>
        /// Looks only at the newest run (highest id) whose as-of date equals asOf exactly. It
        /// returns false when there is no such run, or when that run is not a fresh Match, even if
        /// an older run for that date matched.
        /// </summary>
        public bool IsFreshMatch(long org,string cur,DateTime asOf)
        { using(var c=_c.Open())using(var k=c.CreateCommand()){k.CommandText="SELECT CASE WHEN r.status='Match' AND f.is_fresh=1 THEN 1 ELSE 0 END FROM payroll_reconciliation_runs r JOIN payroll_reconciliation_freshness f ON f.run_id=r.id WHERE r.organization_id=@o AND r.currency_code=@c AND date(r.as_of_date_local)=date(@d) ORDER BY r.id DESC LIMIT 1;";k.Parameters.AddWithValue("@o",org);k.Parameters.AddWithValue("@c",cur);k.Parameters.AddWithValue("@d",asOf.Date.ToString("yyyy-MM-dd"));var x=k.ExecuteScalar();return x!=null && x!=DBNull.Value && Convert.ToInt64(x)==1;}}
        /// <summary>
        /// Sums one posting column over runs whose period end is on or before the date, skipping
        /// posting evidence that has a 'Posting' reversal event. The column name is concatenated
        /// into the SQL, and Run passes only fixed column names.
        /// </summary>
        static long Posting(SqliteConnection c,SqliteTransaction tx,long o,string cur,DateTime d,string col)
        { using(var k=c.CreateCommand()){k.Transaction=tx;k.CommandText="SELECT COALESCE(SUM(p."+col+"),0) FROM payroll_posting_evidence p JOIN payroll_calculation_evidence ce ON ce.id=p.calculation_id JOIN payroll_runs r ON r.id=ce.run_id WHERE r.organization_id=@o AND p.currency_code=@c AND date(printf('%04d-%02d-01',r.year,r.month),'start of month','+1 month','-1 day')<=date(@d) AND NOT EXISTS(SELECT 1 FROM payroll_reversal_events x WHERE x.evidence_kind='Posting' AND x.evidence_id=p.id);";k.Parameters.AddWithValue("@o",o);k.Parameters.AddWithValue("@c",cur);k.Parameters.AddWithValue("@d",d.Date.ToString("yyyy-MM-dd"));return Convert.ToInt64(k.ExecuteScalar());}}
        /// <summary>
        /// Sums one opening column up to the date, excluding rows that have an 'Opening' reversal
        /// event.
        /// </summary>
        static long Opening(SqliteConnection c,SqliteTransaction tx,long o,string cur,DateTime d,string col)
        { using(var k=c.CreateCommand()){k.Transaction=tx;k.CommandText="SELECT COALESCE(SUM(o."+col+"),0) FROM payroll_opening_balance_evidence o WHERE o.organization_id=@o AND o.currency_code=@c AND date(o.as_of_date_local)<=date(@d) AND NOT EXISTS(SELECT 1 FROM payroll_reversal_events x WHERE x.evidence_kind='Opening' AND x.evidence_id=o.id);";k.Parameters.AddWithValue("@o",o);k.Parameters.AddWithValue("@c",cur);k.Parameters.AddWithValue("@d",d.Date.ToString("yyyy-MM-dd"));return Convert.ToInt64(k.ExecuteScalar());}}
        /// <summary>
        /// Sums one settlement kind up to the date, excluding settlements that have a 'Settlement'
        /// reversal event.
        /// </summary>
        static long Settlement(SqliteConnection c,SqliteTransaction tx,long o,string cur,DateTime d,string kind)
        { using(var k=c.CreateCommand()){k.Transaction=tx;k.CommandText="SELECT COALESCE(SUM(s.amount_minor),0) FROM payroll_settlement_evidence s WHERE s.organization_id=@o AND s.currency_code=@c AND s.settlement_kind=@k AND date(s.settlement_date_local)<=date(@d) AND NOT EXISTS(SELECT 1 FROM payroll_reversal_events x WHERE x.evidence_kind='Settlement' AND x.evidence_id=s.id);";k.Parameters.AddWithValue("@o",o);k.Parameters.AddWithValue("@c",cur);k.Parameters.AddWithValue("@k",kind);k.Parameters.AddWithValue("@d",d.Date.ToString("yyyy-MM-dd"));return Convert.ToInt64(k.ExecuteScalar());}}
        /// <summary>
        /// The balance is credit minus debit, so a liability account reads positive. A line counts
        /// only if its account held the role on the entry's own date and the entry is Posted or
        /// Reversed. The out value is the highest matching line id, or 0 when none match.
        /// </summary>
        static long Ledger(SqliteConnection c,SqliteTransaction tx,long o,string cur,DateTime d,string role,out long maxLine)
        { using(var k=c.CreateCommand()){k.Transaction=tx;k.CommandText="SELECT COALESCE(SUM(l.credit_minor-l.debit_minor),0),COALESCE(MAX(l.id),0) FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id JOIN account_role_bindings b ON b.organization_id=e.organization_id AND b.account_id=l.account_id AND b.role_code=@r AND date(b.effective_from)<=date(e.entry_date_local) AND (b.effective_to IS NULL OR date(b.effective_to)>=date(e.entry_date_local)) WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND l.currency_code=@c AND date(e.entry_date_local)<=date(@d);";k.Parameters.AddWithValue("@r",role);k.Parameters.AddWithValue("@o",o);k.Parameters.AddWithValue("@c",cur);k.Parameters.AddWithValue("@d",d.Date.ToString("yyyy-MM-dd"));using(var r=k.ExecuteReader()){r.Read();maxLine=r.GetInt64(1);return r.GetInt64(0);}}
        }
        /// <summary>
        /// Only the exact posting table name selects the posting query. Any other name, including
        /// the settlement table Run passes, runs the settlement query.
        /// </summary>
        static long Max(SqliteConnection c,SqliteTransaction tx,string table,long o,string cur,DateTime d)
        { using(var k=c.CreateCommand()){k.Transaction=tx;if(table=="payroll_posting_evidence")k.CommandText="SELECT COALESCE(MAX(p.id),0) FROM payroll_posting_evidence p JOIN payroll_calculation_evidence ce ON ce.id=p.calculation_id JOIN payroll_runs r ON r.id=ce.run_id WHERE r.organization_id=@o AND p.currency_code=@c AND date(printf('%04d-%02d-01',r.year,r.month),'start of month','+1 month','-1 day')<=date(@d);";else k.CommandText="SELECT COALESCE(MAX(id),0) FROM payroll_settlement_evidence WHERE organization_id=@o AND currency_code=@c AND date(settlement_date_local)<=date(@d);";k.Parameters.AddWithValue("@o",o);k.Parameters.AddWithValue("@c",cur);k.Parameters.AddWithValue("@d",d.Date.ToString("yyyy-MM-dd"));return Convert.ToInt64(k.ExecuteScalar());}}
        /// <summary>
        /// Highest opening evidence id dated on or before the date, or 0 when there is none.
        /// </summary>
        static long MaxOpening(SqliteConnection c,SqliteTransaction tx,long o,string cur,DateTime d)
        { using(var k=c.CreateCommand()){k.Transaction=tx;k.CommandText="SELECT COALESCE(MAX(id),0) FROM payroll_opening_balance_evidence WHERE organization_id=@o AND currency_code=@c AND date(as_of_date_local)<=date(@d);";k.Parameters.AddWithValue("@o",o);k.Parameters.AddWithValue("@c",cur);k.Parameters.AddWithValue("@d",d.Date.ToString("yyyy-MM-dd"));return Convert.ToInt64(k.ExecuteScalar());}}
        /// <summary>
        /// Filters reversal events by organization and by the date of their reversal journal entry,
        /// with no currency filter.
        /// </summary>
        static long MaxReversal(SqliteConnection c,SqliteTransaction tx,long o,DateTime d)
        { using(var k=c.CreateCommand()){k.Transaction=tx;k.CommandText="SELECT COALESCE(MAX(x.id),0) FROM payroll_reversal_events x JOIN journal_entries j ON j.id=x.reversal_journal_entry_id WHERE x.organization_id=@o AND date(j.entry_date_local)<=date(@d);";k.Parameters.AddWithValue("@o",o);k.Parameters.AddWithValue("@d",d.Date.ToString("yyyy-MM-dd"));return Convert.ToInt64(k.ExecuteScalar());}}
    }
}
