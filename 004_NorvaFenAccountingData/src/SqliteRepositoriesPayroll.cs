/*
 * Payroll persistence runs in three stages. Creating an employee also creates a matching Employee
 * analytic dimension value. Calculating a Draft run writes sealed evidence for each employee and
 * moves the run to Calculated. Applying turns that evidence into posted accrual documents.
 * Calculation runs in one transaction that commits only at the end. Application works item by item
 * on separate connections, so one item's failure marks only that item NeedsReview. Apply depends
 * on CalculateRun having run first: items are seeded only from calculation evidence, and Finalize
 * changes only runs that are Calculated, Applying or NeedsReview.
 */
using System;using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>Transactional payroll employee writer; no policy calculation.</summary>
    public sealed class SqlitePayrollEmployeeService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqlitePayrollEmployeeService(IAccountingConnectionFactory c)
        { _c=c??throw new ArgumentNullException("c"); }

        /// <summary>
        /// The draft is validated before any connection opens. The dimension value and the employee
        /// row are then written in one transaction that commits only after both inserts, so a
        /// failure in either leaves neither row.
        /// </summary>
        public long Create(PayrollEmployeeDraft x,long? user,DateTime utc)
        {
            PayrollEmployeePolicy.Demand(x);
            using(var conn=_c.Open()) using(var t=SqliteAccountingConnectionFactory.BeginImmediate(conn))
            {
                long dt; using(var cmd=conn.CreateCommand()){cmd.Transaction=t;cmd.CommandText="SELECT id FROM analytic_dimension_types WHERE code='Employee';";dt=Convert.ToInt64(cmd.ExecuteScalar());}
                // One uppercase GUID becomes the stable uid of both the dimension value and the
                // employee. BuildAccrual later tags document components with the employee's
                // stable_uid as the dimension value uid.
                string dv=Guid.NewGuid().ToString("D").ToUpperInvariant(); long dvId;
                using(var cmd=conn.CreateCommand()){cmd.Transaction=t;cmd.CommandText="INSERT INTO analytic_dimension_values(dimension_type_id,stable_uid,display_name,is_active)VALUES(@t,@u,@n,1);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@t",dt);cmd.Parameters.AddWithValue("@u",dv);cmd.Parameters.AddWithValue("@n",x.DisplayName.Trim());dvId=Convert.ToInt64(cmd.ExecuteScalar());}
                // Dates are stored as yyyy-MM-dd text. The currency is trimmed and uppercased, and
                // missing optional ids become NULL. created_at_utc and updated_at_utc receive the
                // same round-trip ("o") UTC timestamp.
                long id;using(var cmd=conn.CreateCommand()){cmd.Transaction=t;cmd.CommandText="INSERT INTO payroll_employees(stable_uid,organization_id,code,display_name,dimension_value_id,start_date_local,end_date_local,currency_code,default_cost_center_id,default_project_id,is_active,created_at_utc,updated_at_utc)VALUES(@u,@o,@c,@n,@d,@s,@e,@cur,@cc,@p,1,@now,@now);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@u",dv);cmd.Parameters.AddWithValue("@o",x.OrganizationId);cmd.Parameters.AddWithValue("@c",x.Code.Trim());cmd.Parameters.AddWithValue("@n",x.DisplayName.Trim());cmd.Parameters.AddWithValue("@d",dvId);cmd.Parameters.AddWithValue("@s",x.StartDateLocal.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@e",x.EndDateLocal.HasValue?(object)x.EndDateLocal.Value.Date.ToString("yyyy-MM-dd"):DBNull.Value);cmd.Parameters.AddWithValue("@cur",x.CurrencyCode.Trim().ToUpperInvariant());cmd.Parameters.AddWithValue("@cc",x.DefaultCostCenterId??(object)DBNull.Value);cmd.Parameters.AddWithValue("@p",x.DefaultProjectId??(object)DBNull.Value);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));id=Convert.ToInt64(cmd.ExecuteScalar());}
                t.Commit();return id;
            }
        }
    }

    /// <summary>Pure deterministic calculation and immutable evidence generation.</summary>
    public sealed class SqlitePayrollCalculationService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqlitePayrollCalculationService(IAccountingConnectionFactory c)
        { _c=c??throw new ArgumentNullException("c"); }

        /// <summary>
        /// Runs the same calculation as CalculateRun, with no database access.
        /// </summary>
        public PayrollCalculationResult CalculatePure(long gross,IEnumerable<PayrollRuleSnapshot> rules)
        { return PayrollCalculationPolicy.Calculate(gross,rules); }

        /// <summary>
        /// Returns the number of input rows processed. A run with no inputs still moves to
        /// Calculated and returns 0.
        /// </summary>
        public int CalculateRun(long runId,long? user,DateTime utc)
        {
            using(var conn=_c.Open()) using(var t=SqliteAccountingConnectionFactory.BeginImmediate(conn))
            {
                int year,month; string currency;
                // Only a run still in Draft can be calculated. Any other state throws before
                // anything is written.
                using(var cmd=conn.CreateCommand()){cmd.Transaction=t;cmd.CommandText="SELECT organization_id,year,month,currency_code FROM payroll_runs WHERE id=@r AND state='Draft';";cmd.Parameters.AddWithValue("@r",runId);using(var r=cmd.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Draft payroll run not found.");long org=r.GetInt64(0);year=r.GetInt32(1);month=r.GetInt32(2);currency=r.GetString(3);}}
                // Policy bindings are resolved as of the last day of the run's month. For example,
                // month 4 gives day 30, and month 2 of a leap year gives day 29.
                var day=new DateTime(year,month,DateTime.DaysInMonth(year,month)).ToString("yyyy-MM-dd");
                var inputs=new List<Tuple<long,long,long>>();
                // All inputs are buffered, ordered by employee, before the loop starts, because
                // the loop issues further commands on the same connection and transaction.
                using(var cmd=conn.CreateCommand()){cmd.Transaction=t;cmd.CommandText="SELECT id,employee_id,gross_input_minor FROM payroll_run_inputs WHERE run_id=@r ORDER BY employee_id;";cmd.Parameters.AddWithValue("@r",runId);using(var r=cmd.ExecuteReader())while(r.Read())inputs.Add(Tuple.Create(r.GetInt64(0),r.GetInt64(1),r.GetInt64(2)));}
                foreach(var local in inputs)
                {
                    long input=local.Item1,employee=local.Item2;long gross=local.Item3;
                    // The chosen binding must point to an Approved revision whose effective range
                    // covers the day. The latest effective_from wins, and ties go to the higher
                    // binding id. date() normalizes the stored text. An employee with no such
                    // binding throws, which abandons the whole run uncommitted.
                    long policyId; using(var cmd=conn.CreateCommand()){cmd.Transaction=t;cmd.CommandText=@"SELECT b.policy_revision_id FROM payroll_employee_policy_bindings b JOIN payroll_policy_revisions p ON p.id=b.policy_revision_id WHERE b.employee_id=@e AND p.state='Approved' AND date(b.effective_from)<=date(@d) AND (b.effective_to IS NULL OR date(b.effective_to)>=date(@d)) ORDER BY date(b.effective_from) DESC,b.id DESC LIMIT 1;";cmd.Parameters.AddWithValue("@e",employee);cmd.Parameters.AddWithValue("@d",day);object v=cmd.ExecuteScalar();if(v==null||v==DBNull.Value)throw new InvalidOperationException("No approved payroll policy bound to employee.");policyId=Convert.ToInt64(v);}    
                    var rules=new List<PayrollRuleSnapshot>();
                    // Rules are ordered by sort_order and then rule_code, so Calculate receives
                    // them in a stable order.
                    using(var cmd=conn.CreateCommand()){cmd.Transaction=t;cmd.CommandText="SELECT rule_code,rule_kind,basis_kind,rate_numerator,rate_denominator,fixed_minor,sort_order FROM payroll_policy_rules WHERE policy_revision_id=@p ORDER BY sort_order,rule_code;";cmd.Parameters.AddWithValue("@p",policyId);using(var r=cmd.ExecuteReader())while(r.Read())rules.Add(new PayrollRuleSnapshot{RuleCode=r.GetString(0),RuleKind=r.GetString(1),BasisKind=r.GetString(2),RateNumerator=r.GetInt64(3),RateDenominator=r.GetInt64(4),FixedMinor=r.GetInt64(5),SortOrder=r.GetInt32(6)});}
                    var result=PayrollCalculationPolicy.Calculate(gross,rules);
                    // The seal covers the ids and the four totals, but not the per-rule amounts
                    // written below.
                    string seal=Seal(runId,employee,policyId,result);
                    long calcId;using(var cmd=conn.CreateCommand()){cmd.Transaction=t;cmd.CommandText="INSERT INTO payroll_calculation_evidence(stable_uid,run_id,employee_id,policy_revision_id,gross_minor,employee_deductions_minor,employer_contributions_minor,net_pay_minor,currency_code,source_input_id,content_sha256,created_at_utc,created_by_user_id)VALUES(@u,@r,@e,@p,@g,@d,@er,@n,@c,@i,@s,@now,@by);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@r",runId);cmd.Parameters.AddWithValue("@e",employee);cmd.Parameters.AddWithValue("@p",policyId);cmd.Parameters.AddWithValue("@g",result.GrossMinor);cmd.Parameters.AddWithValue("@d",result.EmployeeDeductionsMinor);cmd.Parameters.AddWithValue("@er",result.EmployerContributionsMinor);cmd.Parameters.AddWithValue("@n",result.NetPayMinor);cmd.Parameters.AddWithValue("@c",currency);cmd.Parameters.AddWithValue("@i",input);cmd.Parameters.AddWithValue("@s",seal);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",user??(object)DBNull.Value);calcId=Convert.ToInt64(cmd.ExecuteScalar());}
                    foreach(var rr in result.Rules)using(var cmd=conn.CreateCommand()){cmd.Transaction=t;cmd.CommandText="INSERT INTO payroll_calculation_rule_evidence(calculation_id,rule_code,rule_kind,amount_minor)VALUES(@c,@r,@k,@a);";cmd.Parameters.AddWithValue("@c",calcId);cmd.Parameters.AddWithValue("@r",rr.RuleCode);cmd.Parameters.AddWithValue("@k",rr.RuleKind);cmd.Parameters.AddWithValue("@a",rr.AmountMinor);cmd.ExecuteNonQuery();}
                }
                // Compare-and-set: the update succeeds only if the run is still Draft. If another
                // caller moved it first, the count is not 1 and the exception discards all
                // evidence written in this transaction.
                using(var cmd=conn.CreateCommand()){cmd.Transaction=t;cmd.CommandText="UPDATE payroll_runs SET state='Calculated',calculated_at_utc=@n WHERE id=@r AND state='Draft';";cmd.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@r",runId);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Payroll run calculate compare-and-set failed.");}
                t.Commit();return inputs.Count;
            }
        }
        /// <summary>
        /// The hash material is the seven values joined by '|'. For example, run 7, employee 3,
        /// policy 2 and totals 100000, 15000, 20000, 85000 give "7|3|2|100000|15000|20000|85000".
        /// The result is 64 lowercase hex characters.
        /// </summary>
        public static string Seal(long run,long employee,long policy,PayrollCalculationResult x)
        {
            string material=run+"|"+employee+"|"+policy+"|"+x.GrossMinor+"|"+x.EmployeeDeductionsMinor+"|"+x.EmployerContributionsMinor+"|"+x.NetPayMinor;
            using(var s=System.Security.Cryptography.SHA256.Create()){byte[] h=s.ComputeHash(System.Text.Encoding.UTF8.GetBytes(material));var sb=new System.Text.StringBuilder(64);foreach(byte b in h)sb.Append(b.ToString("x2"));return sb.ToString();}
        }
    }

    /// <summary>Document bridge and posting/evidence application; idempotent through unique document keys and item ledger.</summary>
    public sealed class SqlitePayrollApplicationService
    {
        private readonly IAccountingConnectionFactory _c;
        private readonly IAccountingDocumentRepository _docs;
        private readonly SqliteAccountingPostingService _posting;
        public SqlitePayrollApplicationService(IAccountingConnectionFactory c,IAccountingDocumentRepository docs,SqliteAccountingPostingService posting)
        { _c=c??throw new ArgumentNullException("c");_docs=docs??throw new ArgumentNullException("docs");_posting=posting??throw new ArgumentNullException("posting"); }

        /// <summary>
        /// The document total is gross plus employer contributions, for example 100000 + 20000 =
        /// 120000. checked makes an overflow throw instead of wrapping. All four components carry
        /// the employee's dimension uid. The draft is validated before it is returned.
        /// </summary>
        public AccountingDocumentDraft BuildAccrual(long org,DateTime date,string cur,string employeeUid,PayrollCalculationResult x)
        {
            var d=new AccountingDocumentDraft{OrganizationId=org,DocumentType="PayrollAccrual",DocumentDateLocal=date,AccountingDateLocal=date,CurrencyCode=cur,TotalMinor=checked(x.GrossMinor+x.EmployerContributionsMinor),SourceKind="System",Memo="Payroll accrual"};
            d.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="PayrollGross",AmountMinor=x.GrossMinor,DimensionTypeCode="Employee",DimensionValueStableUid=employeeUid});
            d.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="PayrollEmployeeDeductions",AmountMinor=x.EmployeeDeductionsMinor,DimensionTypeCode="Employee",DimensionValueStableUid=employeeUid});
            d.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="PayrollEmployerContributions",AmountMinor=x.EmployerContributionsMinor,DimensionTypeCode="Employee",DimensionValueStableUid=employeeUid});
            d.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="PayrollNetPay",AmountMinor=x.NetPayMinor,DimensionTypeCode="Employee",DimensionValueStableUid=employeeUid});
            AccountingDocumentPolicy.DemandValidDraft(d);return d;
        }

        /// <summary>
        /// Seeds items for the run, then tries every Pending or NeedsReview item, so calling Apply
        /// again retries earlier failures. The run state is rolled up at the end.
        /// </summary>
        public void Apply(long runId,long? user,DateTime utc)
        {
            EnsureItems(runId);
            // Item ids are read up front and this connection is closed before any item is applied.
            var pending=new List<long>();using(var c=_c.Open()){using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT id FROM payroll_application_items WHERE run_id=@r AND state IN('Pending','NeedsReview') ORDER BY id;";cmd.Parameters.AddWithValue("@r",runId);using(var r=cmd.ExecuteReader())while(r.Read())pending.Add(r.GetInt64(0));}}
            // A failing item is marked NeedsReview with the exception message. Passing null as the
            // document keeps any document id already recorded, so a retry reuses that document.
            foreach(long id in pending)try{ApplyItem(id,user,utc);}catch(Exception ex){SetItem(id,null,"NeedsReview",ex.Message);}
            Finalize(runId,utc);
        }
        private void EnsureItems(long run)
        {
            // Each calculation evidence row of the run becomes a Pending item. INSERT OR IGNORE
            // skips rows that hit a constraint on the items table instead of failing the
            // statement.
            using(var c=_c.Open()){using(var cmd=c.CreateCommand()){cmd.CommandText="INSERT OR IGNORE INTO payroll_application_items(run_id,calculation_id,state) SELECT ce.run_id,ce.id,'Pending' FROM payroll_calculation_evidence ce WHERE ce.run_id=@r;";cmd.Parameters.AddWithValue("@r",run);cmd.ExecuteNonQuery();}}
        }
        /// <summary>
        /// Reads the item's evidence and run, creates the accrual document if none is recorded, and
        /// posts it or finds its journal entry. It then writes posting evidence and marks the item
        /// Applied.
        /// </summary>
        private void ApplyItem(long item,long? user,DateTime utc)
        {
            long calc,org,employee;long? existing;int year,month;string currency,uid;PayrollCalculationResult x;
            using(var c=_c.Open())
            using(var cmd=c.CreateCommand())
            {
                cmd.CommandText="SELECT i.calculation_id,i.accounting_document_id,r.organization_id,r.year,r.month,r.currency_code,e.id,e.stable_uid,ce.gross_minor,ce.employee_deductions_minor,ce.employer_contributions_minor,ce.net_pay_minor FROM payroll_application_items i JOIN payroll_calculation_evidence ce ON ce.id=i.calculation_id JOIN payroll_runs r ON r.id=ce.run_id JOIN payroll_employees e ON e.id=ce.employee_id WHERE i.id=@i;";
                cmd.Parameters.AddWithValue("@i",item);
                using(var r=cmd.ExecuteReader())
                {
                    if(!r.Read())throw new InvalidOperationException("Payroll application item not found.");
                    calc=r.GetInt64(0);existing=r.IsDBNull(1)?(long?)null:r.GetInt64(1);org=r.GetInt64(2);year=r.GetInt32(3);month=r.GetInt32(4);currency=r.GetString(5);employee=r.GetInt64(6);uid=r.GetString(7);
                    x=new PayrollCalculationResult{GrossMinor=r.GetInt64(8),EmployeeDeductionsMinor=r.GetInt64(9),EmployerContributionsMinor=r.GetInt64(10),NetPayMinor=r.GetInt64(11)};
                }
            }
            long docId;
            if(!existing.HasValue)
            {
                // The accounting date is the last day of the run's month, the same day calculation
                // used for policy lookup.
                var date=new DateTime(year,month,DateTime.DaysInMonth(year,month));
                docId=_docs.CreateDraft(BuildAccrual(org,date,currency,uid,x),user,utc).Id;
                // The document id is recorded straight after creation, so a later posting failure
                // leads a retry to the existing document rather than a second one.
                SetItem(item,docId,null,null);
            }
            else docId=existing.Value;
            long journal;
            // A document still in Draft is posted. Otherwise the lowest-id Posted or Reversed
            // journal entry for the document is reused.
            if(_docs.Get(docId).Status=="Draft") journal=_posting.Post(docId,user,utc).JournalEntryId;
            else{using(var c=_c.Open()){using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT id FROM journal_entries WHERE accounting_document_id=@d AND state IN('Posted','Reversed') ORDER BY id LIMIT 1;";cmd.Parameters.AddWithValue("@d",docId);journal=Convert.ToInt64(cmd.ExecuteScalar());}}}
            // Idempotency: ensure evidence row exists with concrete journal.
            using(var c=_c.Open()){using(var cmd=c.CreateCommand()){cmd.CommandText="INSERT OR IGNORE INTO payroll_posting_evidence(stable_uid,calculation_id,accounting_document_id,journal_entry_id,gross_minor,employee_deductions_minor,employer_contributions_minor,net_pay_minor,currency_code,created_at_utc,created_by_user_id)VALUES(@u,@c,@d,@j,@g,@de,@er,@n,@cur,@now,@by);";cmd.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@c",calc);cmd.Parameters.AddWithValue("@d",docId);cmd.Parameters.AddWithValue("@j",journal);cmd.Parameters.AddWithValue("@g",x.GrossMinor);cmd.Parameters.AddWithValue("@de",x.EmployeeDeductionsMinor);cmd.Parameters.AddWithValue("@er",x.EmployerContributionsMinor);cmd.Parameters.AddWithValue("@n",x.NetPayMinor);cmd.Parameters.AddWithValue("@cur",currency);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",user??(object)DBNull.Value);cmd.ExecuteNonQuery();}}
            // Passing a null error clears any error text left from an earlier failed attempt.
            SetItem(item,docId,"Applied",null);
        }
        /// <summary>
        /// COALESCE sets the document id only when none is stored yet, and a null state leaves the
        /// state unchanged. error_text is always overwritten, so a null clears it.
        /// </summary>
        private void SetItem(long item,long? doc,string state,string error)
        { using(var c=_c.Open()){using(var cmd=c.CreateCommand()){cmd.CommandText="UPDATE payroll_application_items SET accounting_document_id=COALESCE(accounting_document_id,@d),state=COALESCE(@s,state),error_text=@e WHERE id=@i;";cmd.Parameters.AddWithValue("@d",(object)doc??DBNull.Value);cmd.Parameters.AddWithValue("@s",(object)state??DBNull.Value);cmd.Parameters.AddWithValue("@e",(object)error??DBNull.Value);cmd.Parameters.AddWithValue("@i",item);cmd.ExecuteNonQuery();}} }
        /// <summary>
        /// The run becomes NeedsReview if any item needs review, otherwise Applying if any item is
        /// still Pending, otherwise Applied. A run with no items becomes Applied. applied_at_utc is
        /// set only when no item is Pending or NeedsReview. Runs in other states, such as Draft,
        /// are left unchanged.
        /// </summary>
        private void Finalize(long run,DateTime utc)
        { using(var c=_c.Open()){using(var cmd=c.CreateCommand()){cmd.CommandText="UPDATE payroll_runs SET state=CASE WHEN EXISTS(SELECT 1 FROM payroll_application_items WHERE run_id=@r AND state='NeedsReview') THEN 'NeedsReview' WHEN EXISTS(SELECT 1 FROM payroll_application_items WHERE run_id=@r AND state='Pending') THEN 'Applying' ELSE 'Applied' END,applied_at_utc=CASE WHEN NOT EXISTS(SELECT 1 FROM payroll_application_items WHERE run_id=@r AND state IN('Pending','NeedsReview')) THEN @n ELSE applied_at_utc END WHERE id=@r AND state IN('Calculated','Applying','NeedsReview');";cmd.Parameters.AddWithValue("@r",run);cmd.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));cmd.ExecuteNonQuery();}} }
    }
}
