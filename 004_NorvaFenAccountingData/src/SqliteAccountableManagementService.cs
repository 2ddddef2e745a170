/*
 * Four services over SQLite handle accountable persons. Creating or updating a person also writes
 * a matching Employee analytic dimension value, linked by a shared stable uid, and an audit row,
 * all in one immediate transaction. Readiness checks count role bindings and approved posting
 * rules that are effective on a date. Settlement allocates an amount between two posted documents
 * of the same person, capped by what is still unallocated. Reversed allocations never count
 * towards that cap. The workbench adds per-person counts of open documents to the
 * outstanding-service rows, using the same rule for reversed allocations.
 */
using System; using System.Data; using System.Globalization; using System.IO; using System.Security.Cryptography; using System.Text; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core; using NorvaFen.Accounting.Integration;
namespace NorvaFen.Accounting.Data {
public sealed class SqliteAccountablePersonService {
 private readonly IAccountingConnectionFactory _c;
 public SqliteAccountablePersonService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
 /// <summary>
 /// The uppercase GUID becomes the stable_uid of both the person row and the dimension value, which
 /// is how Update and Load find each other later. The second insert copies its type id from
 /// analytic_dimension_types. If there is no Employee type it inserts zero rows, and with several
 /// such types it inserts more than one. Either count throws, so Commit is never reached and the
 /// person insert is not kept. external_key holds the new row id as invariant text, so id 42 is
 /// stored as "42".
 /// </summary>
 public long Create(AccountablePersonDraft d,long? user,DateTime now){if(d==null||d.OrganizationId<=0)throw new InvalidOperationException("Organization/accountable person required.");string code=AccountablePersonPolicy.DemandCode(d.Code),name=AccountablePersonPolicy.DemandName(d.DisplayName);int days=AccountablePersonPolicy.DemandSettlementDays(d.DefaultSettlementDays);string uid=Guid.NewGuid().ToString("D").ToUpperInvariant();using(var c=_c.Open()){using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){long id;using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="INSERT INTO accountable_persons(stable_uid,organization_id,code,display_name,tax_id,default_settlement_days,is_active,memo,created_at_utc,updated_at_utc) VALUES(@uid,@o,@code,@name,@tax,@days,1,@memo,@now,@now);SELECT last_insert_rowid();";m.Parameters.AddWithValue("@uid",uid);m.Parameters.AddWithValue("@o",d.OrganizationId);m.Parameters.AddWithValue("@code",code);m.Parameters.AddWithValue("@name",name);m.Parameters.AddWithValue("@tax",Db(d.TaxId));m.Parameters.AddWithValue("@days",days);m.Parameters.AddWithValue("@memo",Db(d.Memo));m.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));id=Convert.ToInt64(m.ExecuteScalar(),CultureInfo.InvariantCulture);}using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="INSERT INTO analytic_dimension_values(dimension_type_id,stable_uid,display_name,external_system,external_key,is_active) SELECT id,@uid,@name,'Accounting',@key,1 FROM analytic_dimension_types WHERE code='Employee';";m.Parameters.AddWithValue("@uid",uid);m.Parameters.AddWithValue("@name",name);m.Parameters.AddWithValue("@key",id.ToString(CultureInfo.InvariantCulture));if(m.ExecuteNonQuery()!=1)throw new InvalidOperationException("Employee analytic dimension is missing.");}Audit(c,tx,d.OrganizationId,user,"ACCOUNTABLE_PERSON_CREATE",id,now);tx.Commit();return id;}}}
 /// <summary>
 /// The lookup runs first and inside the transaction. It yields the organization for the audit row
 /// and the uid that targets the dimension value. Code, tax id and organization cannot be changed
 /// here. The dimension update must touch exactly one row, otherwise it throws before Commit, so
 /// the display name and active flag of the person and the value move together.
 /// </summary>
 public void Update(long id,string displayName,int settlementDays,bool active,string memo,long? user,DateTime now){string name=AccountablePersonPolicy.DemandName(displayName);settlementDays=AccountablePersonPolicy.DemandSettlementDays(settlementDays);using(var c=_c.Open()){using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){long org;string uid;using(var r=c.CreateCommand()){r.Transaction=tx;r.CommandText="SELECT organization_id,stable_uid FROM accountable_persons WHERE id=@id;";r.Parameters.AddWithValue("@id",id);using(var d=r.ExecuteReader()){if(!d.Read())throw new InvalidOperationException("Accountable person not found.");org=d.GetInt64(0);uid=d.GetString(1);}}using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="UPDATE accountable_persons SET display_name=@name,default_settlement_days=@days,is_active=@active,memo=@memo,updated_at_utc=@now WHERE id=@id;";m.Parameters.AddWithValue("@name",name);m.Parameters.AddWithValue("@days",settlementDays);m.Parameters.AddWithValue("@active",active?1:0);m.Parameters.AddWithValue("@memo",Db(memo));m.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));m.Parameters.AddWithValue("@id",id);m.ExecuteNonQuery();}using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="UPDATE analytic_dimension_values SET display_name=@name,is_active=@active WHERE stable_uid=@uid AND dimension_type_id=(SELECT id FROM analytic_dimension_types WHERE code='Employee');";m.Parameters.AddWithValue("@name",name);m.Parameters.AddWithValue("@active",active?1:0);m.Parameters.AddWithValue("@uid",uid);if(m.ExecuteNonQuery()!=1)throw new InvalidOperationException("Accountable-person analytic value is missing.");}Audit(c,tx,org,user,"ACCOUNTABLE_PERSON_UPDATE",id,now);tx.Commit();}}}
 /// <summary>
 /// Blank or whitespace-only text is stored as NULL and other text is trimmed, so "  note " is
 /// stored as "note".
 /// </summary>
 private static object Db(string x){return String.IsNullOrWhiteSpace(x)?(object)DBNull.Value:x.Trim();}
 /// <summary>
 /// Runs on the caller's connection and transaction, so the audit row is committed or discarded
 /// with the change it records. The entity id is written as text, a missing user becomes NULL, and
 /// the reason and details are fixed values.
 /// </summary>
 private static void Audit(SqliteConnection c,SqliteTransaction tx,long o,long? u,string action,long id,DateTime now){using(var a=c.CreateCommand()){a.Transaction=tx;a.CommandText="INSERT INTO accounting_audit_log(organization_id,user_id,action_code,entity_type,entity_id,reason,details_json,created_at_utc) VALUES(@o,@u,@a,'AccountablePerson',@id,'Accountable-person master change','{}',@now);";a.Parameters.AddWithValue("@o",o);a.Parameters.AddWithValue("@u",u.HasValue?(object)u.Value:DBNull.Value);a.Parameters.AddWithValue("@a",action);a.Parameters.AddWithValue("@id",id.ToString());a.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));a.ExecuteNonQuery();}}
}
public sealed class SqliteAccountableReadinessService {
 private readonly IAccountingConnectionFactory _c;public SqliteAccountableReadinessService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
 /// <summary>
 /// Adds two role checks and then five rule checks, always in this order. Each check opens its own
 /// connection without a transaction, so the items may reflect slightly different database states.
 /// </summary>
 public AccountableReadinessReport Check(long org,DateTime date){AccountableReadinessReport r=new AccountableReadinessReport();Role(r,org,date,"AccountableAdvance");Role(r,org,date,"AccountablePayable");Rule(r,date,"AccountableAdvanceIssue","AccountableAdvanceIssueV1");Rule(r,date,"AccountableAdvanceReturn","AccountableAdvanceReturnV1");Rule(r,date,"AccountableExpenseReport","AccountableExpenseReportV1");Rule(r,date,"AccountableReimbursableExpense","AccountableReimbursableExpenseV1");Rule(r,date,"AccountableReimbursementPayment","AccountableReimbursementPaymentV1");return r;}
 /// <summary>
 /// A binding counts when it belongs to this organization and role, is effective on the date (both
 /// ends inclusive, a NULL end means open) and points to an active account. The date is compared as
 /// yyyy-MM-dd text, so stored dates must use the same format for the comparison to order
 /// correctly. Only a count of exactly one passes: zero bindings and two overlapping bindings both
 /// fail.
 /// </summary>
 private void Role(AccountableReadinessReport r,long org,DateTime date,string role){using(var c=_c.Open()){using(var m=c.CreateCommand()){m.CommandText="SELECT COUNT(*) FROM account_role_bindings b JOIN accounts a ON a.id=b.account_id WHERE b.organization_id=@o AND b.role_code=@role AND b.effective_from<=@d AND (b.effective_to IS NULL OR b.effective_to>=@d) AND a.is_active=1;";m.Parameters.AddWithValue("@o",org);m.Parameters.AddWithValue("@role",role);m.Parameters.AddWithValue("@d",date.Date.ToString("yyyy-MM-dd"));long rows=Convert.ToInt64(m.ExecuteScalar(),CultureInfo.InvariantCulture);r.Items.Add(new AccountableReadinessItem{Code="ROLE:"+role,Passed=rows==1,Message=rows==1?"Role binding ready.":"Account role must resolve exactly once."});}}}
 /// <summary>
 /// Unlike the role check, this query has no organization filter. It passes only when exactly one
 /// approved revision of an active rule for the document type, carrying the expected handler key,
 /// is effective on the date.
 /// </summary>
 private void Rule(AccountableReadinessReport r,DateTime date,string type,string key){using(var c=_c.Open()){using(var m=c.CreateCommand()){m.CommandText="SELECT COUNT(*) FROM posting_rules p JOIN posting_rule_revisions x ON x.posting_rule_id=p.id WHERE p.document_type=@type AND p.is_active=1 AND x.is_approved=1 AND x.handler_key=@key AND x.effective_from<=@d AND (x.effective_to IS NULL OR x.effective_to>=@d);";m.Parameters.AddWithValue("@type",type);m.Parameters.AddWithValue("@key",key);m.Parameters.AddWithValue("@d",date.Date.ToString("yyyy-MM-dd"));long rows=Convert.ToInt64(m.ExecuteScalar(),CultureInfo.InvariantCulture);r.Items.Add(new AccountableReadinessItem{Code="RULE:"+type,Passed=rows==1,Message=rows==1?"Posting rule ready.":"Approved posting rule must resolve exactly once."});}}}
}
public sealed class SqliteAccountableSettlementService {
 private readonly IAccountingConnectionFactory _c;public SqliteAccountableSettlementService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
 /// <summary>
 /// Both documents must be posted and resolve to the same organization, person id and person uid.
 /// Remaining amounts are read in the same transaction as the insert. For example, a source total
 /// of 10000 with 6000 already allocated and a target total of 5000 with nothing allocated accepts
 /// 4000, leaving 0 and 1000. A request for 4500 throws because only 4000 of the source remains.
 /// </summary>
 public AccountableSettlementAllocationResult Allocate(long sourceId,long targetId,long amount,long? user,DateTime now){if(sourceId<=0||targetId<=0||sourceId==targetId||amount<=0)throw new InvalidOperationException("Valid source/settlement/amount required.");using(var c=_c.Open()){using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){D s=Load(c,tx,sourceId),t=Load(c,tx,targetId);if(s.Org!=t.Org||s.PersonId!=t.PersonId||s.PersonUid!=t.PersonUid||s.Status!="Posted"||t.Status!="Posted")throw new InvalidOperationException("Settlement documents must be Posted for the same accountable person/organization.");string kind=AccountableSettlementPolicy.Kind(s.Type,t.Type);long sa=Allocated(c,tx,"source_document_id",s.Id),ta=Allocated(c,tx,"settlement_document_id",t.Id);if(amount>s.Total-sa||amount>t.Total-ta)throw new InvalidOperationException("Settlement allocation exceeds remaining amount.");
 // The returned remainders are derived from the totals and sums read before the insert, not
 // re-queried. The allocation kind is whatever the policy returned for the pair of document types.
 long id;using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="INSERT INTO accountable_settlement_allocations(stable_uid,organization_id,accountable_person_id,source_document_id,settlement_document_id,allocation_kind,amount_minor,created_at_utc,created_by_user_id) VALUES(@uid,@o,@p,@s,@t,@k,@a,@now,@u);SELECT last_insert_rowid();";m.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());m.Parameters.AddWithValue("@o",s.Org);m.Parameters.AddWithValue("@p",s.PersonId);m.Parameters.AddWithValue("@s",s.Id);m.Parameters.AddWithValue("@t",t.Id);m.Parameters.AddWithValue("@k",kind);m.Parameters.AddWithValue("@a",amount);m.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));m.Parameters.AddWithValue("@u",user.HasValue?(object)user.Value:DBNull.Value);id=Convert.ToInt64(m.ExecuteScalar(),CultureInfo.InvariantCulture);}tx.Commit();return new AccountableSettlementAllocationResult{AllocationId=id,SourceRemainingMinor=s.Total-sa-amount,SettlementRemainingMinor=t.Total-ta-amount};}}}
 /// <summary>
 /// A document resolves only through its AccountablePerson component on the Employee dimension,
 /// matched to a person in the same organization by stable uid. No row throws. A second row also
 /// throws, so each document must map to exactly one person.
 /// </summary>
 private D Load(SqliteConnection c,SqliteTransaction tx,long id){using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="SELECT d.id,d.organization_id,d.document_type,d.status,d.total_minor,p.id,p.stable_uid FROM accounting_documents d JOIN accounting_document_components x ON x.accounting_document_id=d.id AND x.component_code='AccountablePerson' AND x.dimension_type_code='Employee' JOIN accountable_persons p ON p.organization_id=d.organization_id AND p.stable_uid=x.dimension_value_stable_uid WHERE d.id=@id;";m.Parameters.AddWithValue("@id",id);using(var r=m.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Accountable document/person evidence missing.");D d=new D();d.Id=r.GetInt64(0);d.Org=r.GetInt64(1);d.Type=r.GetString(2);d.Status=r.GetString(3);d.Total=r.GetInt64(4);d.PersonId=r.GetInt64(5);d.PersonUid=r.GetString(6);if(r.Read())throw new InvalidOperationException("Ambiguous accountable-person component.");return d;}}}
 /// <summary>
 /// The column name is concatenated into the SQL and Allocate passes only its two fixed column
 /// names. Allocations that have a reversal event are excluded, and COALESCE turns "no allocations"
 /// into 0.
 /// </summary>
 private long Allocated(SqliteConnection c,SqliteTransaction tx,string column,long id){using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="SELECT COALESCE(SUM(a.amount_minor),0) FROM accountable_settlement_allocations a WHERE a."+column+"=@id AND NOT EXISTS(SELECT 1 FROM accountable_settlement_reversal_events r WHERE r.allocation_id=a.id);";m.Parameters.AddWithValue("@id",id);return Convert.ToInt64(m.ExecuteScalar(),CultureInfo.InvariantCulture);}}
 /// <summary>
 /// One loaded document together with the person resolved from its component; filled only by Load.
 /// </summary>
 private sealed class D{public long Id,Org,Total,PersonId;public string Type,Status,PersonUid;}
}
public sealed class SqliteAccountableWorkbenchService {
 /// <summary>
 /// The outstanding service is built over the same connection factory, so both read the same
 /// database.
 /// </summary>
 private readonly IAccountingConnectionFactory _c; private readonly SqliteAccountableOutstandingService _out;public SqliteAccountableWorkbenchService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");_out=new SqliteAccountableOutstandingService(c);}
 /// <summary>
 /// Amounts and the overdue flag are copied from the outstanding row. Then each person gets its own
 /// connection and query, returning the active flag and three counts. Open advances are posted
 /// advance issues whose total exceeds their non-reversed allocations as source. Open payables are
 /// reimbursable expenses counted the same way. Unallocated settlements are settlement-side
 /// documents whose total differs from their allocations as target, so both under- and
 /// over-allocation count. This component join has no dimension-type filter, unlike Load. If the
 /// person row is missing the row is still added, with default flags and counts.
 /// </summary>
 public AccountableWorkbenchSnapshot Read(long org,DateTime asOf){AccountableWorkbenchSnapshot s=new AccountableWorkbenchSnapshot{AsOfLocal=asOf};foreach(var o in _out.Read(org,asOf).Rows){AccountableWorkbenchRow r=new AccountableWorkbenchRow{PersonId=o.AccountablePersonId,Code=o.PersonCode,Name=o.PersonName,AdvanceOutstandingMinor=o.AdvanceOutstandingMinor,PayableOutstandingMinor=o.PayableOutstandingMinor,HasOverdueAdvance=o.AdvanceOverdue};using(var c=_c.Open()){using(var m=c.CreateCommand()){m.CommandText="SELECT p.is_active,(SELECT COUNT(*) FROM accounting_documents d JOIN accounting_document_components z ON z.accounting_document_id=d.id AND z.component_code='AccountablePerson' WHERE d.organization_id=@o AND z.dimension_value_stable_uid=p.stable_uid AND d.document_type='AccountableAdvanceIssue' AND d.status='Posted' AND d.total_minor>COALESCE((SELECT SUM(a.amount_minor) FROM accountable_settlement_allocations a WHERE a.source_document_id=d.id AND NOT EXISTS(SELECT 1 FROM accountable_settlement_reversal_events rv WHERE rv.allocation_id=a.id)),0)),(SELECT COUNT(*) FROM accounting_documents d JOIN accounting_document_components z ON z.accounting_document_id=d.id AND z.component_code='AccountablePerson' WHERE d.organization_id=@o AND z.dimension_value_stable_uid=p.stable_uid AND d.document_type='AccountableReimbursableExpense' AND d.status='Posted' AND d.total_minor>COALESCE((SELECT SUM(a.amount_minor) FROM accountable_settlement_allocations a WHERE a.source_document_id=d.id AND NOT EXISTS(SELECT 1 FROM accountable_settlement_reversal_events rv WHERE rv.allocation_id=a.id)),0)),(SELECT COUNT(*) FROM accounting_documents d JOIN accounting_document_components z ON z.accounting_document_id=d.id AND z.component_code='AccountablePerson' WHERE d.organization_id=@o AND z.dimension_value_stable_uid=p.stable_uid AND d.status='Posted' AND d.document_type IN('AccountableExpenseReport','AccountableAdvanceReturn','AccountableReimbursementPayment') AND d.total_minor<>COALESCE((SELECT SUM(a.amount_minor) FROM accountable_settlement_allocations a WHERE a.settlement_document_id=d.id AND NOT EXISTS(SELECT 1 FROM accountable_settlement_reversal_events rv WHERE rv.allocation_id=a.id)),0)) FROM accountable_persons p WHERE p.id=@p;";m.Parameters.AddWithValue("@o",org);m.Parameters.AddWithValue("@p",o.AccountablePersonId);using(var d=m.ExecuteReader()){if(d.Read()){r.Active=d.GetInt64(0)==1;r.OpenAdvanceCount=d.GetInt32(1);r.OpenPayableCount=d.GetInt32(2);r.UnallocatedSettlementCount=d.GetInt32(3);}}}}s.Rows.Add(r);}return s;}
}
}
